// Stand-in for a Palo Alto Networks firewall's PAN-OS XML API (POST /api/, form fields, an API key from
// keygen): certificates in Shared or a virtual system, imported as key pairs into the candidate
// configuration, a partial commit of one administrator's changes as a job, and the job's state.
// config show answers from the running (committed) configuration, as PAN-OS does.
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace Syvivel.StandIns
{
    public sealed class PaloAltoStandIn
    {
        private static readonly Regex CertificateXpath = new(@"^(?:/config/shared|/config/devices/entry\[@name='localhost\.localdomain'\]/vsys/entry\[@name='([^']+)'\])/certificate/entry\[@name='([^']+)'\]$");
        private static readonly Regex PemBlock = new("-----BEGIN ([A-Z ]+)-----[^-]+-----END [A-Z ]+-----");

        private readonly string _username;
        private readonly string _password;
        private readonly string _apiKey = Convert.ToBase64String(RandomNumberGenerator.GetBytes(24));
        private readonly object _lock = new();

        public PaloAltoStandIn(string username, string password)
        {
            _username = username;
            _password = password;
        }

        /// <summary>The candidate configuration's certificates, by "shared/name" or "vsysN/name": certificate and key PEM.</summary>
        public Dictionary<string, (string CertPem, string KeyPem)> Candidate { get; } = new();

        /// <summary>The running configuration's certificates, as committed.</summary>
        public Dictionary<string, (string CertPem, string KeyPem)> Running { get; } = new();

        /// <summary>Commit jobs by id: the administrators whose changes they committed.</summary>
        public Dictionary<int, string> Jobs { get; } = new();

        /// <summary>The candidate entries not yet committed, all made by the one administrator.</summary>
        private readonly HashSet<string> _pending = new();

        public Task<WebApplication> Start(int port, string certPemFile = null) => StandIn.Start(port, certPemFile, app =>
        {
            // Only POST is mapped, so a GET with the same query fields, which the real API also
            // accepts, is not served here.
            app.MapPost("/api/", async (HttpRequest request) =>
            {
                var form = request.HasFormContentType ? await request.ReadFormAsync() : null;
                string Field(string name) => request.Query[name].FirstOrDefault() ?? form?[name].FirstOrDefault();

                if (Field("type") == "keygen")
                {
                    return Field("user") == _username && Field("password") == _password
                        ? Success(new XElement("result", new XElement("key", _apiKey)))
                        : Error(403, "403", "Invalid Credential");
                }

                if (Field("key") != _apiKey)
                {
                    return Error(403, "403", "Invalid credentials.");
                }

                lock (_lock)
                {
                    // Of the config actions only show is served; get, set, edit and delete fall
                    // through to error 12 here.
                    return Field("type") switch
                    {
                        "config" when Field("action") == "show" => Show(Field("xpath")),
                        "import" when Field("category") == "keypair" => Import(Field("vsys"), Field("certificate-name"), form?.Files["file"]),
                        "commit" => Commit(Field("cmd")),
                        "op" => ShowJob(Field("cmd")),
                        _ => Error(400, "12", "Invalid command")
                    };
                }
            });
        });

        private IResult Show(string xpath)
        {
            // Only certificate entry xpaths are answered here, and any other xpath, valid on the
            // real device, gives No such node.
            var match = CertificateXpath.Match(xpath ?? "");
            if (!match.Success || !Running.TryGetValue(Location(match.Groups[1].Value, match.Groups[2].Value), out var certificate))
            {
                return Error(200, "7", "No such node");
            }

            return Success(new XElement("result", new XAttribute("total-count", 1), new XAttribute("count", 1),
                new XElement("entry", new XAttribute("name", match.Groups[2].Value),
                    new XElement("public-key", certificate.CertPem),
                    new XElement("private-key", "(encrypted)"))));
        }

        private IResult Import(string vsys, string name, IFormFile file)
        {
            var pem = new StreamReader(file.OpenReadStream()).ReadToEnd();
            var blocks = PemBlock.Matches(pem);
            var certPem = blocks.FirstOrDefault(b => b.Groups[1].Value == "CERTIFICATE")?.Value;
            var keyPem = blocks.FirstOrDefault(b => b.Groups[1].Value.EndsWith("PRIVATE KEY"))?.Value;

            // CreateFromPem rejects an encrypted key, so such an import fails here even when a
            // passphrase is sent, because this code does not read one.
            try
            {
                // the key must belong to the certificate
                using var withKey = X509Certificate2.CreateFromPem(certPem, keyPem);
            }
            catch (Exception e) when (e is CryptographicException or ArgumentException)
            {
                return Error(200, "1", "Import of " + name + " failed. The certificate and key do not match or cannot be read.");
            }

            var location = Location(vsys, name);
            Candidate[location] = (certPem, keyPem);
            _pending.Add(location);
            return Success(new XElement("result", "Successfully imported " + name + " into candidate configuration"));
        }

        private IResult Commit(string cmd)
        {
            var admins = XElement.Parse(cmd ?? "<commit/>").Descendants("admin").Elements("member").Select(m => m.Value).ToList();
            if (_pending.Count == 0 || admins.Count > 0 && !admins.Contains(_username))
            {
                return Success(new XElement("msg", "There are no changes to commit."));
            }

            foreach (var location in _pending)
            {
                Running[location] = Candidate[location];
            }

            _pending.Clear();

            var id = Jobs.Count + 1;
            Jobs[id] = string.Join(",", admins);
            return Success(new XElement("result", new XElement("msg", new XElement("line", "Commit job enqueued with jobid " + id)), new XElement("job", id)));
        }

        private IResult ShowJob(string cmd)
        {
            var id = XElement.Parse(cmd ?? "<show/>").Descendants("id").FirstOrDefault()?.Value;
            if (!int.TryParse(id, out var jobId) || !Jobs.ContainsKey(jobId))
            {
                return Error(200, "17", "job " + id + " not found");
            }

            // Every known job is reported finished and OK at once, while the real device runs a
            // commit over time and can report it as pending or failed.
            return Success(new XElement("result", new XElement("job", new XElement("id", jobId), new XElement("type", "Commit"), new XElement("status", "FIN"),
                new XElement("result", "OK"), new XElement("progress", 100), new XElement("details", new XElement("line", "Configuration committed successfully")))));
        }

        private static string Location(string vsys, string name) => (string.IsNullOrEmpty(vsys) ? "shared" : vsys) + "/" + name;

        private static IResult Success(XElement content) =>
            Results.Text(new XElement("response", new XAttribute("status", "success"), new XAttribute("code", "19"), content).ToString(), "application/xml");

        private static IResult Error(int status, string code, string message) =>
            Results.Text(new XElement("response", new XAttribute("status", "error"), new XAttribute("code", code), new XElement("msg", new XElement("line", message))).ToString(), "application/xml", statusCode: status);
    }
}
