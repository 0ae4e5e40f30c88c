// Stand-in for a Kemp LoadMaster's management API (/access/, an API key in the query or HTTP Basic):
// its certificates and intermediate certificates, answered in the LoadMaster's XML.
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace Syvivel.StandIns
{
    public sealed class KempStandIn
    {
        private readonly string _apiKey;
        private readonly string _basic;
        private readonly object _lock = new();

        public KempStandIn(string apiKey, string username, string password)
        {
            _apiKey = apiKey;
            _basic = "Basic " + Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(username + ":" + password));
        }

        /// <summary>Certificates by name: the certificate PEM (the key is checked, not kept).</summary>
        public Dictionary<string, string> Certificates { get; } = new(StringComparer.OrdinalIgnoreCase);

        public Dictionary<string, string> Intermediates { get; } = new(StringComparer.OrdinalIgnoreCase);

        public Task<WebApplication> Start(int port, string certPemFile = null) => StandIn.Start(port, certPemFile, app =>
        {
            app.Use(async (context, next) =>
            {
                if (context.Request.Query["apikey"] != _apiKey && context.Request.Headers.Authorization != _basic)
                {
                    context.Response.StatusCode = 401;
                    await context.Response.WriteAsync(FailXml(401, "Incorrect Username/Password").ToString());
                    return;
                }

                await next();
            });

            app.MapGet("/access/listcert", () => Ok(List(Certificates)));
            app.MapGet("/access/listintermediate", () => Ok(List(Intermediates)));

            app.MapPost("/access/addintermediate", async (string cert, HttpRequest request) =>
            {
                var pem = await new StreamReader(request.Body).ReadToEndAsync();
                using var intermediate = X509Certificate2.CreateFromPem(pem);
                lock (_lock)
                {
                    return Intermediates.TryAdd(cert, pem) ? Ok(null) : Fail(422, "Certificate already exists");
                }
            });

            app.MapPost("/access/addcert", async (string cert, string replace, HttpRequest request) =>
            {
                var body = await new StreamReader(request.Body).ReadToEndAsync();
                var certPem = Regex.Match(body, "-----BEGIN CERTIFICATE-----[^-]+-----END CERTIFICATE-----").Value;
                try
                {
                    // the key must belong to the certificate
                    using var withKey = X509Certificate2.CreateFromPem(certPem, body.Replace(certPem, ""));
                }
                catch (System.Security.Cryptography.CryptographicException)
                {
                    return Fail(422, "Invalid certificate or key");
                }

                lock (_lock)
                {
                    if (Certificates.ContainsKey(cert) && replace != "1")
                    {
                        return Fail(422, "Certificate already exists");
                    }

                    Certificates[cert] = certPem;
                    return Ok(null);
                }
            });
        });

        private static XElement List(Dictionary<string, string> store) => new("Data", store.Keys.Select(n => new XElement("cert", new XElement("name", n))));

        private static IResult Ok(XElement data) =>
            Results.Text(new XElement("Response", new XAttribute("stat", 200), new XAttribute("code", "ok"), new XElement("Success", data ?? (object)"Command completed ok")).ToString(), "application/xml");

        private static IResult Fail(int status, string error) =>
            Results.Text(FailXml(status, error).ToString(), "application/xml", statusCode: status);

        private static XElement FailXml(int status, string error) => new("Response", new XAttribute("stat", status), new XAttribute("code", "fail"), new XElement("Error", error));
    }
}
