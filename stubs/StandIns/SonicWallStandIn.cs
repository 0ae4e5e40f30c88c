// Stand-in for a SonicWall firewall's SonicOS API (/api/sonicos/, HTTP Basic after a 401 challenge, then a
// session cookie from POST auth): certificates imported as PKCS#12, the two settings that name a
// certificate (HTTPS management and the SSL VPN server, which start on the built-in certificate),
// config mode, and changes that stay pending until config/pending is posted.
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json.Nodes;

namespace Syvivel.StandIns
{
    /// <summary>
    /// Certificates, sessions and settings are kept only in memory, so unlike a firewall, which
    /// keeps its configuration across restarts, each start begins with only the built-in
    /// certificate, in use for both settings.
    /// </summary>
    public sealed class SonicWallStandIn
    {
        public const string BuiltInCertificate = "Default SonicWALL Self-Signed";

        private readonly string _basic;
        private readonly HashSet<string> _configMode = new();
        private readonly object _lock = new();

        public SonicWallStandIn(string username, string password) =>
            _basic = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(username + ":" + password));

        /// <summary>Signed in sessions, by cookie value.</summary>
        public HashSet<string> Sessions { get; } = new();

        /// <summary>Certificates by name: the certificate PEM (empty for the built-in one).</summary>
        public Dictionary<string, string> Certificates { get; } = new() { [BuiltInCertificate] = "" };

        public string HttpsManagementCertificate { get; set; } = BuiltInCertificate;

        public string SslVpnCertificate { get; set; } = BuiltInCertificate;

        /// <summary>Sections changed since the configuration was last saved.</summary>
        public HashSet<string> Pending { get; } = new();

        /// <summary>The saved configuration: certificate names, HTTPS management and SSL VPN certificates.</summary>
        public (string[] Certificates, string HttpsManagement, string SslVpn) Saved { get; private set; } = (new[] { BuiltInCertificate }, BuiltInCertificate, BuiltInCertificate);

        public Task<WebApplication> Start(int port, string certPemFile = null) => StandIn.Start(port, certPemFile, app =>
        {
            app.Use(async (context, next) =>
            {
                var session = context.Request.Cookies["SessId"];
                bool signedIn;
                lock (_lock)
                {
                    signedIn = session != null && Sessions.Contains(session);
                }

                if (context.Request.Headers.Authorization != _basic || !signedIn && context.Request.Path != "/api/sonicos/auth")
                {
                    context.Response.StatusCode = 401;
                    context.Response.Headers.WWWAuthenticate = "Basic realm=\"SonicOS API\"";
                    await context.Response.WriteAsync(Status(false, context.Request.Headers.Authorization.Count == 0 ? "Authentication required" : "Invalid credentials or no session").ToJsonString());
                    return;
                }

                await next();
            });

            app.MapPost("/api/sonicos/auth", (HttpResponse response) => Locked(() =>
            {
                var session = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
                Sessions.Add(session);
                response.Cookies.Append("SessId", session);
                return Ok(null);
            }));

            app.MapDelete("/api/sonicos/auth", (HttpRequest request) => Locked(() =>
            {
                Sessions.Remove(request.Cookies["SessId"]);
                _configMode.Remove(request.Cookies["SessId"]);
                return Ok(null);
            }));

            app.MapPost("/api/sonicos/config-mode", (HttpRequest request) => Locked(() =>
            {
                _configMode.Add(request.Cookies["SessId"]);
                return Ok(null);
            }));

            app.MapGet("/api/sonicos/reporting/certificates", () => Locked(() => Results.Text(new JsonArray(Certificates.Keys
                .Select(name => (JsonNode)new JsonObject { ["certificate"] = name }).ToArray()).ToJsonString(), "application/json")));

            app.MapGet("/api/sonicos/administration/global", () => Locked(() => Ok(new JsonObject
            {
                ["administration"] = new JsonObject { ["web_management"] = new JsonObject { ["certificate"] = new JsonObject { ["name"] = HttpsManagementCertificate } } }
            })));

            app.MapGet("/api/sonicos/ssl-vpn/server/base", () => Locked(() => Ok(new JsonObject
            {
                ["ssl_vpn"] = new JsonObject { ["server"] = new JsonObject { ["certificate"] = new JsonObject { ["name"] = SslVpnCertificate } } }
            })));

            app.MapPut("/api/sonicos/administration/global", (JsonObject body, HttpRequest request) =>
                Change(request, "administration", (string)body["administration"]?["web_management"]?["certificate"]?["name"], name => HttpsManagementCertificate = name));

            app.MapPut("/api/sonicos/ssl-vpn/server/base", (JsonObject body, HttpRequest request) =>
                Change(request, "ssl_vpn", (string)body["ssl_vpn"]?["server"]?["certificate"]?["name"], name => SslVpnCertificate = name));

            app.MapPut("/api/sonicos/import/certificates/cert-key-pair/name/{name}", async (string name, HttpRequest request) =>
            {
                var form = await request.ReadFormAsync();
                var file = form.Files["certificate.exp"];
                X509Certificate2 leaf;
                try
                {
                    using var stream = new MemoryStream();
                    await file!.CopyToAsync(stream);
                    leaf = X509CertificateLoader.LoadPkcs12Collection(stream.ToArray(), form["certPasswd"]).Single(c => c.HasPrivateKey);
                }
                catch (Exception e) when (e is CryptographicException or InvalidOperationException or NullReferenceException)
                {
                    return Fail("Could not open the PKCS#12 file with the password given");
                }

                using (leaf)
                {
                    return Change(request, "certificates", null, _ =>
                    {
                        if (!Certificates.TryAdd(name, leaf.ExportCertificatePem()))
                        {
                            throw new InvalidOperationException("A certificate named " + name + " already exists");
                        }
                    });
                }
            });

            app.MapDelete("/api/sonicos/certificates/name/{name}", (string name, HttpRequest request) => Change(request, "certificates", null, _ =>
            {
                if (!Certificates.ContainsKey(name) || Certificates[name] == "" || HttpsManagementCertificate == name || SslVpnCertificate == name)
                {
                    throw new InvalidOperationException("Certificate " + name + " does not exist, is built in or is in use");
                }

                Certificates.Remove(name);
            }));

            app.MapGet("/api/sonicos/config/pending", () => Locked(() =>
            {
                var body = Status(true, null);
                foreach (var section in Pending)
                {
                    body[section] = new JsonObject();
                }

                return Results.Text(body.ToJsonString(), "application/json");
            }));

            app.MapPost("/api/sonicos/config/pending", () => Locked(() =>
            {
                Pending.Clear();
                // Unlike SonicOS, which saves its whole configuration, saving here records only
                // the certificate names and the two certificate settings.
                Saved = (Certificates.Keys.ToArray(), HttpsManagementCertificate, SslVpnCertificate);
                return Ok(null);
            }));
        });

        /// <summary>Makes a change in config mode, to a certificate that exists when one is named, and keeps it pending.</summary>
        private IResult Change(HttpRequest request, string section, string certificate, Action<string> change) => Locked(() =>
        {
            if (!_configMode.Contains(request.Cookies["SessId"]))
            {
                return Fail("Not in config mode");
            }

            if (certificate != null && !Certificates.ContainsKey(certificate))
            {
                return Fail("Certificate " + certificate + " not found");
            }

            try
            {
                change(certificate);
            }
            catch (InvalidOperationException e)
            {
                return Fail(e.Message);
            }

            Pending.Add(section);
            return Ok(null);
        });

        private IResult Locked(Func<IResult> action) => StandIn.Locked(_lock, action);

        private static JsonObject Status(bool success, string message) => new()
        {
            ["status"] = new JsonObject
            {
                ["success"] = success,
                ["info"] = new JsonArray(new JsonObject { ["level"] = success ? "info" : "error", ["code"] = success ? "E_OK" : "E_ERROR", ["message"] = message ?? "Success." })
            }
        };

        private static IResult Ok(JsonObject body)
        {
            var result = Status(true, null);
            foreach (var (key, value) in body ?? new JsonObject())
            {
                result[key] = value?.DeepClone();
            }

            return Results.Text(result.ToJsonString(), "application/json");
        }

        private static IResult Fail(string message) => Results.Text(Status(false, message).ToJsonString(), "application/json", statusCode: 400);
    }
}
