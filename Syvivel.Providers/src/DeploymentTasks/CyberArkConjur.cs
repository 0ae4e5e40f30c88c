using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Syvivel.Models;
using Syvivel.Models.Config;
using Syvivel.Models.Providers;
using Syvivel.Providers.Deployment.Core.Shared;

namespace Syvivel.Providers.DeploymentTasks
{

    /// <summary>
    /// Writes the certificate, private key and chain into CyberArk Conjur variables, which can then be
    /// fetched by worker applications using the Conjur client or API.
    ///
    /// These have to be variables declared in Conjur policy, as a task given the Syvivel Remote Agent's
    /// API key can write to them, but can't create new ones.
    /// </summary>
    public class CyberArkConjur : IDeploymentTaskProvider
    {
        private const string LogPrefix = "Conjur";

        public static DeploymentProviderDefinition Definition { get; } = new DeploymentProviderDefinition
        {
            Id = "Syvivel.Providers.DeploymentTasks.CyberArkConjur",
            Title = "Deploy to CyberArk Conjur",
            ProviderCategoryId = "vaults",
            Icon = "secret-key",
            IsExperimental = false,
            UsageType = DeploymentProviderUsage.DeploymentTask,
            SupportedContexts = DeploymentContextType.SyvivelManager,
            ExternalCredentialType = "ExternalAuth.CyberArk.ConjurApiKey",
            RequiresManagementHub = true,
            Description = "Store the certificate, private key and chain in CyberArk Conjur variables declared in Conjur policy.",
            ProviderParameters = new List<ProviderParameter> {
                    new ProviderParameter {
                        Key = "variable_path",
                        Name = "Variable Path",
                        IsRequired = true,
                        IsCredential=false,
                        Type= OptionType.String,
                        Description = "Path of the variables, e.g. certs/www-example-com for variables certs/www-example-com/certificate, .../private_key, .../chain and .../fullchain."
                    },
                    new ProviderParameter {
                        Key = "include_pfx",
                        Name = "Include PFX",
                        IsRequired = false,
                        IsCredential=false,
                        Type= OptionType.Boolean,
                        Value= "false",
                        Description = "Also store the certificate as a base64 encoded PFX (PKCS#12) file in the variable .../pfx. It has the certificate's PFX password, if one is set."
                    }
                }
        };

        public DeploymentProviderDefinition GetDefinition(DeploymentProviderDefinition currentDefinition = null)
        {
            return currentDefinition ?? Definition;
        }

        public async Task<List<ActionResult>> Execute(DeploymentTaskExecutionParams execParams)
        {
            var validationResult = await Validate(execParams);

            if (execParams.IsPreviewOnly || validationResult.Any(r => !r.IsSuccess))
            {
                return validationResult;
            }
            else
            {
                return await Deploy(execParams, apply: true);
            }
        }

        public async Task<List<ActionResult>> Validate(DeploymentTaskExecutionParams execParams)
        {
            var results = new List<ActionResult>();

            var settings = GetSettings(execParams);

            if (settings.VariablePath == null)
            {
                results.Add(new ActionResult("Variable Path is required.", false));
            }
            else if (settings.VariablePath.Any(char.IsWhiteSpace) ||
                     settings.VariablePath.StartsWith('/') || settings.VariablePath.EndsWith('/'))
            {
                results.Add(new ActionResult("Variable Path must be a Conjur variable path without spaces, and can't start or end with '/', e.g. certs/www-example-com.", false));
            }

            var credential = GetCredential(execParams);

            if (credential == null)
            {
                results.Add(new ActionResult("A CyberArk Conjur API Key credential is required, with the Conjur URL, Account, Login and API Key.", false));
            }
            else
            {
                if (credential.Url == null)
                {
                    results.Add(new ActionResult("The Conjur URL of the CyberArk Conjur API Key credential must be a full URL, e.g. https://conjur.example.com.", false));
                }

                if (credential.CaText != null && credential.CaCertificates == null)
                {
                    results.Add(new ActionResult("The CA Certificate of the CyberArk Conjur API Key credential must be a certificate in PEM format.", false));
                }
            }

            if (execParams.IsPreviewOnly && !results.Any(r => !r.IsSuccess))
            {
                results.AddRange(await Deploy(execParams, apply: false));
            }

            return results;
        }

        /// <summary>
        /// Signs in to Conjur, and checks access to the variables, and either reports what would change,
        /// or writes them unless they already hold this certificate.
        /// </summary>
        private static async Task<List<ActionResult>> Deploy(DeploymentTaskExecutionParams execParams, bool apply)
        {
            var results = new List<ActionResult>();

            var settings = GetSettings(execParams);
            var credential = GetCredential(execParams);
            var log = execParams.Log;
            var cancellationToken = execParams.CancellationToken;

            var managedCert = ManagedCertificate.GetManagedCertificate(execParams.Subject);

            var certResult = await NetworkDevice.LoadCertificate(execParams);
            if (!certResult.IsSuccess)
            {
                results.Add(new ActionResult(certResult.Message, false));
                return results;
            }

            var cert = certResult.Result;

            log?.Debug("{Prefix}: {Mode:l} to {Address:l}, account '{Account:l}', variable path '{VariablePath:l}', include pfx: {IncludePfx}, CA certificate set: {HasCa}, allow untrusted server certificate: {AllowInvalidTls}",
                LogPrefix, apply ? "deploying" : "previewing", credential.Address, credential.Account, settings.VariablePath, settings.IncludePfx, credential.CaCertificates != null, credential.AllowInvalidTls);

            NetworkDevice.LogCertificate(log, LogPrefix, cert);

            if (cert == null && apply)
            {
                results.Add(new ActionResult("No certificate to deploy.", false));
                return results;
            }

            var names = new List<string> { "private_key", "chain", "fullchain" };

            if (settings.IncludePfx)
            {
                names.Add("pfx");
            }

            names.Add("certificate");

            try
            {
                using var conjur = new Api(credential, log);

                log?.Debug("{Prefix}: signing in as '{Login:l}'", LogPrefix, credential.Login);

                var signInError = await conjur.SignIn(cancellationToken);

                if (signInError != null)
                {
                    log?.Debug("{Prefix}: sign in failed: {Error:l}", LogPrefix, signInError);
                    results.Add(new ActionResult("Conjur: " + signInError, false));
                    return results;
                }

                var current = await conjur.Send(HttpMethod.Get, conjur.SecretPath(settings.Variable("certificate")), null, cancellationToken);

                // does the certificate variable already hold the certificate we want to deploy, in which case
                // there is no need to write anything
                var upToDate = cert != null && current.IsSuccess && current.Text == cert.CertPem;

                log?.Debug("{Prefix}: variable {Variable:l} {State:l}, up to date: {UpToDate}",
                    LogPrefix, settings.Variable("certificate"), current.IsSuccess ? (cert != null && current.Text == cert.CertPem) ? "holds this certificate" : "holds a different value" : $"could not be read ({(int)current.Status}), so all variables will be written", upToDate);

                if (!apply)
                {
                    var report = new StringBuilder($"Connected to Conjur at {credential.Address} as {credential.Login}. ");

                    if (upToDate)
                    {
                        report.Append($"Variable {settings.Variable("certificate")} already holds this certificate, so deploying would change nothing.");
                    }
                    else
                    {
                        report.Append(cert == null ? "No certificate has been issued yet. Deploying would " : "Would ");
                        report.Append($"write the certificate to the variables {string.Join(", ", names.Select(settings.Variable))}.");
                    }

                    results.Add(new ActionResult(report.ToString(), true));

                    // check the update privilege on each variable, using `check=true` to make this query
                    // free of side-effects
                    foreach (var name in names)
                    {
                        var variable = settings.Variable(name);

                        var permitted = await conjur.Send(HttpMethod.Get,
                            conjur.ResourcePath(variable) + "?check=true&privilege=update", null, cancellationToken);

                        log?.Debug("{Prefix}: update privilege on variable {Variable:l}: {Outcome:l}",
                            LogPrefix, variable, permitted.IsSuccess ? "permitted" : $"not confirmed ({(int)permitted.Status}): {permitted.Error}");

                        if (!permitted.IsSuccess)
                        {
                            results.Add(new ActionResult(
                                permitted.Status == HttpStatusCode.NotFound || permitted.Status == HttpStatusCode.Forbidden
                                    ? $"Conjur: {credential.Login} can't update variable {variable}, or it isn't declared in policy. Declare it, and permit {credential.Login} to update it."
                                    : "Conjur: could not check variable " + variable + ": " + permitted.Error, false));
                        }
                    }

                    return results;
                }

                if (upToDate)
                {
                    results.Add(new ActionResult("Conjur: the variables under " + settings.VariablePath + " are already up to date.", true));
                    return results;
                }

                // values that turn out empty are skipped when writing
                var values = new Dictionary<string, string>
                {
                    ["private_key"] = cert.Pkcs8KeyPem(),
                    ["chain"] = cert.ChainPem,
                    ["fullchain"] = cert.FullChainPem,
                    ["certificate"] = cert.CertPem
                };

                if (settings.IncludePfx)
                {
                    log?.Debug("{Prefix}: reading pfx from {Path:l}", LogPrefix, managedCert.CertificatePath);
                    values["pfx"] = Convert.ToBase64String(await File.ReadAllBytesAsync(managedCert.CertificatePath, cancellationToken));
                }

                foreach (var name in names)
                {
                    var variable = settings.Variable(name);

                    if (string.IsNullOrEmpty(values[name]))
                    {
                        log?.Information($"Conjur: skipping variable {variable}, which would be empty");
                        continue;
                    }

                    log?.Information($"Conjur: writing variable {variable}");

                    var wrote = await conjur.Send(HttpMethod.Post, conjur.SecretPath(variable), values[name], cancellationToken);

                    if (!wrote.IsSuccess)
                    {
                        log?.Debug("{Prefix}: writing variable {Variable:l} failed ({Status}): {Error:l}",
                            LogPrefix, variable, (int)wrote.Status, wrote.Error);

                        results.Add(new ActionResult(
                            wrote.Status == HttpStatusCode.NotFound || wrote.Status == HttpStatusCode.Forbidden
                                ? $"Conjur: could not write variable {variable}: {credential.Login} can't update it, or it isn't declared in policy. Declare it, and permit {credential.Login} to update it."
                                : "Conjur: could not write variable " + variable + ": " + wrote.Error, false));

                        return results;
                    }
                }

                results.Add(new ActionResult("Conjur: wrote the certificate to the variables under " + settings.VariablePath + ".", true));
                return results;
            }
            catch (HttpRequestException ex)
            {
                log?.Debug("{Prefix}: could not connect to {Address:l}: {Error:l}", LogPrefix, credential.Address, DebugLog.Describe(ex));

                results.Add(new ActionResult(ex.InnerException is System.Security.Authentication.AuthenticationException
                    ? $"Conjur: could not connect to {credential.Address}, as its TLS certificate isn't trusted. Set the CA Certificate of the credential to the Conjur server's CA certificate."
                    : $"Conjur: could not connect to {credential.Address}: {ex.Message}", false));

                return results;
            }
            catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                log?.Debug("{Prefix}: request to {Address:l} timed out", LogPrefix, credential.Address);
                results.Add(new ActionResult("Conjur: request to " + credential.Address + " timed out.", false));
                return results;
            }
        }

        private static Settings GetSettings(DeploymentTaskExecutionParams execParams)
        {
            string Value(string key) =>
                execParams.Settings.Parameters.FirstOrDefault(c => c.Key == key)?.Value?.Trim() is { Length: > 0 } value ? value : null;

            _ = bool.TryParse(Value("include_pfx"), out bool includePfx);

            return new Settings(Value("variable_path"), includePfx);
        }

        private static Credential GetCredential(DeploymentTaskExecutionParams execParams)
        {
            var values = execParams.Credentials;

            string Value(string key) =>
                values?.TryGetValue(key, out var value) is true && !string.IsNullOrWhiteSpace(value) ? value.Trim() : null;

            var url = Value("url");
            var account = Value("account");
            var login = Value("login");
            var apiKey = Value("api_key");

            if (url == null || account == null || login == null || apiKey == null)
            {
                return null;
            }

            var caText = Value("ca_data");

            _ = bool.TryParse(Value("allow_invalid_tls"), out bool allowInvalidTls);

            return new Credential(
                NetworkDevice.ParseAddress(url),
                account,
                login,
                apiKey,
                caText,
                caText == null ? null : TlsTrust.ParseCaCertificates(caText),
                allowInvalidTls);
        }

        private sealed record Settings(
            /// <summary>
            /// Prefix of the Conjur variables, e.g. "certs/www-example-com". The variables end in
            /// ".../certificate", ".../private_key", ".../chain", ".../fullchain" and, if requested, ".../pfx".
            /// </summary>
            string VariablePath,
            bool IncludePfx)
        {
            /// <summary>
            /// id of a variable, e.g. "certs/www-example-com/certificate"
            /// </summary>
            public string Variable(string name) => VariablePath + "/" + name;
        }

        private sealed record Credential(
            /// <summary>
            /// Base url of the Conjur server, e.g. "https://conjur.example.com"
            /// </summary>
            Uri Url,
            /// <summary>
            /// name of the Conjur account
            /// </summary>
            string Account,
            /// <summary>
            /// login name of the host the Api Key belongs to, e.g. "host/syvivel/www-example-com"
            /// </summary>
            string Login,
            /// <summary>
            /// the api key of the host, which is traded for a session token when signing in
            /// </summary>
            string ApiKey,
            /// <summary>
            /// The PEM encoded certificate of the CA which issued the certificate Conjur serves.
            /// If none is given, the Conjur server's certificate has to be chained up to a publicly trusted
            /// certificate authority.
            /// </summary>
            string CaText,
            X509Certificate2Collection CaCertificates,
            /// <summary>
            /// Don't check the server's certificate at all. This also lets a man-in-the-middle read the api key
            /// and variable values, so only set this on a trusted network or for a development server.
            /// </summary>
            bool AllowInvalidTls)
        {
            /// <summary>
            /// The url given by the user, with any trailing slash removed, so we can join many different url prefixes.
            /// </summary>
            public string Address => Url.ToString().TrimEnd('/');
        }

        private sealed record ApiResponse(HttpStatusCode Status, string Text, string Error)
        {
            /// <summary>
            /// Whether the request succeeded, in which case <see cref="Text" /> is the response body, otherwise
            /// <see cref="Error" /> describes what went wrong.
            /// </summary>
            public bool IsSuccess => Status >= HttpStatusCode.OK && Status < HttpStatusCode.Ambiguous;
        }

        /// <summary>
        /// Just enough of the Conjur API to sign in, check access to variables and set their values.
        /// </summary>
        private sealed class Api : IDisposable
        {
            private readonly HttpClient _http;
            private readonly Credential _credential;
            private readonly string _url;

            public Api(Credential credential, ILog log)
            {
                _credential = credential;

                _http = new HttpClient(new DebugLog.HttpHandler(log, LogPrefix, new HttpClientHandler
                {
                    ServerCertificateCustomValidationCallback = (_, certificate, chain, errors) =>
                        TlsTrust.IsServerCertificateTrusted(certificate, chain, errors,
                            credential.CaCertificates, credential.AllowInvalidTls, log, LogPrefix)
                }))
                {
                    Timeout = TimeSpan.FromSeconds(60)
                };

                _url = credential.Address;

                log?.Debug("{Prefix}: connecting to {Url:l}", LogPrefix, _url);
            }

            private string Account => Uri.EscapeDataString(_credential.Account);

            /// <summary>
            /// Path of a variable, for reading and writing its value
            /// </summary>
            public string SecretPath(string variable) => "/secrets/" + Account + "/variable/" + Uri.EscapeDataString(variable);

            /// <summary>
            /// Path of a variable resource, e.g. to check access to it
            /// </summary>
            public string ResourcePath(string variable) => "/resources/" + Account + "/variable/" + Uri.EscapeDataString(variable);

            /// <summary>
            /// Signs in as the host, whose session token is all the rest of the requests need.
            /// The api key is simply posted as the request body.
            ///
            /// Returns an error, or null if it worked.
            /// </summary>
            public async Task<string> SignIn(CancellationToken cancellationToken)
            {
                using var request = new HttpRequestMessage(HttpMethod.Post,
                    $"{_url}/authn/{Account}/{Uri.EscapeDataString(_credential.Login)}/authenticate")
                {
                    Content = new StringContent(_credential.ApiKey, Encoding.UTF8, "text/plain")
                };

                using var response = await _http.SendAsync(request, cancellationToken);

                var bytes = await response.Content.ReadAsByteArrayAsync(cancellationToken);

                if (response.IsSuccessStatusCode)
                {
                    // subsequent requests carry the token as "token=\"{base64 of the token}\""
                    _http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue(
                        "Token", "token=\"" + Convert.ToBase64String(bytes) + "\"");

                    return null;
                }

                return response.StatusCode == HttpStatusCode.Unauthorized
                    ? $"Conjur didn't accept the API key of {_credential.Login} (401 Unauthorized). Check the Account, Login and API Key of the credential, and that the API key hasn't been rotated."
                    : "could not sign in as " + _credential.Login + ": " + Describe(response.StatusCode, response.ReasonPhrase, Encoding.UTF8.GetString(bytes));
            }

            /// <summary>
            /// Sends a request with the session token of the current sign-in, and reports what Conjur answered.
            /// </summary>
            public async Task<ApiResponse> Send(HttpMethod method, string path, string body, CancellationToken cancellationToken)
            {
                using var request = new HttpRequestMessage(method, _url + path);

                if (body != null)
                {
                    // sent as utf-8 text
                    request.Content = new StringContent(body, Encoding.UTF8);
                    request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
                }

                using var response = await _http.SendAsync(request, cancellationToken);

                var text = await response.Content.ReadAsStringAsync(cancellationToken);

                return response.IsSuccessStatusCode
                    ? new ApiResponse(response.StatusCode, text, null)
                    : new ApiResponse(response.StatusCode, null, Describe(response.StatusCode, response.ReasonPhrase, text));
            }

            private static string Describe(HttpStatusCode status, string reason, string text)
            {
                string message = null;

                try
                {
                    // errors may come as { "error": { "message": "..." } }
                    message = (string)JsonNode.Parse(text)?["error"]?["message"];
                }
                catch (System.Text.Json.JsonException)
                {
                    // not all responses are json
                }

                return (message ?? $"{(int)status} {reason}").TrimEnd('.') + ".";
            }

            public void Dispose()
            {
                _http.Dispose();
            }
        }
    }
}
