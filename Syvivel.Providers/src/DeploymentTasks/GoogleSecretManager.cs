/*
 * Deploys the issued certificate, private key and chain to Google Cloud Secret Manager by adding a
 * new version of a JSON secret. Execute runs Validate, and only when every check passes and it is
 * not a preview does it call Deploy with apply true. In a preview, Validate itself calls Deploy
 * with apply false, which only reads from the API and reports what deploying would do. Deploy
 * keeps its state on the secret itself as three annotations: the owning managed certificate, the
 * version it last added and the SHA-256 of that version's JSON. Later runs use these annotations
 * to refuse another certificate's secret and to skip writing when nothing has changed.
 */
namespace Syvivel.Providers.DeploymentTasks
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Net.Http;
    using System.Security.Cryptography;
    using System.Text;
    using System.Text.Encodings.Web;
    using System.Text.Json;
    using System.Text.Json.Nodes;
    using System.Text.RegularExpressions;
    using System.Threading.Tasks;
    using Syvivel.Models;
    using Syvivel.Models.Config;
    using Syvivel.Models.Providers;
    using Syvivel.Providers.Deployment.Core.Shared;
    using static Syvivel.Providers.Deployment.Core.Shared.GoogleCloud;

    /// <summary>
    /// Google Cloud Secret Manager deployment target, writes the issued certificate
    /// as a version of a JSON secret.
    ///
    /// The secret is created (optionally encrypted with a Cloud KMS key) when missing.
    /// The managed certificate that wrote a version is recorded on the secret itself
    /// as an annotation, and a secret recorded for a different managed certificate
    /// is not deployed to.
    /// </summary>
    public class GoogleSecretManager : IDeploymentTaskProvider
    {
        /// <summary>The secret's annotation recording the managed certificate it holds the certificate of</summary>
        public const string ManagedCertificateAnnotation = "syvivel-managed-certificate-id";

        /// <summary>The secret's annotation recording the version of it holding the certificate</summary>
        public const string VersionAnnotation = "syvivel-version";

        /// <summary>The secret's annotation recording the SHA-256 hash of the JSON written as its version</summary>
        public const string ValueHashAnnotation = "syvivel-value-sha256";

        /// <summary>
        /// Used when api_endpoint is blank; every request URL is built as "{endpoint}/v1/...", so a
        /// custom endpoint has its trailing '/' trimmed in GetSettings.
        /// </summary>
        private const string DefaultEndpoint = "https://secretmanager.googleapis.com";
        private const string LogPrefix = "Google Secret Manager";

        private static readonly Regex ValidSecretId = new(@"^[A-Za-z0-9_-]{1,255}$", RegexOptions.Compiled);
        /// <summary>
        /// Accepts only a full key resource name with four non-empty segments free of '/', e.g.
        /// projects/p/locations/global/keyRings/r/cryptoKeys/k.
        /// </summary>
        private static readonly Regex ValidKmsKey = new(@"^projects/[^/]+/locations/[^/]+/keyRings/[^/]+/cryptoKeys/[^/]+$", RegexOptions.Compiled);

        /// <summary>
        /// Each entry matches a kind of call Deploy makes: reading and creating the secret,
        /// patching its annotations, adding a version and reading the latest version.
        /// </summary>
        private static readonly string[] Permissions = new[] {
            "secretmanager.secrets.get",
            "secretmanager.secrets.create",
            "secretmanager.secrets.update",
            "secretmanager.versions.add",
            "secretmanager.versions.get"
        };

        /// <summary>
        /// The parameter keys here are the ones GetSettings looks up; include_pfx starts as
        /// "false".
        /// </summary>
        public static DeploymentProviderDefinition Definition { get; } = new DeploymentProviderDefinition
        {
            Id = "Syvivel.Providers.DeploymentTasks.GoogleSecretManager",
            Title = "Deploy to Google Cloud Secret Manager",
            ProviderCategoryId = "vaults",
            Icon = "secret-key",
            IsExperimental = false,
            UsageType = DeploymentProviderUsage.System,
            SupportedContexts = DeploymentContextType.PrimaryCertificate,
            ExternalCredentialType = "ExternalAuth.Google.ServiceAccountKey",
            RequiresManagementHub = true,
            Description = "Store the certificate, private key and chain as a JSON secret in Google Cloud Secret Manager. Each renewal is added as the latest version of the secret.",
            ProviderParameters = new List<ProviderParameter>()
            {
                new ProviderParameter { Key = "project_id", Name = "Project ID", IsRequired = false, IsCredential = false, Type = OptionType.String, Description = "(optional) Project of the secret, e.g. my-project-123456. Leave blank to use the project of the service account key." },
                new ProviderParameter { Key = "secret_id", Name = "Secret ID", IsRequired = true, IsCredential = false, Type = OptionType.String, Description = "e.g. www-example-com-tls. A secret with this ID is created if there isn't one." },
                new ProviderParameter { Key = "kms_key_name", Name = "KMS Key", IsRequired = false, IsCredential = false, Type = OptionType.String, Description = "(optional) Cloud KMS key to encrypt the secret with, used when the secret is created, e.g. projects/my-project/locations/global/keyRings/certs/cryptoKeys/certs. Leave blank for Google-managed encryption." },
                new ProviderParameter { Key = "include_pfx", Name = "Include PFX", IsRequired = false, IsCredential = false, Type = OptionType.Boolean, Value = "false", Description = "Also store the certificate as a base64 encoded PFX (PKCS#12) file in the 'pfx' field. It has the certificate's PFX password, if one is set." },
                new ProviderParameter { Key = "api_endpoint", Name = "API Endpoint", IsRequired = false, IsCredential = false, Type = OptionType.String, Description = "(optional) Custom Secret Manager endpoint URL, such as a Private Service Connect endpoint. Leave blank to use https://secretmanager.googleapis.com." }
            }
        };

        /// <summary>Get the definition, allowing it to be overridden</summary>
        public DeploymentProviderDefinition GetDefinition(DeploymentProviderDefinition currentDefinition = null) => currentDefinition ?? Definition;

        /// <summary>
        /// A preview returns Validate's results unchanged, because Validate has already run Deploy
        /// with apply false; calling Deploy again would repeat the same reads.
        /// </summary>
        public async Task<List<ActionResult>> Execute(DeploymentTaskExecutionParams execParams)
        {
            var results = await Validate(execParams);

            if (execParams.IsPreviewOnly || results.Any(r => !r.IsSuccess))
            {
                return results;
            }

            return await Deploy(execParams, apply: true);
        }

        /// <summary>
        /// Collects every failed check rather than stopping at the first, so the user sees all
        /// problems at once.
        /// </summary>
        public async Task<List<ActionResult>> Validate(DeploymentTaskExecutionParams execParams)
        {
            var results = new List<ActionResult>();

            var (key, keyError) = GoogleCloud.GetKey(execParams);
            // Settings are built even when the key failed to load; the project then comes only
            // from the project_id parameter.
            var settings = GetSettings(execParams, key);

            if (keyError != null)
            {
                results.Add(new ActionResult(keyError, false));
            }
            else
            {
                // The project is checked only once the key has loaded, because a blank project_id
                // falls back to the key's project.
                GoogleCloud.ValidateProjectId(settings.ProjectId, results);
            }

            if (settings.SecretId == null)
            {
                results.Add(new ActionResult("Secret ID is required.", false));
            }
            else if (!ValidSecretId.IsMatch(settings.SecretId))
            {
                results.Add(new ActionResult("Secret ID can only contain letters, numbers, '-' and '_', and can be up to 255 characters long.", false));
            }

            if (settings.KmsKeyName != null && !ValidKmsKey.IsMatch(settings.KmsKeyName))
            {
                results.Add(new ActionResult("KMS Key must be a Cloud KMS key name, e.g. projects/my-project/locations/global/keyRings/certs/cryptoKeys/certs.", false));
            }

            // GetSettings sets Endpoint to null only when a custom value was given and
            // NetworkDevice.ParseAddress returned null; a blank value gives DefaultEndpoint.
            if (settings.Endpoint == null)
            {
                results.Add(new ActionResult("API Endpoint must be blank or a full URL, e.g. https://secretmanager.googleapis.com.", false));
            }

            // The dry run reaches Google Cloud only when every check above passed.
            if (execParams.IsPreviewOnly && !results.Any(r => !r.IsSuccess))
            {
                results.AddRange(await Deploy(execParams, apply: false));
            }

            return results;
        }

        /// <summary>
        /// Every string is trimmed, and a blank value is held as null, so null checks elsewhere
        /// also cover blank input.
        /// </summary>
        private sealed record Settings(string ProjectId, string SecretId, string KmsKeyName, bool IncludePfx, string Endpoint);

        private static Settings GetSettings(DeploymentTaskExecutionParams execParams, ServiceAccountKey key)
        {
            var parameters = execParams.Settings.Parameters;

            // Looks up the first parameter with the key and trims it. A missing, null or
            // whitespace value gives null, e.g. "  my-project " gives "my-project" and "   " gives
            // null.
            var value = new Func<string, string>(k => parameters.FirstOrDefault(f => f.Key == k)?.Value?.Trim() is { Length: > 0 } v ? v : null);

            // A blank or unparseable include_pfx leaves includePfx false; bool.TryParse ignores
            // case, so "True" also counts.
            _ = bool.TryParse(value("include_pfx"), out var includePfx);

            var endpoint = value("api_endpoint") is { } custom
                ? NetworkDevice.ParseAddress(custom)?.ToString().TrimEnd('/')
                : DefaultEndpoint;

            return new Settings(
                ProjectId: value("project_id") ?? key?.ProjectId,
                SecretId: value("secret_id"),
                KmsKeyName: value("kms_key_name"),
                IncludePfx: includePfx,
                Endpoint: endpoint);
        }

        /// <summary>
        /// With apply false only reads are made (the secret, its latest version and a permission
        /// test) and a preview message is returned. With apply true the secret may be created, a
        /// version added and the annotations patched. The key and settings are rebuilt here from
        /// the same parameters Validate used.
        /// </summary>
        private static async Task<List<ActionResult>> Deploy(DeploymentTaskExecutionParams execParams, bool apply)
        {
            var results = new List<ActionResult>();

            // The key error is ignored because both callers reach Deploy only after Validate found
            // no failures.
            var (key, _) = GoogleCloud.GetKey(execParams);
            var settings = GetSettings(execParams, key);
            var log = execParams.Log;
            var cancellationToken = execParams.CancellationToken;

            var managedCertificate = ManagedCertificate.GetManagedCertificate(execParams.Subject);

            // The resource name that every per-secret URL below is built from.
            var secretName = $"projects/{settings.ProjectId}/secrets/{settings.SecretId}";

            var loaded = await NetworkDevice.LoadCertificate(execParams);

            if (!loaded.IsSuccess)
            {
                results.Add(new ActionResult(loaded.Message, false));
                return results;
            }

            log?.Debug("{Prefix}: {Mode:l} to secret {SecretName:l}{ProjectSource:l}, KMS key: {KmsKeyName:l}, include PFX: {IncludePfx}, endpoint {Endpoint:l}, managed certificate {ManagedCertificateId:l}",
                LogPrefix, apply ? "deploying" : "previewing", secretName,
                execParams.Settings.Parameters.Any(p => p.Key == "project_id" && !string.IsNullOrWhiteSpace(p.Value)) ? "" : " (project from the service account key)",
                settings.KmsKeyName ?? "(Google-managed)", settings.IncludePfx, settings.Endpoint, managedCertificate.Id);

            NetworkDevice.LogCertificate(log, LogPrefix, loaded.Result);

            // A preview may go on without an issued certificate so it can still check the secret
            // and its permissions; a real deployment cannot.
            if (loaded.Result == null && apply)
            {
                results.Add(new ActionResult("No certificate to deploy.", false));
                return results;
            }

            // With IncludePfx set, the bytes of the file at CertificatePath go into the JSON.
            // secretJson stays null when no certificate is loaded, which is possible only in a
            // preview.
            var secretJson = loaded.Result?.SecretJson(settings.IncludePfx ? await File.ReadAllBytesAsync(managedCertificate.CertificatePath, cancellationToken) : null);

            // the hash of exactly what would be written, so a matching latest version can be
            // told apart from one written by something else
            var valueHash = secretJson == null ? null : Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(secretJson))).ToLowerInvariant();

            try
            {
                using var api = new GoogleCloud.Api(key, Permissions, log, LogPrefix);

                var signInError = await api.SignIn(cancellationToken);

                if (signInError != null)
                {
                    results.Add(new ActionResult($"Google Secret Manager: {signInError}", false));
                    return results;
                }

                // A 404 is expected and means the secret will be created. Any other failure stops
                // the deployment before anything is written.
                var readSecret = await api.Send(HttpMethod.Get, $"{settings.Endpoint}/v1/{secretName}", null, cancellationToken);

                if (!readSecret.IsSuccess && readSecret.Status != HttpStatusCode.NotFound)
                {
                    results.Add(new ActionResult($"Google Secret Manager: could not read secret {secretName}: {readSecret.Error}", false));
                    return results;
                }

                // A null value means the secret does not exist; later steps branch on it.
                var existing = readSecret.IsSuccess ? readSecret.Body : null;
                var existingAnnotations = existing?["annotations"]?.AsObject();
                var ownerId = (string)existingAnnotations?[ManagedCertificateAnnotation];

                if (existing == null)
                {
                    log?.Debug("{Prefix}: secret {SecretName:l} not found", LogPrefix, secretName);
                }
                else
                {
                    // Used only for the log line; it compares the recorded hash with the hash of
                    // the JSON just built.
                    var hashMatch = existingAnnotations?[ValueHashAnnotation] == null
                        ? "(none)"
                        : (string)existingAnnotations[ValueHashAnnotation] == valueHash ? "matches this certificate" : "is for a different certificate";
                    log?.Debug("{Prefix}: found secret {SecretName:l}: {Annotation:l} annotation {Owner:l}, recorded version {Version:l}, recorded value hash {HashMatch:l}",
                        LogPrefix, secretName, ManagedCertificateAnnotation, ownerId ?? "(none)", (string)existingAnnotations?[VersionAnnotation] ?? "(none)", hashMatch);
                }

                // A secret with no owner annotation, or one owned by this managed certificate,
                // passes. An unannotated existing secret is claimed when its annotations are
                // patched after the new version is added.
                if (ownerId != null && ownerId != managedCertificate.Id)
                {
                    results.Add(new ActionResult($"Google Secret Manager: secret {secretName} holds the certificate of a different managed certificate (its '{ManagedCertificateAnnotation}' annotation is {ownerId}). Use a different secret for each managed certificate.", false));
                    return results;
                }

                // is the latest version the one written for this certificate? if so, adding it again would only
                // create a new version with an identical value
                var latestIsCertificate = false;

                // The latest version is only fetched when the recorded hash equals this
                // certificate's hash. It must then also be the recorded version and ENABLED. For
                // example, if versions/3 is recorded but something else has since added
                // versions/4, or versions/3 was disabled, the result is false and a new version is
                // added.
                if (existing != null && valueHash != null && (string)existingAnnotations?[ValueHashAnnotation] == valueHash)
                {
                    var readVersion = await api.Send(HttpMethod.Get, $"{settings.Endpoint}/v1/{secretName}/versions/latest", null, cancellationToken);

                    // A failed read also gives false, so an unreadable latest version leads to a
                    // new version being written rather than skipped.
                    latestIsCertificate = readVersion.IsSuccess && (string)readVersion.Body?["name"] == (string)existingAnnotations?[VersionAnnotation] && (string)readVersion.Body?["state"] == "ENABLED";

                    log?.Debug("{Prefix}: latest version {Latest:l}, state {State:l}", LogPrefix,
                        readVersion.IsSuccess ? (string)readVersion.Body?["name"] : $"(could not be read: {readVersion.Error})",
                        (string)readVersion.Body?["state"] ?? "(unknown)");
                }

                log?.Debug("{Prefix}: {Decision:l}", LogPrefix,
                    existing == null ? "will create the secret and add the certificate as its first version" :
                    latestIsCertificate ? "the latest version is the one recorded for this certificate, nothing to change" :
                    "will add the certificate as a new version");

                // Preview mode returns here before any create, add or patch call.
                if (!apply)
                {
                    var preview = new StringBuilder($"Connected to Google Secret Manager in project {settings.ProjectId}. ");

                    if (latestIsCertificate)
                    {
                        preview.Append($"Secret {settings.SecretId} already holds this certificate, so deploying would change nothing.");
                    }
                    else
                    {
                        // With no certificate the sentence reads "No certificate has been issued
                        // yet. Deploying would add…", and otherwise "Would add…" or "Would
                        // create…".
                        preview.Append(secretJson == null ? "No certificate has been issued yet. Deploying would " : "Would ");
                        preview.Append(existing != null ? $"add the certificate as the latest version of secret {settings.SecretId}." : $"create secret {settings.SecretId} holding the certificate{(settings.KmsKeyName != null ? $", encrypted with KMS key {settings.KmsKeyName}" : "")}.");
                    }

                    results.Add(new ActionResult(preview.ToString(), true));

                    // The permission test needs the secret to exist, so a preview of a secret that
                    // would be created skips it.
                    if (existing != null)
                    {
                        // check it holds what deploying needs, rather than deploying to check
                        var permissions = await api.Send(HttpMethod.Post, $"{settings.Endpoint}/v1/{secretName}:testIamPermissions", new JsonObject { ["permissions"] = new JsonArray("secretmanager.versions.add", "secretmanager.secrets.update") }, cancellationToken);

                        if (permissions.IsSuccess)
                        {
                            // If the response has no permissions field, the list is empty and both
                            // permissions are reported as missing below.
                            var granted = permissions.Body?["permissions"]?.AsArray().Select(p => (string)p).ToList() ?? new List<string>();
                            log?.Debug("{Prefix}: service account has these of the permissions deploying needs: {Granted:l}", LogPrefix, granted.Count == 0 ? "none" : string.Join(", ", granted));

                            var missing = new[] { "secretmanager.versions.add", "secretmanager.secrets.update" }.Where(p => !granted.Contains(p)).ToList();

                            // A missing permission is a failed result, so the preview fails. If
                            // the test request itself fails, nothing is added.
                            if (missing.Any())
                            {
                                results.Add(new ActionResult($"Google Secret Manager: the service account doesn't have the {string.Join(" and ", missing)} permission{(missing.Count > 1 ? "s" : "")} for secret {settings.SecretId}, which deploying needs.", false));
                            }
                        }
                    }

                    return results;
                }

                // Nothing is written when the latest version already holds this certificate, so
                // repeated runs don't pile up identical versions.
                if (latestIsCertificate)
                {
                    results.Add(new ActionResult($"Google Secret Manager: secret {secretName} is already up to date.", true));
                    return results;
                }

                // The secret is created with automatic replication, and the KMS key is set under
                // that replication policy.
                if (existing == null)
                {
                    log?.Information($"Google Secret Manager: creating secret {secretName}");

                    var automatic = new JsonObject();
                    if (settings.KmsKeyName != null) automatic["customerManagedEncryption"] = new JsonObject { ["kmsKeyName"] = settings.KmsKeyName };

                    // The owner annotation is set at creation, so the secret is already claimed
                    // even if adding the version below fails.
                    var create = new JsonObject
                    {
                        ["replication"] = new JsonObject { ["automatic"] = automatic },
                        ["annotations"] = new JsonObject { [ManagedCertificateAnnotation] = managedCertificate.Id }
                    };

                    // The ID has already passed ValidSecretId; escaping it keeps the query string
                    // well formed regardless.
                    var created = await api.Send(HttpMethod.Post, $"{settings.Endpoint}/v1/projects/{settings.ProjectId}/secrets?secretId={Uri.EscapeDataString(settings.SecretId)}", create, cancellationToken);

                    if (!created.IsSuccess)
                    {
                        results.Add(new ActionResult($"Google Secret Manager: could not create secret {secretName}: {created.Error}", false));
                        return results;
                    }

                    // The created body replaces existing, so the annotations merged below start
                    // from the ones set at creation.
                    existing = created.Body;
                    log?.Debug("{Prefix}: created secret {Created:l}", LogPrefix, (string)existing?["name"]);
                }

                log?.Information($"Google Secret Manager: adding a new version of secret {secretName}");

                // Secret Manager takes the payload as base64 data; here it is the UTF-8 bytes of
                // the same JSON string that valueHash was computed from.
                var added = await api.Send(HttpMethod.Post, $"{settings.Endpoint}/v1/{secretName}:addVersion", new JsonObject { ["payload"] = new JsonObject { ["data"] = Convert.ToBase64String(Encoding.UTF8.GetBytes(secretJson)) } }, cancellationToken);

                if (!added.IsSuccess)
                {
                    results.Add(new ActionResult($"Google Secret Manager: could not add the certificate to secret {secretName}: {added.Error}", false));
                    return results;
                }

                var version = (string)added.Body?["name"];
                log?.Debug("{Prefix}: added version {Version:l}, recording it in the secret's annotations", LogPrefix, version);

                // DeepClone is needed because a JsonNode can have only one parent. Merging keeps
                // annotations not written here, since the patch sends the whole annotations map.
                var annotations = existing?["annotations"]?.DeepClone().AsObject() ?? new JsonObject();
                annotations[ManagedCertificateAnnotation] = managedCertificate.Id;
                annotations[VersionAnnotation] = version;
                annotations[ValueHashAnnotation] = valueHash;

                // Annotations are patched only after the version exists, so the recorded version
                // and hash always refer to a version that was really added.
                var updated = await api.Send(HttpMethod.Patch, $"{settings.Endpoint}/v1/{secretName}?updateMask=annotations", new JsonObject { ["annotations"] = annotations }, cancellationToken);

                // A failed initial read at this point can only have been a 404, so it means the
                // secret was created in this run.
                results.Add(new ActionResult($"Google Secret Manager: {(readSecret.IsSuccess ? "added" : "created secret and added")} the certificate as {version}, now the latest version.", true));

                // The certificate is deployed by now, so a failed patch is only a warning. Without
                // the updated hash and version, the next run finds no match and adds another,
                // identical version.
                if (!updated.IsSuccess)
                {
                    results.Add(new ActionResult($"Google Secret Manager: the certificate was added, but the secret's annotations could not be updated, so the next deployment will add it again: {updated.Error}", true) { IsWarning = true });
                }
            }
            catch (HttpRequestException httpEx)
            {
                log?.Debug("{Prefix}: could not connect to Google Cloud: {Error:l}", LogPrefix, DebugLog.Describe(httpEx));
                results.Add(new ActionResult($"Google Secret Manager: could not connect to Google Cloud: {httpEx.Message}", false));
            }
            catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                log?.Debug("{Prefix}: request to Google Cloud timed out", LogPrefix);
                results.Add(new ActionResult("Google Secret Manager: request to Google Cloud timed out.", false));
            }

            return results;
        }
    }
}
