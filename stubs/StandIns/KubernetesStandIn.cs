// Stand-in for a Kubernetes API server: secrets (get, and server-side apply, which removes the annotations
// and data keys an earlier apply set and a later one leaves out), the apps workloads (get, and a
// strategic merge patch of their pod template's annotations, which rolls them out again), and
// SelfSubjectAccessReviews. Every call is allowed or forbidden by the permissions of the bearer token it
// was started with. It serves HTTPS with a certificate from a CA of its own, whose PEM it writes.
using System.Text.Json.Nodes;

namespace Syvivel.StandIns
{
    public sealed class KubernetesStandIn
    {
        /// <summary>Everything a token may be given: "verb resource".</summary>
        public static readonly string[] AllPermissions =
        {
            "get secrets", "create secrets", "patch secrets",
            "get deployments", "patch deployments", "get statefulsets", "patch statefulsets", "get daemonsets", "patch daemonsets"
        };

        private readonly string _token;
        private readonly object _lock = new();
        private int _resourceVersion = 1;

        /// <summary>Per secret path, the fields the last apply set: "annotations/key" or "data/key".</summary>
        private readonly Dictionary<string, HashSet<string>> _appliedFields = new();

        public KubernetesStandIn(string token, IEnumerable<string> permissions = null)
        {
            _token = token;
            Permissions = new HashSet<string>(permissions ?? AllPermissions);
            Objects["/apis/apps/v1/namespaces/default/deployments/web"] = Workload("deployments", "default", "web");
        }

        /// <summary>What the token may do: "verb resource", e.g. "patch secrets".</summary>
        public HashSet<string> Permissions { get; }

        /// <summary>Secrets and workloads by their API path.</summary>
        public Dictionary<string, JsonObject> Objects { get; } = new();


        public static JsonObject Workload(string kind, string ns, string name) => new()
        {
            ["apiVersion"] = "apps/v1",
            ["kind"] = kind switch { "deployments" => "Deployment", "statefulsets" => "StatefulSet", _ => "DaemonSet" },
            ["metadata"] = new JsonObject { ["name"] = name, ["namespace"] = ns, ["generation"] = 1 },
            ["spec"] = new JsonObject { ["template"] = new JsonObject { ["metadata"] = new JsonObject { ["annotations"] = new JsonObject() } } }
        };

        public Task<WebApplication> Start(int port, string caPemFile = null) => StandIn.Start(port, caPemFile, app =>
        {
            app.Use(async (context, next) =>
            {
                if (context.Request.Headers.Authorization != "Bearer " + _token)
                {
                    context.Response.StatusCode = 401;
                    await context.Response.WriteAsync(Status(401, "Unauthorized", "Unauthorized").ToJsonString());
                    return;
                }

                await next();
            });

            app.MapGet("/api/v1/namespaces/{ns}/secrets/{name}", (HttpRequest request, string name) => Get(request.Path, "secrets", name));
            app.MapGet("/apis/apps/v1/namespaces/{ns}/{kind}/{name}", (HttpRequest request, string kind, string name) => Get(request.Path, kind, name));

            app.MapPatch("/api/v1/namespaces/{ns}/secrets/{name}", async (HttpRequest request, string ns, string name, string? fieldManager) =>
            {
                var body = JsonNode.Parse(await new StreamReader(request.Body).ReadToEndAsync()) as JsonObject;
                // Any other patch type gets 415 here, though Kubernetes also takes JSON, merge and
                // strategic merge patches of a secret; a missing fieldManager gets the same 415.
                return Locked(() => request.ContentType != "application/apply-patch+yaml" || string.IsNullOrEmpty(fieldManager) || body == null
                    ? Result(Status(415, "UnsupportedMediaType", "only server-side apply with a fieldManager is served"))
                    : Apply(request.Path, ns, name, body));
            });

            app.MapPatch("/apis/apps/v1/namespaces/{ns}/{kind}/{name}", async (HttpRequest request, string kind, string name) =>
            {
                var body = JsonNode.Parse(await new StreamReader(request.Body).ReadToEndAsync());
                return Locked(() =>
                {
                    if (!Permissions.Contains("patch " + kind))
                    {
                        return Forbidden("patch", kind, name);
                    }

                    // A patch of another type is answered 404 here, unlike Kubernetes, which also
                    // takes JSON and merge patches of a workload.
                    if (request.ContentType != "application/strategic-merge-patch+json" || !Objects.TryGetValue(request.Path, out var workload))
                    {
                        return Result(Status(404, "NotFound", $"{kind}.apps \"{name}\" not found"));
                    }

                    var annotations = (JsonObject)workload["spec"]!["template"]!["metadata"]!["annotations"]!;
                    var changed = false;
                    // Only the pod template's annotations are read from the patch, and the rest of
                    // its body is ignored. A null value is stored as null here, where a strategic
                    // merge patch in Kubernetes deletes the key.
                    foreach (var (key, value) in body?["spec"]?["template"]?["metadata"]?["annotations"] as JsonObject ?? new JsonObject())
                    {
                        changed |= annotations[key]?.ToString() != value?.ToString();
                        annotations[key] = value?.DeepClone();
                    }

                    if (changed)
                    {
                        // a changed pod template is a new generation, which rolls the pods out again
                        workload["metadata"]!["generation"] = (int)workload["metadata"]!["generation"]! + 1;
                    }

                    return Result(workload);
                });
            });

            // Only verb and resource decide the answer here; namespace, name and API group, which
            // Kubernetes RBAC also checks, are ignored.
            app.MapPost("/apis/authorization.k8s.io/v1/selfsubjectaccessreviews", (JsonObject review) =>
            {
                var attributes = review["spec"]?["resourceAttributes"];
                review["status"] = new JsonObject { ["allowed"] = Permissions.Contains(attributes?["verb"] + " " + attributes?["resource"]) };
                return Results.Text(review.ToJsonString(), "application/json", statusCode: 201);
            });
        }, ownCa: true);

        private IResult Get(string path, string resource, string name) => Locked(() =>
            !Permissions.Contains("get " + resource) ? Forbidden("get", resource, name)
            : Objects.TryGetValue(path, out var found) ? Result(found)
            : Result(Status(404, "NotFound", $"{resource} \"{name}\" not found")));

        /// <summary>
        /// Owned fields are kept per secret here, not per field manager as in Kubernetes. Only
        /// annotations and data are applied, so labels, stringData and other fields of the body are
        /// ignored.
        /// </summary>
        private IResult Apply(string path, string ns, string name, JsonObject body)
        {
            var exists = Objects.TryGetValue(path, out var secret);
            if (!Permissions.Contains((exists ? "patch" : "create") + " secrets"))
            {
                return Forbidden(exists ? "patch" : "create", "secrets", name);
            }

            secret ??= new JsonObject { ["apiVersion"] = "v1", ["kind"] = "Secret", ["metadata"] = new JsonObject { ["name"] = name, ["namespace"] = ns }, ["type"] = body["type"]?.ToString() };
            var fields = new Dictionary<string, JsonNode>();
            foreach (var section in new[] { "annotations", "data" })
            {
                var source = section == "data" ? body["data"] : body["metadata"]?["annotations"];
                foreach (var (key, value) in source as JsonObject ?? new JsonObject())
                {
                    fields[section + "/" + key] = value;
                }
            }

            // what the last apply set and this one leaves out is removed
            foreach (var dropped in _appliedFields.GetValueOrDefault(path, new HashSet<string>()).Except(fields.Keys))
            {
                Section(secret, dropped).Remove(dropped[(dropped.IndexOf('/') + 1)..]);
            }

            foreach (var (field, value) in fields)
            {
                Section(secret, field)[field[(field.IndexOf('/') + 1)..]] = value?.DeepClone();
            }

            _appliedFields[path] = new HashSet<string>(fields.Keys);
            secret["metadata"]!["resourceVersion"] = (++_resourceVersion).ToString();
            Objects[path] = secret;
            return Results.Text(secret.ToJsonString(), "application/json", statusCode: exists ? 200 : 201);
        }

        private static JsonObject Section(JsonObject secret, string field)
        {
            var parent = field.StartsWith("data/") ? secret : (JsonObject)secret["metadata"]!;
            var name = field.StartsWith("data/") ? "data" : "annotations";
            return parent[name] as JsonObject ?? (JsonObject)(parent[name] = new JsonObject());
        }

        private IResult Locked(Func<IResult> action) => StandIn.Locked(_lock, action);

        private static IResult Forbidden(string verb, string resource, string name) =>
            Result(Status(403, "Forbidden", $"{resource} \"{name}\" is forbidden: the token may not {verb} resource \"{resource}\""));

        private static IResult Result(JsonObject body) =>
            Results.Text(body.ToJsonString(), "application/json", statusCode: (int?)body["code"] ?? 200);

        private static JsonObject Status(int code, string reason, string message) => new()
        {
            ["kind"] = "Status", ["apiVersion"] = "v1", ["status"] = "Failure", ["message"] = message, ["reason"] = reason, ["code"] = code
        };
    }
}
