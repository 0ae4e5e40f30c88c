// Stand-in for a NetScaler ADC's NITRO API (/nitro/v1/config/, X-NITRO-USER and X-NITRO-PASS): the files
// in /nsconfig/ssl, the certificate-key pairs made from them and their links to their issuers' pairs,
// and saving the configuration. A link is only made to the pair of the certificate's issuer.
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json.Nodes;

namespace Syvivel.StandIns
{
    public sealed class NetScalerStandIn
    {
        public const string SslFolder = "/nsconfig/ssl";

        public sealed class CertKey
        {
            public string Cert { get; set; }
            public string Key { get; set; }
            public string LinkCertKeyName { get; set; }
        }

        private readonly string _username;
        private readonly string _password;
        private readonly object _lock = new();

        public NetScalerStandIn(string username, string password)
        {
            _username = username;
            _password = password;
        }

        /// <summary>The files in /nsconfig/ssl, by name.</summary>
        public Dictionary<string, string> Files { get; } = new();

        public Dictionary<string, CertKey> CertKeys { get; } = new();

        /// <summary>The configuration calls made, in order: the resource and any action, e.g. "sslcertkey link".</summary>
        public List<string> Calls { get; } = new();

        /// <summary>The certificate-key pairs as last saved, with their files and links.</summary>
        public Dictionary<string, (string Cert, string Key, string LinkCertKeyName)> Saved { get; private set; } = new();

        public Task<WebApplication> Start(int port, string certPemFile = null) => StandIn.Start(port, certPemFile, app =>
        {
            app.Use(async (context, next) =>
            {
                if (context.Request.Headers["X-NITRO-USER"] != _username || context.Request.Headers["X-NITRO-PASS"] != _password)
                {
                    context.Response.StatusCode = 401;
                    await context.Response.WriteAsJsonAsync(new { errorcode = 354, message = "Invalid username or password", severity = "ERROR" });
                    return;
                }

                await next();
            });

            // Each pair is listed with just these four fields, while the real API also reports
            // details such as its expiry, subject and issuer.
            app.MapGet("/nitro/v1/config/sslcertkey", () =>
            {
                lock (_lock)
                {
                    return Done(new JsonObject
                    {
                        ["sslcertkey"] = new JsonArray(CertKeys.Select(c => (JsonNode)new JsonObject
                        {
                            ["certkey"] = c.Key, ["cert"] = SslFolder + "/" + c.Value.Cert, ["key"] = c.Value.Key == null ? null : SslFolder + "/" + c.Value.Key,
                            ["linkcertkeyname"] = c.Value.LinkCertKeyName
                        }).ToArray())
                    });
                }
            });

            app.MapPost("/nitro/v1/config/{resource}", async (string resource, string? action, HttpRequest request) =>
            {
                var body = JsonNode.Parse(await new StreamReader(request.Body).ReadToEndAsync())?[resource] as JsonObject ?? new JsonObject();
                lock (_lock)
                {
                    Calls.Add(action == null ? resource : resource + " " + action);
                    // Only these resource and action pairs are served, and every other
                    // configuration call posted here gets error 1092.
                    return (resource, action) switch
                    {
                        ("systemfile", null) => Upload(body),
                        ("sslcertkey", null) => AddOrUpdate(body, false),
                        ("sslcertkey", "update") => AddOrUpdate(body, true),
                        ("sslcertkey", "link") => Link(body),
                        ("sslcertkey", "unlink") => Unlink(body),
                        ("nsconfig", "save") => Save(),
                        _ => Error(400, 1092, "Not supported")
                    };
                }
            });

            app.MapDelete("/nitro/v1/config/systemfile/{file}", (string file, string args) =>
            {
                lock (_lock)
                {
                    if (args != "filelocation:" + SslFolder || !Files.Remove(file))
                    {
                        return Error(404, 3441, "File not found");
                    }

                    return Done(null);
                }
            });
        });

        private IResult Upload(JsonObject body)
        {
            var name = (string)body["filename"];
            // Uploads are taken only into /nsconfig/ssl, though the real API also accepts other
            // file locations.
            if ((string)body["filelocation"] != SslFolder || string.IsNullOrEmpty(name))
            {
                return Error(400, 1097, "Invalid file location or name");
            }

            if (Files.ContainsKey(name))
            {
                return Error(409, 1642, "File already exists");
            }

            Files[name] = Encoding.ASCII.GetString(Convert.FromBase64String((string)body["filecontent"] ?? ""));
            return Done(null, 201);
        }

        private IResult AddOrUpdate(JsonObject body, bool update)
        {
            var name = (string)body["certkey"];
            if (CertKeys.ContainsKey(name) != update)
            {
                return update ? Error(404, 258, "No such resource [certkey, " + name + "]") : Error(409, 273, "Resource already exists");
            }

            var certFile = (string)body["cert"];
            var keyFile = (string)body["key"];
            if (certFile == null || !Files.TryGetValue(certFile, out var certPem) || keyFile != null && !Files.ContainsKey(keyFile))
            {
                return Error(400, 1540, "Certificate or key file does not exist");
            }

            try
            {
                // the key must belong to the certificate
                using var cert = keyFile == null ? X509Certificate2.CreateFromPem(certPem) : X509Certificate2.CreateFromPem(certPem, Files[keyFile]);
            }
            catch (Exception e) when (e is System.Security.Cryptography.CryptographicException or ArgumentException)
            {
                return Error(400, 1585, "Invalid certificate or private key, or they do not match");
            }

            var pair = update ? CertKeys[name] : CertKeys[name] = new CertKey();
            pair.Cert = certFile;
            pair.Key = keyFile;
            return Done(null, update ? 200 : 201);
        }

        private IResult Link(JsonObject body)
        {
            var name = (string)body["certkey"];
            var issuerName = (string)body["linkcertkeyname"];
            if (!CertKeys.TryGetValue(name, out var pair) || !CertKeys.TryGetValue(issuerName ?? "", out var issuer))
            {
                return Error(404, 258, "No such resource");
            }

            if (pair.LinkCertKeyName != null)
            {
                return Error(400, 1591, "Certificate is already linked");
            }

            using var cert = X509Certificate2.CreateFromPem(Files[pair.Cert]);
            using var issuerCert = X509Certificate2.CreateFromPem(Files[issuer.Cert]);
            if (cert.IssuerName.Name != issuerCert.SubjectName.Name)
            {
                return Error(400, 1592, "Certificate cannot be linked to a certificate that did not issue it");
            }

            pair.LinkCertKeyName = issuerName;
            return Done(null);
        }

        private IResult Unlink(JsonObject body)
        {
            if (!CertKeys.TryGetValue((string)body["certkey"] ?? "", out var pair) || pair.LinkCertKeyName == null)
            {
                return Error(400, 1593, "Certificate is not linked");
            }

            pair.LinkCertKeyName = null;
            return Done(null);
        }

        private IResult Save()
        {
            Saved = CertKeys.ToDictionary(c => c.Key, c => (c.Value.Cert, c.Value.Key, c.Value.LinkCertKeyName));
            return Done(null);
        }

        private static IResult Done(JsonObject body, int status = 200)
        {
            body ??= new JsonObject();
            body["errorcode"] = 0;
            body["message"] = "Done";
            body["severity"] = "NONE";
            return Results.Text(body.ToJsonString(), "application/json", statusCode: status);
        }

        private static IResult Error(int status, int errorCode, string message) =>
            Results.Text(new JsonObject { ["errorcode"] = errorCode, ["message"] = message, ["severity"] = "ERROR" }.ToJsonString(), "application/json", statusCode: status);
    }
}
