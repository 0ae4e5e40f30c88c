// Stand-in for a CyberArk Conjur server: authenticate for the account, login and API key it was started
// with, then a session token; the values of the variables declared at its start, read back exactly as
// written, and the check of the login's update privilege on them. Variable ids and logins are escaped
// in the path ('/' as %2F), so it routes on the raw path.
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Http.Features;

namespace Syvivel.StandIns
{
    public sealed class ConjurStandIn
    {
        private readonly string _account;
        private readonly string _login;
        private readonly string _apiKey;
        private readonly HashSet<string> _tokens = new();
        private readonly object _lock = new();

        public ConjurStandIn(string account, string login, string apiKey, IEnumerable<string> variables)
        {
            _account = account;
            _login = login;
            _apiKey = apiKey;
            foreach (var variable in variables)
            {
                Variables[variable] = null;
            }
        }

        /// <summary>The declared variables, by id: their value as last written, or null.</summary>
        public Dictionary<string, byte[]> Variables { get; } = new();

        /// <summary>The variables written, in order.</summary>
        public List<string> Writes { get; } = new();

        public Task<WebApplication> Start(int port, string certPemFile = null) => StandIn.Start(port, certPemFile, app => app.Run(async context =>
        {
            var raw = context.Features.Get<IHttpRequestFeature>()!.RawTarget.Split('?')[0];
            var parts = raw.Split('/').Select(Uri.UnescapeDataString).ToArray();
            var body = new MemoryStream();
            await context.Request.Body.CopyToAsync(body);
            var response = Handle(context.Request, parts, body.ToArray());
            await response.ExecuteAsync(context);
        }));

        private IResult Handle(HttpRequest request, string[] parts, byte[] body)
        {
            lock (_lock)
            {
                // /authn/{account}/{login}/authenticate
                if (parts.Length == 5 && parts[1] == "authn" && parts[4] == "authenticate" && request.Method == "POST")
                {
                    if (parts[2] != _account || parts[3] != _login || System.Text.Encoding.UTF8.GetString(body) != _apiKey)
                    {
                        return Results.StatusCode(401);
                    }

                    var token = new JsonObject { ["protected"] = "stand-in", ["payload"] = Convert.ToBase64String(RandomNumberGenerator.GetBytes(24)), ["signature"] = "" }.ToJsonString();
                    _tokens.Add(Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(token)));
                    return Results.Text(token, "application/json");
                }

                var header = request.Headers.Authorization.ToString();
                if (!header.StartsWith("Token token=\"") || !_tokens.Contains(header[13..^1]))
                {
                    return Error(401, "unauthorized", "Authorization missing or invalid");
                }

                // /secrets/{account}/variable/{id} and /resources/{account}/variable/{id}
                if (parts.Length != 5 || parts[2] != _account || parts[3] != "variable" || parts[1] is not ("secrets" or "resources"))
                {
                    return Error(404, "not_found", "Not found");
                }

                var id = parts[4];
                var declared = Variables.TryGetValue(id, out var value);
                var notFound = Error(404, "not_found", $"Variable {_account}:variable:{id} not found");

                return (parts[1], request.Method) switch
                {
                    // the login may read and update every declared variable
                    ("resources", "GET") when request.Query["check"] == "true" => declared ? Results.StatusCode(204) : notFound,
                    ("secrets", "GET") => value == null ? Error(404, "not_found", $"CONJ00076E Variable {_account}:variable:{id} is empty or not found.") : Results.Bytes(value, "application/octet-stream"),
                    ("secrets", "POST") when declared => Write(id, body),
                    ("secrets", "POST") => notFound,
                    _ => Error(405, "method_not_allowed", "Method not allowed")
                };
            }
        }

        private IResult Write(string id, byte[] body)
        {
            Variables[id] = body;
            Writes.Add(id);
            return Results.StatusCode(201);
        }

        private static IResult Error(int status, string code, string message) =>
            Results.Text(new JsonObject { ["error"] = new JsonObject { ["code"] = code, ["message"] = message } }.ToJsonString(), "application/json", statusCode: status);
    }
}
