// Stand-in for a FortiGate firewall's FortiOS REST API (/api/v2/, bearer API token): its local and
// CA certificates, and the few settings that refer to a certificate (the admin interface, SSL VPN and
// a virtual IP), which start on the factory certificate.
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json.Nodes;

namespace Syvivel.StandIns
{
    public sealed class FortiGateStandIn
    {
        public const string FactoryCertificate = "Fortinet_Factory";
        private const int LocalCertificateQType = 160;

        private readonly string _token;
        private readonly object _lock = new();

        public FortiGateStandIn(string token) => _token = token;

        /// <summary>Local certificates by name: source ("factory" or "user") and the certificate PEM.</summary>
        public Dictionary<string, (string Source, string Pem)> LocalCertificates { get; } = new() { [FactoryCertificate] = ("factory", "") };

        /// <summary>Imported CA certificates by thumbprint.</summary>
        public Dictionary<string, string> CaCertificates { get; } = new();

        /// <summary>The settings objects, by path/name[/mkey], each with its certificate attribute.</summary>
        public Dictionary<string, JsonObject> Settings { get; } = new()
        {
            ["system/global"] = new JsonObject { ["admin-server-cert"] = FactoryCertificate },
            ["vpn.ssl/settings"] = new JsonObject { ["servercert"] = FactoryCertificate },
            ["firewall/vip/web-vip"] = new JsonObject { ["ssl-certificate"] = new JsonArray(new JsonObject { ["name"] = FactoryCertificate }) }
        };

        public Task<WebApplication> Start(int port, string certPemFile = null) => StandIn.Start(port, certPemFile, app =>
        {
            app.Use(async (context, next) =>
            {
                // Only the bearer header is checked, and a failed check returns a bare 401 with no
                // body. FortiOS also accepts the token as an access_token query parameter.
                if (context.Request.Headers.Authorization != "Bearer " + _token)
                {
                    context.Response.StatusCode = 401;
                    return;
                }

                await next();
            });

            app.MapGet("/api/v2/monitor/system/available-certificates", () => Ok(new JsonArray(
                LocalCertificates.Select(c => (JsonNode)new JsonObject { ["name"] = c.Key, ["source"] = c.Value.Source, ["q_type"] = LocalCertificateQType }).ToArray())));

            app.MapGet("/api/v2/monitor/system/object/usage", (string mkey) => Ok(new JsonObject
            {
                ["currently_using"] = new JsonArray(Settings.SelectMany(s => s.Value.Where(a => Names(a.Value).Contains(mkey)).Select(a =>
                {
                    var parts = s.Key.Split('/');
                    return (JsonNode)new JsonObject { ["path"] = parts[0], ["name"] = parts[1], ["mkey"] = parts.Length > 2 ? parts[2] : null, ["attribute"] = a.Key };
                })).ToArray())
            }));

            app.MapGet("/api/v2/cmdb/{**path}", (string path) =>
                Settings.TryGetValue(path, out var setting) ? Ok(new JsonArray(setting.DeepClone())) : Error(404, -3, "Entry not found"));

            app.MapPut("/api/v2/cmdb/{**path}", async (string path, HttpRequest request) =>
            {
                var body = (JsonObject)JsonNode.Parse(await new StreamReader(request.Body).ReadToEndAsync())!;
                lock (_lock)
                {
                    if (!Settings.TryGetValue(path, out var setting))
                    {
                        return Error(404, -3, "Entry not found");
                    }

                    // Every attribute in the body is read as a certificate reference, so a PUT
                    // with any other string attribute fails unless that string names a local
                    // certificate. The device checks only certificate attributes.
                    var unknown = body.SelectMany(a => Names(a.Value)).FirstOrDefault(n => !LocalCertificates.ContainsKey(n));
                    if (unknown != null)
                    {
                        return Error(500, -3, $"certificate {unknown} does not exist");
                    }

                    foreach (var (attribute, value) in body)
                    {
                        setting[attribute] = value?.DeepClone();
                    }

                    return Ok(new JsonObject());
                }
            });

            app.MapPost("/api/v2/monitor/vpn-certificate/ca/import", async (HttpRequest request) =>
            {
                var body = JsonNode.Parse(await new StreamReader(request.Body).ReadToEndAsync())!;
                using var ca = X509Certificate2.CreateFromPem(Encoding.ASCII.GetString(Convert.FromBase64String((string)body["file_content"]!)));
                lock (_lock)
                {
                    if (!CaCertificates.TryAdd(ca.Thumbprint, ca.ExportCertificatePem()))
                    {
                        return Error(500, -328, "Certificate already exists");
                    }
                }

                return Ok(new JsonObject());
            });

            app.MapPost("/api/v2/monitor/vpn-certificate/local/import", async (HttpRequest request) =>
            {
                var body = JsonNode.Parse(await new StreamReader(request.Body).ReadToEndAsync())!;
                var name = (string)body["certname"]!;
                var pem = Encoding.ASCII.GetString(Convert.FromBase64String((string)body["file_content"]!));

                // the key must belong to the certificate, as the device checks
                using var withKey = X509Certificate2.CreateFromPem(pem, Encoding.ASCII.GetString(Convert.FromBase64String((string)body["key_file_content"]!)));
                lock (_lock)
                {
                    return LocalCertificates.TryAdd(name, ("user", pem)) ? Ok(new JsonObject()) : Error(500, -5, "A certificate with this name already exists");
                }
            });

            app.MapDelete("/api/v2/cmdb/vpn.certificate/local/{name}", (string name) =>
            {
                lock (_lock)
                {
                    if (Settings.Values.Any(s => s.Any(a => Names(a.Value).Contains(name))))
                    {
                        return Error(500, -23, "The entry is used by other entries");
                    }

                    return LocalCertificates.Remove(name) ? Ok(new JsonObject()) : Error(404, -3, "Entry not found");
                }
            });
        });

        /// <summary>The certificate names an attribute refers to: a name, or a list of {name}.</summary>
        private static List<string> Names(JsonNode value) => value switch
        {
            JsonValue v => new List<string> { v.ToString() },
            JsonArray a => a.Select(i => (string)i?["name"]).Where(n => n != null).ToList(),
            _ => new List<string>()
        };

        private static IResult Ok(JsonNode results) =>
            Results.Text(new JsonObject { ["status"] = "success", ["http_status"] = 200, ["results"] = results }.ToJsonString(), "application/json");

        private static IResult Error(int status, int error, string message) =>
            Results.Text(new JsonObject { ["status"] = "error", ["http_status"] = status, ["error"] = error, ["cli_error"] = message }.ToJsonString(), "application/json", statusCode: status);
    }
}
