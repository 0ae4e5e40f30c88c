// Stand-in for an F5 BIG-IP's iControl REST API (/mgmt/, a token from shared/authn/login in
// X-F5-Auth-Token): file uploads, the ssl-key and ssl-cert file objects of partition Common, transactions
// whose commands are applied together or not at all, unix-rm, config save and config-sync. Client SSL
// profiles name a certificate and key; a transaction that leaves a profile's key not matching its
// certificate fails, as on the device.
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json.Nodes;

namespace Syvivel.StandIns
{
    public sealed class F5BigIpStandIn
    {
        public const string UploadFolder = "/var/config/rest/downloads";

        private sealed record Command(string Type, string Name, bool Create, string SourcePath);

        private readonly string _username;
        private readonly string _password;
        private readonly Dictionary<string, List<Command>> _transactions = new();
        private readonly object _lock = new();

        public F5BigIpStandIn(string username, string password)
        {
            _username = username;
            _password = password;
        }

        public HashSet<string> Tokens { get; } = new();

        /// <summary>Uploaded files in the download folder, by name.</summary>
        public Dictionary<string, string> Uploads { get; } = new();

        /// <summary>The file objects, by "ssl-key/name" or "ssl-cert/name": their PEM.</summary>
        public Dictionary<string, string> Files { get; } = new();

        /// <summary>The file objects as last saved.</summary>
        public Dictionary<string, string> Saved { get; private set; } = new();

        /// <summary>Client SSL profiles by name: the names of the certificate and key they use.</summary>
        public Dictionary<string, (string Cert, string Key)> ClientSslProfiles { get; } = new();

        public HashSet<string> DeviceGroups { get; } = new() { "failover-group" };

        /// <summary>The device groups synced to, in order.</summary>
        public List<string> Synced { get; } = new();

        public Task<WebApplication> Start(int port, string certPemFile = null) => StandIn.Start(port, certPemFile, app =>
        {
            app.MapPost("/mgmt/shared/authn/login", (JsonObject body) =>
            {
                if ((string)body["username"] != _username || (string)body["password"] != _password)
                {
                    return Error(401, "Authentication failed.");
                }

                var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
                lock (_lock)
                {
                    Tokens.Add(token);
                }

                return Results.Json(new JsonObject { ["token"] = new JsonObject { ["token"] = token } });
            });

            // Here a request signs in only with a known X-F5-Auth-Token. The device also accepts
            // HTTP basic authentication on iControl REST.
            app.Use(async (context, next) =>
            {
                bool signedIn;
                lock (_lock)
                {
                    signedIn = context.Request.Path == "/mgmt/shared/authn/login" || Tokens.Contains(context.Request.Headers["X-F5-Auth-Token"].ToString());
                }

                if (!signedIn)
                {
                    context.Response.StatusCode = 401;
                    await context.Response.WriteAsJsonAsync(new { code = 401, message = "X-F5-Auth-Token does not exist." });
                    return;
                }

                await next();
            });

            app.MapDelete("/mgmt/shared/authz/tokens/{token}", (string token) => Locked(() => Tokens.Remove(token) ? Results.Json(new JsonObject()) : Error(404, "Token not found.")));

            app.MapPost("/mgmt/shared/file-transfer/uploads/{file}", async (string file, HttpRequest request) =>
            {
                var text = await new StreamReader(request.Body).ReadToEndAsync();
                // Only a single-chunk upload is accepted: Content-Range must span the whole body
                // in one piece, whereas the device also takes a file sent as several ranged
                // chunks.
                if (request.Headers["Content-Range"] != $"0-{text.Length - 1}/{text.Length}")
                {
                    return Error(400, "Content-Range does not match the content.");
                }

                return Locked(() =>
                {
                    Uploads[file] = text;
                    return Results.Json(new JsonObject());
                });
            });

            // A found file object comes back as an empty JSON object, where the device returns the
            // object's properties.
            app.MapGet("/mgmt/tm/sys/file/{type}/{fullName}", (string type, string fullName) => Locked(() =>
                fullName.StartsWith("~Common~") && Files.ContainsKey(type + "/" + fullName[8..])
                    ? Results.Json(new JsonObject())
                    : Error(404, $"01020036:3: The requested {type} file object (/Common/{fullName.Replace("~Common~", "")}) was not found.")));

            app.MapPost("/mgmt/tm/sys/file/{type}", (string type, JsonObject body, HttpRequest request) =>
                Queue(request, new Command(type, (string)body["name"], true, (string)body["sourcePath"])));

            app.MapMethods("/mgmt/tm/sys/file/{type}/{fullName}", new[] { "PATCH" }, (string type, string fullName, JsonObject body, HttpRequest request) =>
                Queue(request, new Command(type, fullName.Replace("~Common~", ""), false, (string)body["sourcePath"])));

            app.MapPost("/mgmt/tm/transaction", () => Locked(() =>
            {
                var id = DateTime.UtcNow.Ticks.ToString();
                _transactions[id] = new List<Command>();
                return Results.Json(new JsonObject { ["transId"] = long.Parse(id) });
            }));

            app.MapMethods("/mgmt/tm/transaction/{id}", new[] { "PATCH" }, (string id, JsonObject body) => Locked(() =>
            {
                if (!_transactions.Remove(id, out var commands) || (string)body["state"] != "VALIDATING")
                {
                    return Error(404, $"Transaction {id} not found or not validating.");
                }

                var failure = Apply(commands);
                return failure == null
                    ? Results.Json(new JsonObject { ["state"] = "COMPLETED" })
                    : Error(400, "transaction failed:" + failure);
            }));

            app.MapDelete("/mgmt/tm/transaction/{id}", (string id) => Locked(() => _transactions.Remove(id) ? Results.Json(new JsonObject()) : Error(404, $"Transaction {id} not found.")));

            app.MapPost("/mgmt/tm/util/unix-rm", (JsonObject body) => Locked(() =>
            {
                var path = (string)body["utilCmdArgs"] ?? "";
                // Only files in the upload folder can be removed here, whatever path is given. On
                // the device, unix-rm runs rm on the path it is given.
                return path.StartsWith(UploadFolder + "/") && Uploads.Remove(path[(UploadFolder.Length + 1)..])
                    ? Results.Json(new JsonObject())
                    : Error(400, $"rm: cannot remove '{path}': No such file or directory");
            }));

            app.MapPost("/mgmt/tm/sys/config", () => Locked(() =>
            {
                Saved = new Dictionary<string, string>(Files);
                return Results.Json(new JsonObject());
            }));

            app.MapPost("/mgmt/tm/cm", (JsonObject body) => Locked(() =>
            {
                var group = ((string)body["utilCmdArgs"] ?? "").Replace("config-sync to-group ", "");
                if (!DeviceGroups.Contains(group))
                {
                    return Error(400, $"01070734:3: Configuration error: device group ({group}) does not exist");
                }

                Synced.Add(group);
                return Results.Json(new JsonObject());
            }));
        });

        private IResult Queue(HttpRequest request, Command command) => Locked(() =>
        {
            _transactions[request.Headers["X-F5-REST-Coordination-Id"].ToString()].Add(command);
            return Results.Json(new JsonObject());
        });

        /// <summary>Applies the commands together, or returns why not and changes nothing.</summary>
        private string Apply(List<Command> commands)
        {
            var files = new Dictionary<string, string>(Files);
            foreach (var command in commands)
            {
                var key = command.Type + "/" + command.Name;
                var upload = command.SourcePath?.Replace("file://" + UploadFolder + "/", "");
                // Only ssl-key and ssl-cert commands can be applied. A command of any other type
                // fails the whole transaction, whereas the device's transactions also carry other
                // tm commands.
                if (command.Type is not ("ssl-key" or "ssl-cert") || command.Create == files.ContainsKey(key) || upload == null || !Uploads.TryGetValue(upload, out var pem))
                {
                    return $"01020066:3: {command.Type} /Common/{command.Name}: {(command.Create ? "already exists" : "was not found")}, or its source {command.SourcePath} is missing.";
                }

                files[key] = pem;
            }

            foreach (var (profile, (cert, key)) in ClientSslProfiles)
            {
                try
                {
                    using var withKey = X509Certificate2.CreateFromPem(files["ssl-cert/" + cert], files["ssl-key/" + key]);
                }
                catch (Exception e) when (e is CryptographicException or ArgumentException or KeyNotFoundException)
                {
                    return $"01070313:3: Key ({key}) and certificate ({cert}) do not match in client SSL profile /Common/{profile}.";
                }
            }

            foreach (var file in files)
            {
                Files[file.Key] = file.Value;
            }

            return null;
        }

        private IResult Locked(Func<IResult> action) => StandIn.Locked(_lock, action);

        private static IResult Error(int code, string message) => Results.Json(new JsonObject { ["code"] = code, ["message"] = message }, statusCode: code);
    }
}
