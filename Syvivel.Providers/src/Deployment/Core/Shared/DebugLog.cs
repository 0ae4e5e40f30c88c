using System;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using Syvivel.Models.Providers;

namespace Syvivel.Providers.Deployment.Core.Shared
{
    /// <summary>
    /// What the providers write to the debug log of the connections they make, so a failing
    /// deployment can be followed request by request.
    /// </summary>
    public static class DebugLog
    {
        private static readonly HttpRequestOptionsKey<string> LoggedUrl = new("Syvivel.LoggedUrl");

        /// <summary>
        /// Logs each request (method and URL) and its response (status and time) at Debug.
        /// </summary>
        public sealed class HttpHandler : DelegatingHandler
        {
            private readonly ILog? _log;
            private readonly string? _prefix;

            public HttpHandler(ILog? log, string? prefix, HttpMessageHandler inner) : base(inner)
            {
                _log = log;
                _prefix = prefix;
            }

            protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
            {
                if (_log == null)
                {
                    return await base.SendAsync(request, cancellationToken);
                }

                var url = request.Options.TryGetValue(LoggedUrl, out var shown) ? shown : request.RequestUri?.ToString();
                _log.Debug("{Prefix}: {Method} {Url:l}", _prefix, request.Method, url);

                var timer = Stopwatch.StartNew();
                try
                {
                    var response = await base.SendAsync(request, cancellationToken);
                    _log.Debug("{Prefix}: {Method} {Url:l} returned {Status} {Reason:l} in {Elapsed} ms", _prefix, request.Method, url, (int)response.StatusCode, response.ReasonPhrase, timer.ElapsedMilliseconds);
                    return response;
                }
                catch (Exception ex)
                {
                    _log.Debug("{Prefix}: {Method} {Url:l} failed after {Elapsed} ms: {Error:l}", _prefix, request.Method, url, timer.ElapsedMilliseconds, Describe(ex));
                    throw;
                }
            }
        }

        /// <summary>
        /// Marks the request so that HttpHandler logs <paramref name="shownUrl"/> instead of its real
        /// URL, which holds a secret, and returns the same request.
        /// </summary>
        public static HttpRequestMessage WithLoggedUrl(HttpRequestMessage request, string shownUrl)
        {
            request.Options.Set(LoggedUrl, shownUrl);
            return request;
        }

        /// <summary>Logs why a server certificate was refused.</summary>
        public static void TlsRejected(ILog? log, string? prefix, X509Certificate2? certificate, X509Chain? chain, SslPolicyErrors errors, string? detail)
        {
            var chainStatus = chain?.ChainStatus.Where(s => s.Status != X509ChainStatusFlags.NoError).Select(s => s.StatusInformation.Trim()).ToList();

            log?.Debug("{Prefix}: refused the server certificate {Certificate:l}: {Errors}{ChainStatus:l}{Detail:l}",
                prefix,
                Describe(certificate),
                errors,
                chainStatus?.Count > 0 ? " (" + string.Join("; ", chainStatus) + ")" : "",
                detail == null ? "" : ", " + detail);
        }

        public static string Describe(X509Certificate2? certificate) =>
            certificate == null ? "(none)" : $"'{certificate.Subject}' issued by '{certificate.Issuer}', valid {certificate.NotBefore.ToUniversalTime():u} to {certificate.NotAfter.ToUniversalTime():u}, thumbprint {certificate.Thumbprint}";

        /// <summary>The exception's message, followed by those of its inner exceptions.</summary>
        public static string Describe(Exception exception)
        {
            var messages = new System.Collections.Generic.List<string>();
            for (var e = exception; e != null; e = e.InnerException)
            {
                messages.Add($"{e.GetType().Name}: {e.Message}");
            }

            return string.Join(" ---> ", messages);
        }
    }
}
