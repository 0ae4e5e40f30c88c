// Stand-in for Google Cloud, for one project and one service account: the OAuth 2.0 token endpoint (a JWT
// bearer assertion, checked against the service account's public key, issuer and audience, exchanged
// for an access token), Certificate Manager's self-managed certificates with their long-running
// operations, and Secret Manager's secrets and versions. Errors come in Google's shape. It listens over
// plain HTTP: the Google tasks take no TLS setting, and trust only the system's certificate authorities.
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json.Nodes;

namespace Syvivel.StandIns
{
    public sealed class GoogleCloudStandIn
    {
        private readonly string _projectId;
        private readonly string _clientEmail;
        private readonly RSA _publicKey = RSA.Create();
        private readonly HashSet<string> _accessTokens = new();
        private readonly Dictionary<string, Func<JsonObject>> _operations = new();
        private readonly object _lock = new();

        public GoogleCloudStandIn(string projectId, string clientEmail, string publicKeyPem)
        {
            _projectId = projectId;
            _clientEmail = clientEmail;
            _publicKey.ImportFromPem(publicKeyPem);
        }

        /// <summary>A service account's JSON key file, for a new key, and the key's public half (PEM).</summary>
        public static (string KeyJson, string PublicKeyPem) NewServiceAccountKey(string projectId, string clientEmail, string tokenUri)
        {
            using var key = RSA.Create(2048);
            var json = new JsonObject
            {
                ["type"] = "service_account", ["project_id"] = projectId, ["private_key_id"] = Convert.ToHexString(RandomNumberGenerator.GetBytes(20)).ToLowerInvariant(),
                ["private_key"] = key.ExportPkcs8PrivateKeyPem() + "\n", ["client_email"] = clientEmail, ["token_uri"] = tokenUri
            };
            return (json.ToJsonString(), key.ExportSubjectPublicKeyInfoPem());
        }

        /// <summary>How many access tokens were issued.</summary>
        public int TokensIssued { get; private set; }

        /// <summary>Self-managed certificates by name, as the API shows them.</summary>
        public Dictionary<string, JsonObject> Certificates { get; } = new();

        /// <summary>Secrets by name, as the API shows them.</summary>
        public Dictionary<string, JsonObject> Secrets { get; } = new();

        /// <summary>Each secret's versions, oldest first: the version name and its data.</summary>
        public Dictionary<string, List<(string Name, byte[] Data)>> Versions { get; } = new();

        /// <summary>The Secret Manager permissions the service account has on the secrets.</summary>
        public HashSet<string> SecretPermissions { get; } = new() { "secretmanager.versions.add", "secretmanager.secrets.update" };

        public Task<WebApplication> Start(int port) => StandIn.Start(port, null, app =>
        {
            app.MapPost("/token", async (HttpRequest request) =>
            {
                var form = await request.ReadFormAsync();
                return Locked(() => Token(request, form["grant_type"], form["assertion"]));
            });

            app.Use(async (context, next) =>
            {
                bool signedIn;
                lock (_lock)
                {
                    signedIn = context.Request.Path == "/token" || _accessTokens.Contains(context.Request.Headers.Authorization.ToString().Replace("Bearer ", ""));
                }

                if (!signedIn)
                {
                    await Error(401, "UNAUTHENTICATED", "Request had invalid authentication credentials.").ExecuteAsync(context);
                    return;
                }

                if (!context.Request.Path.StartsWithSegments("/v1/projects/" + _projectId) && context.Request.Path != "/token")
                {
                    await Error(403, "PERMISSION_DENIED", "Permission denied on resource project (or it may not exist).").ExecuteAsync(context);
                    return;
                }

                await next();
            });

            app.MapGet("/v1/projects/{p}/locations/{l}/certificates/{id}", (HttpRequest request) =>
                Locked(() => Certificates.TryGetValue(request.Path.Value![4..], out var found) ? Json(found) : NotFound(request.Path.Value![4..])));

            app.MapPost("/v1/projects/{p}/locations/{l}/certificates", (HttpRequest request, string certificateId, JsonObject body) => Locked(() =>
            {
                var name = request.Path.Value![4..] + "/" + certificateId;
                return Certificates.ContainsKey(name)
                    ? Error(409, "ALREADY_EXISTS", $"Resource '{name}' already exists")
                    : Operation(request, () => Certificate(name, body["selfManaged"], body["labels"]?.DeepClone(), (string)body["description"]));
            }));

            // The body's selfManaged replaces the certificate, while labels and description stay
            // as they were whatever the body or updateMask say. The real API updates the fields
            // that updateMask names.
            app.MapPatch("/v1/projects/{p}/locations/{l}/certificates/{id}", (HttpRequest request, JsonObject body) => Locked(() =>
            {
                var name = request.Path.Value![4..];
                return Certificates.TryGetValue(name, out var existing)
                    ? Operation(request, () => Certificate(name, body["selfManaged"], existing["labels"]?.DeepClone(), (string)existing["description"]))
                    : NotFound(name);
            }));

            app.MapGet("/v1/projects/{p}/locations/{l}/operations/{id}", (HttpRequest request) => Locked(() =>
            {
                var name = request.Path.Value![4..];
                // An operation is removed on its first read, so a second GET for it gives 404.
                // Real long-running operations stay readable after they are done.
                if (!_operations.Remove(name, out var complete))
                {
                    return NotFound(name);
                }

                var operation = new JsonObject { ["name"] = name, ["done"] = true };
                var outcome = complete();
                operation[outcome["code"] == null ? "response" : "error"] = outcome;
                return Json(operation);
            }));

            app.MapGet("/v1/projects/{p}/secrets/{id}", (HttpRequest request) =>
                Locked(() => Secrets.TryGetValue(request.Path.Value![4..], out var found) ? Json(found) : NotFound(request.Path.Value![4..])));

            // The body's replication is copied without any check. The real API rejects a secret
            // created without a replication policy.
            app.MapPost("/v1/projects/{p}/secrets", (HttpRequest request, string secretId, JsonObject body) => Locked(() =>
            {
                var name = request.Path.Value![4..] + "/" + secretId;
                if (Secrets.ContainsKey(name))
                {
                    return Error(409, "ALREADY_EXISTS", $"Secret [{name}] already exists.");
                }

                Versions[name] = new List<(string, byte[])>();
                return Json(Secrets[name] = new JsonObject
                {
                    ["name"] = name, ["replication"] = body["replication"]?.DeepClone(), ["annotations"] = body["annotations"]?.DeepClone() ?? new JsonObject()
                });
            }));

            // The annotations in the body replace the old ones, and a body without annotations
            // clears them, with no use of updateMask. The real API changes only the fields that
            // updateMask names.
            app.MapPatch("/v1/projects/{p}/secrets/{id}", (HttpRequest request, JsonObject body) => Locked(() =>
            {
                var name = request.Path.Value![4..];
                if (!Secrets.TryGetValue(name, out var secret))
                {
                    return NotFound(name);
                }

                secret["annotations"] = body["annotations"]?.DeepClone() ?? new JsonObject();
                return Json(secret);
            }));

            // {id}:addVersion and {id}:testIamPermissions are one path segment
            app.MapPost("/v1/projects/{p}/secrets/{idAction}", (HttpRequest request, string idAction, JsonObject body) => Locked(() =>
            {
                var name = request.Path.Value![4..request.Path.Value!.LastIndexOf(':')];
                if (!Secrets.ContainsKey(name))
                {
                    return NotFound(name);
                }

                if (idAction.EndsWith(":testIamPermissions"))
                {
                    return Json(new JsonObject { ["permissions"] = new JsonArray((body["permissions"] as JsonArray ?? new JsonArray()).Select(p => (string)p).Where(SecretPermissions.Contains).Select(p => (JsonNode)p).ToArray()) });
                }

                if (!idAction.EndsWith(":addVersion") || !SecretPermissions.Contains("secretmanager.versions.add"))
                {
                    return Error(403, "PERMISSION_DENIED", $"Permission 'secretmanager.versions.add' denied for resource '{name}'.");
                }

                var version = $"{name}/versions/{Versions[name].Count + 1}";
                Versions[name].Add((version, Convert.FromBase64String((string)body["payload"]?["data"] ?? "")));
                return Json(new JsonObject { ["name"] = version });
            }));

            app.MapGet("/v1/projects/{p}/secrets/{id}/versions/latest", (HttpRequest request) => Locked(() =>
            {
                var name = request.Path.Value![4..^"/versions/latest".Length];
                return Versions.TryGetValue(name, out var versions) && versions.Count > 0
                    ? Json(new JsonObject { ["name"] = versions[^1].Name, ["state"] = "ENABLED" })
                    : NotFound(name + "/versions/latest");
            }));
        }, plainHttp: true);

        /// <summary>Checks the JWT bearer assertion: RS256, signed by the service account's key, for this endpoint, and current.</summary>
        private IResult Token(HttpRequest request, string grantType, string assertion)
        {
            static byte[] Decode(string part) => Convert.FromBase64String(part.Replace('-', '+').Replace('_', '/').PadRight(part.Length + (4 - part.Length % 4) % 4, '='));

            var parts = (assertion ?? "").Split('.');
            if (grantType != "urn:ietf:params:oauth:grant-type:jwt-bearer" || parts.Length != 3)
            {
                return Results.Json(new { error = "invalid_grant", error_description = "Invalid grant: the assertion is not a JWT." }, statusCode: 400);
            }

            var header = JsonNode.Parse(Decode(parts[0]));
            var claims = JsonNode.Parse(Decode(parts[1]));
            var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            // Only exp against now and iat against now plus 300 seconds are checked, so an
            // assertion living longer than an hour passes. Google rejects assertions whose exp is
            // more than an hour after iat.
            var problem =
                (string)header?["alg"] != "RS256" || !_publicKey.VerifyData(Encoding.ASCII.GetBytes(parts[0] + "." + parts[1]), Decode(parts[2]), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1) ? "Invalid JWT Signature."
                : (string)claims?["iss"] != _clientEmail ? "Invalid issuer: the service account does not exist."
                : (string)claims?["aud"] != $"{request.Scheme}://{request.Host}{request.Path}" ? "Invalid JWT: the audience is not this token endpoint."
                : (long?)claims?["exp"] < now || (long?)claims?["iat"] > now + 300 ? "Invalid JWT: Token must be a short-lived token (60 minutes) and in a reasonable timeframe."
                : null;
            if (problem != null)
            {
                return Results.Json(new { error = "invalid_grant", error_description = problem }, statusCode: 400);
            }

            var token = "ya29." + Convert.ToBase64String(RandomNumberGenerator.GetBytes(24)).Replace('+', '-').Replace('/', '_');
            _accessTokens.Add(token);
            TokensIssued++;
            return Results.Json(new { access_token = token, expires_in = 3599, token_type = "Bearer" });
        }

        /// <summary>Starts a long-running operation, which completes with complete's outcome when it is first read.</summary>
        private IResult Operation(HttpRequest request, Func<JsonObject> complete)
        {
            var location = string.Join('/', request.Path.Value!.Split('/')[2..6]);
            var name = $"{location}/operations/operation-{DateTime.UtcNow.Ticks}-{Convert.ToHexString(RandomNumberGenerator.GetBytes(4)).ToLowerInvariant()}";
            _operations[name] = complete;
            return Json(new JsonObject { ["name"] = name, ["done"] = false });
        }

        /// <summary>Stores a self-managed certificate, or returns the operation's error if the certificate and key can't be used.</summary>
        private JsonObject Certificate(string name, JsonNode selfManaged, JsonNode labels, string description)
        {
            var chain = (string)selfManaged?["pemCertificate"] ?? "";
            X509Certificate2 leaf;
            try
            {
                leaf = X509Certificate2.CreateFromPem(chain, (string)selfManaged?["pemPrivateKey"] ?? "");
            }
            catch (Exception e) when (e is CryptographicException or ArgumentException)
            {
                return new JsonObject { ["code"] = 3, ["message"] = "The certificate and private key can't be read or don't match." };
            }

            using (leaf)
            {
                var certificate = new JsonObject
                {
                    ["name"] = name, ["description"] = description, ["labels"] = labels ?? new JsonObject(), ["pemCertificate"] = chain,
                    ["sanDnsnames"] = new JsonArray(leaf.Extensions.OfType<X509SubjectAlternativeNameExtension>().SelectMany(e => e.EnumerateDnsNames()).Select(n => (JsonNode)n).ToArray()),
                    ["expireTime"] = leaf.NotAfter.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ")
                };
                Certificates[name] = certificate;
                return certificate.DeepClone().AsObject();
            }
        }

        private IResult Locked(Func<IResult> action) => StandIn.Locked(_lock, action);

        private static IResult Json(JsonObject body) => Results.Text(body.ToJsonString(), "application/json");

        private static IResult NotFound(string name) => Error(404, "NOT_FOUND", $"Resource '{name}' was not found");

        private static IResult Error(int code, string status, string message) =>
            Results.Text(new JsonObject { ["error"] = new JsonObject { ["code"] = code, ["message"] = message, ["status"] = status } }.ToJsonString(), "application/json", statusCode: code);
    }
}
