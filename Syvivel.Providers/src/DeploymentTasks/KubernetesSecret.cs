/*
 * Writes an issued certificate and its private key into a Kubernetes TLS secret through the REST
 * API, and can then roll out named Deployments, StatefulSets or DaemonSets so their pods use it.
 * Execute runs Validate first and calls Deploy with apply set only when validation passes outside
 * preview. In preview, Validate itself calls Deploy without apply, which reads the secret and
 * workloads and runs access reviews but writes nothing. Settings and the credential are parsed
 * again from the execution parameters by each caller. Annotations on the secret carry state
 * between runs, most of all the serial for which every workload was last restarted, so that
 * restarts a failed run still owes are made on a later run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Syvivel.Models;
using Syvivel.Models.Config;
using Syvivel.Models.Providers;
using Syvivel.Providers.Deployment.Core.Shared;

namespace Syvivel.Providers.DeploymentTasks
{
    /// <summary>
    /// Stores the certificate and private key in a Kubernetes TLS secret,
    /// in the way ingress controllers, gateways and pods that use the secret
    /// expect. Restarts any workloads that use the secret whenever the
    /// certificate is updated.
    ///
    /// The Kubernetes REST API is talked to directly with HttpClient, so this
    /// provider doesn't take a package dependency on any client library.
    /// </summary>
    public class KubernetesSecret : IDeploymentTaskProvider
    {
        /// <summary>
        /// Written as the type of every secret this creates, and CheckWritable refuses an existing
        /// secret of any other type.
        /// </summary>
        private const string TlsSecretType = "kubernetes.io/tls";

        /// <summary>
        /// Passed as the fieldManager of each server side apply, so the fields in ApplyBody are
        /// owned under this name and a later apply can take them back.
        /// </summary>
        private const string FieldManager = "syvivel-the-web";

        /// <summary>
        /// Set to the managed certificate Id on every apply. CheckWritable refuses a secret whose
        /// value here is a different Id, which keeps each secret tied to one managed certificate.
        /// </summary>
        public const string ManagedCertificateAnnotation = "selnovio.com/managed-certificate-id";
        /// <summary>
        /// The leaf certificate's serial number, written on every apply and compared with
        /// RestartedSerialAnnotation to tell whether restarts are still owed.
        /// </summary>
        public const string SerialAnnotation = "selnovio.com/certificate-serial";
        /// <summary>
        /// The leaf's NotAfter in UTC, in the format yyyy-MM-ddTHH:mm:ssZ.
        /// </summary>
        public const string ExpiryAnnotation = "selnovio.com/certificate-expiry";
        /// <summary>
        /// Written only by the second apply, after every restart in a run succeeded. If its value
        /// differs from the current leaf serial while the secret already holds the certificate,
        /// Deploy treats the restarts as owed.
        /// </summary>
        public const string RestartedSerialAnnotation = "selnovio.com/workloads-restarted-for-serial";

        /// <summary>
        /// Setting a new value on this pod template annotation is what makes the workload
        /// controller roll out new pods, which is the same annotation kubectl rollout restart uses.
        /// </summary>
        private const string RestartedAtAnnotation = "kubectl.kubernetes.io/restartedAt";

        /// <summary>
        /// Used in every log line, and handed to DebugLog.HttpHandler and TlsTrust so their
        /// messages carry the same prefix.
        /// </summary>
        private const string LogPrefix = "Kubernetes";

        // Kubernetes object names that need to be DNS subdomains, such as
        // secret and workload names, and namespace names that need to be
        // DNS labels.
        private static readonly Regex ValidName = new Regex(@"^[a-z0-9]([-a-z0-9]*[a-z0-9])?(\.[a-z0-9]([-a-z0-9]*[a-z0-9])?)*$", RegexOptions.Compiled);
        /// <summary>
        /// A single DNS label with no dots, unlike ValidName which allows dot separated labels.
        /// Neither regex limits length, so Validate checks 63 and 253 characters separately.
        /// </summary>
        private static readonly Regex ValidNamespace = new Regex(@"^[a-z0-9]([-a-z0-9]*[a-z0-9])?$", RegexOptions.Compiled);

        // The kinds accepted in Workloads to Restart, with their plural and short
        // forms, mapped to the apps/v1 resource name the API path is built from.
        private static readonly Dictionary<string, string> WorkloadKinds = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "deployment", "deployment" }, { "deployments", "deployment" }, { "deploy", "deployment" },
            { "statefulset", "statefulset" }, { "statefulsets", "statefulset" }, { "sts", "statefulset" },
            { "daemonset", "daemonset" }, { "daemonsets", "daemonset" }, { "ds", "daemonset" }
        };

        /// <summary>
        /// GetSettings reads the keys namespace, secret_name and restart_workloads from these
        /// parameters. GetCredential reads token, server, ca_data and allow_invalid_tls from the
        /// external credential.
        /// </summary>
        public static DeploymentProviderDefinition Definition { get; } = new DeploymentProviderDefinition
        {
            Id = "Syvivel.Providers.DeploymentTasks.KubernetesSecret",
            Title = "Deploy to Kubernetes TLS Secret",
            ProviderCategoryId = "cloud",
            Icon = "secret-key",
            IsExperimental = false,

            UsageType = DeploymentProviderUsage.PostRequest,
            SupportedContexts = DeploymentContextType.ExternalCredential,

            ExternalCredentialType = "ExternalAuth.Kubernetes.Token",
            RequiresManagementHub = true,

            Description = "Store the certificate and key as a Kubernetes TLS secret, for ingress controllers, gateways and pods. Optionally restart the workloads that use it.",
            ProviderParameters = new List<ProviderParameter>{
                new ProviderParameter
                {
                    // Given "default" as its value here. GetSettings still trims it and turns a
                    // blank value into null, which Validate reports as missing.
                    Key = "namespace",
                    Name = "Namespace",
                    IsRequired = true,
                    IsCredential = false,
                    Type=Models.Config.OptionType.String,
                    Value="default",
                    Description="Namespace of the secret, e.g. default"
                },
                new ProviderParameter
                {
                    Key = "secret_name",
                    Name = "Secret Name",
                    IsRequired = true,
                    IsCredential = false,
                    Type=Models.Config.OptionType.String,
                    Description="e.g. www-example-com-tls. The secret is created if there isn't one."
                },
                new ProviderParameter
                {
                    Key = "restart_workloads",
                    Name = "Workloads to Restart",
                    IsRequired = false,
                    IsCredential = false,
                    Type=Models.Config.OptionType.String,
                    Description="(optional) Workloads in the namespace to restart when the certificate changes, comma separated, e.g. web, statefulset/db, daemonset/agent. A name on its own is a Deployment. Not needed for ingress controllers, which pick up the change themselves."
                }
            }
        };

        /// <summary>
        /// A definition passed in wins over the static one.
        /// </summary>
        public DeploymentProviderDefinition GetDefinition(DeploymentProviderDefinition currentDefinition = null)
        {
            return currentDefinition ?? Definition;
        }

        /// <summary>
        /// Any failed validation result stops the run before the cluster is contacted for a write.
        /// </summary>
        public async Task<List<ActionResult>> Execute(DeploymentTaskExecutionParams execParams)
        {
            var validation = await Validate(execParams);

            // In preview, Validate has already run Deploy without apply and appended its results,
            // so returning the validation list avoids connecting a second time.
            if (execParams.IsPreviewOnly || validation.Any(r => r.IsSuccess == false))
            {
                return validation;
            }

            // Validate() is run on its own from the preview API calls, and when
            // used that way it reports the connection results on their own.
            return await Deploy(execParams, true);
        }

        /// <summary>
        /// Collects every problem instead of stopping at the first, so one run reports all bad
        /// settings. It connects to the cluster only in preview, and only once nothing has failed.
        /// </summary>
        public async Task<List<ActionResult>> Validate(DeploymentTaskExecutionParams execParams)
        {
            var results = new List<ActionResult>();

            var settings = GetSettings(execParams);

            // Null here covers both a missing parameter and one that is only whitespace, as
            // GetSettings maps both to null.
            if (settings.Namespace == null)
            {
                results.Add(new ActionResult("Namespace is required.", false));
            }
            else if (settings.Namespace.Length > 63 || !ValidNamespace.IsMatch(settings.Namespace))
            {
                // 63 characters is the limit for a DNS label, and the regex has no length bound of
                // its own.
                results.Add(new ActionResult("Namespace must be a Kubernetes namespace name: lower case letters, numbers and '-', up to 63 characters.", false));
            }

            if (settings.SecretName == null)
            {
                results.Add(new ActionResult("Secret Name is required.", false));
            }
            else if (settings.SecretName.Length > 253 || !ValidName.IsMatch(settings.SecretName))
            {
                // 253 characters is the limit for a DNS subdomain name.
                results.Add(new ActionResult("Secret Name must be a Kubernetes object name: lower case letters, numbers, '-' and '.', up to 253 characters.", false));
            }

            // Kind is null when the text before the slash isn't a key of WorkloadKinds. For
            // example "job/x" fails on its kind, "deploy/" fails because its empty name doesn't
            // match ValidName, and "web" passes as deployment/web.
            foreach (var bad in settings.Workloads.Where(w => w.Kind == null || w.Name.Length > 253 || !ValidName.IsMatch(w.Name)))
            {
                results.Add(new ActionResult($"Workloads to Restart: '{bad.Setting}' isn't a workload. Give a Deployment name, or kind/name where the kind is deployment, statefulset or daemonset.", false));
            }

            var credential = GetCredential(execParams);

            // GetCredential returns null when either the token or the server is missing or blank,
            // so both cases give this one message.
            if (credential == null)
            {
                results.Add(new ActionResult("A Kubernetes API Token credential is required.", false));
            }
            else
            {
                // Server is null when NetworkDevice.ParseAddress returned null for the server
                // text.
                if (credential.Server == null)
                {
                    results.Add(new ActionResult("The API Server of the Kubernetes API Token credential must be a full URL, e.g. https://k8s.example.com:6443.", false));
                }

                // CA text that was given but that TlsTrust.ParseCaCertificates returned null for.
                // An absent CA is allowed and leaves the collection null.
                if (credential.CaText != null && credential.CaCertificates == null)
                {
                    results.Add(new ActionResult("The Cluster CA Certificate of the Kubernetes API Token credential must be PEM certificates, or base64 encoded PEM as in the certificate-authority-data of a kubeconfig file.", false));
                }
            }

            if (execParams.IsPreviewOnly)
            {
                // The dry run only starts with no failures, because Deploy dereferences the
                // credential and settings without checking them again.
                if (!results.Any(r => r.IsSuccess == false))
                {
                    results.AddRange(await Deploy(execParams, false));
                }
            }

            return results;
        }

        /// <summary>
        /// With apply false it reads the secret and workloads and asks for access reviews, then
        /// returns a preview. With apply true it applies the secret when the data differs, restarts
        /// the workloads, and records the restarts on the secret. It expects Validate to have
        /// passed, so the credential and the names are not null.
        /// </summary>
        private static async Task<List<ActionResult>> Deploy(DeploymentTaskExecutionParams execParams, bool apply)
        {
            var results = new List<ActionResult>();

            var settings = GetSettings(execParams);
            var credential = GetCredential(execParams);

            var log = execParams.Log;
            var cancellationToken = execParams.CancellationToken;

            // Its Id goes into ManagedCertificateAnnotation and is compared with the existing
            // annotation in CheckWritable.
            var managedCert = ManagedCertificate.GetManagedCertificate(execParams.Subject);
            var secretRef = $"{settings.Namespace}/{settings.SecretName}";

            // A successful load can still give no certificate, and that case is handled below
            // rather than here.
            var certResult = await NetworkDevice.LoadCertificate(execParams);
            if (!certResult.IsSuccess)
            {
                results.Add(new ActionResult(certResult.Message, false));
                return results;
            }

            var cert = certResult.Result;

            log?.Debug("{Prefix}: {Mode:l} to {Server:l}, secret {Secret:l}, workloads to restart: {Workloads:l}, CA certificate set: {HasCa}, allow untrusted server certificate: {AllowInvalidTls}",
                LogPrefix, apply ? "deploying" : "previewing", credential.Server.ToString(), secretRef,
                settings.Workloads.Any() ? string.Join(", ", settings.Workloads.Select(w => w.Display)) : "none",
                credential.CaCertificates != null, credential.AllowInvalidTls);

            NetworkDevice.LogCertificate(log, LogPrefix, cert);

            // Without apply a missing certificate is allowed, so the connection and permissions
            // can be previewed before the first certificate is issued.
            if (cert == null && apply)
            {
                results.Add(new ActionResult("No certificate to deploy.", false));
                return results;
            }

            // The standard, and what ingress controllers and such expect.
            // Fullchain followed by the private key as PEM.
            var tlsCrt = cert == null ? null : Convert.ToBase64String(Encoding.ASCII.GetBytes(cert.FullChainPem));
            // Secret data values are base64 of the raw bytes, so the PEM text is encoded again.
            // The key is written in PKCS#8 PEM form.
            var tlsKey = cert == null ? null : Convert.ToBase64String(Encoding.ASCII.GetBytes(cert.Pkcs8KeyPem()));

            // Parsed only for its serial number and expiry in the annotations, and disposed in the
            // finally block below.
            X509Certificate2 leaf = cert == null ? null : X509Certificate2.CreateFromPem(cert.CertPem);

            // The TLS secret with the certificate annotations, owned by this field manager.
            JsonObject ApplyBody(bool workloadsRestarted)
            {
                // Called only when applying with a certificate, so leaf is not null here. Under
                // server side apply, a field this manager set earlier and leaves out now is
                // dropped, so ApplyBody(false) also removes a restarted serial recorded for an
                // earlier certificate.
                var annotations = new JsonObject
                {
                    [ManagedCertificateAnnotation] = managedCert.Id,
                    [SerialAnnotation] = leaf.SerialNumber,
                    [ExpiryAnnotation] = leaf.NotAfter.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ")
                };

                // Only recorded once every workload has been restarted for this certificate.
                if (workloadsRestarted)
                {
                    // Only the second apply, made after all restarts in this run succeeded, passes
                    // true.
                    annotations[RestartedSerialAnnotation] = leaf.SerialNumber;
                }

                // Both tls.crt and tls.key are always written together, matching the keys the
                // kubernetes.io/tls type needs.
                return new JsonObject
                {
                    ["apiVersion"] = "v1",
                    ["kind"] = "Secret",
                    ["metadata"] = new JsonObject
                    {
                        ["name"] = settings.SecretName,
                        ["namespace"] = settings.Namespace,
                        ["annotations"] = annotations
                    },
                    ["type"] = TlsSecretType,
                    ["data"] = new JsonObject
                    {
                        ["tls.crt"] = tlsCrt,
                        ["tls.key"] = tlsKey,
                    },
                };
            }

            try
            {
                // Disposing Api disposes its HttpClient once the run is done.
                using (var api = new Api(credential, log))
                {
                    // TokenSubject returns null for a token that isn't a readable JWT, and then
                    // the fallback text is logged.
                    log?.Debug("{Prefix}: signing in with the token of {Subject:l}", LogPrefix,
                        TokenSubject(credential.Token) ?? "an unknown account (not a service account token)");

                    // A 404 here means the secret doesn't exist yet and will be created.
                    var secretResult = await api.Send(HttpMethod.Get, SecretPath(settings.Namespace, settings.SecretName), null, null, cancellationToken);

                    // Any other failure stops the run, because without the secret nothing can be
                    // checked for writability or ownership.
                    if (secretResult.Status != HttpStatusCode.NotFound && !secretResult.IsSuccess)
                    {
                        results.Add(new ActionResult($"Kubernetes: could not read secret {secretRef}: {secretResult.Error}", false));
                        return results;
                    }

                    // Null on a 404, and also when a success response had no body that parsed as
                    // JSON.
                    var secret = secretResult.IsSuccess ? secretResult.Body : null;

                    if (secret == null)
                    {
                        log?.Debug("{Prefix}: secret {Secret:l} not found, so it will be created", LogPrefix, secretRef);
                    }
                    else
                    {
                        var annotations = secret["metadata"]?["annotations"] as JsonObject;
                        // Only annotations from the three prefixes shown are logged, which keeps
                        // unrelated annotations out of the log.
                        log?.Debug("{Prefix}: found secret {Secret:l}: type {Type:l}, immutable: {Immutable:l}, resource version {ResourceVersion:l}, data keys: {Keys:l}, annotations: {Annotations:l}",
                            LogPrefix, secretRef, (string)secret["type"], secret["immutable"]?.ToJsonString() ?? "false",
                            (string)secret["metadata"]?["resourceVersion"],
                            secret["data"] is JsonObject data ? string.Join(", ", data.Select(d => d.Key)) : "none",
                            annotations == null ? "none" : string.Join(", ", annotations.Where(a => a.Key.StartsWith("selnovio.com/") || a.Key.StartsWith("cert-manager.io/") || a.Key.StartsWith("meta.helm.sh/")).Select(a => a.Key + "=" + a.Value?.ToJsonString())));

                        // Refuse anything that would fail on the write, or that another system would undo.

                        var problem = CheckWritable(secret, secretRef, managedCert.Id);
                        // Writing is refused for the first problem CheckWritable finds, and
                        // nothing else is sent.
                        if (problem != null)
                        {
                            log?.Debug("{Prefix}: secret {Secret:l} can't be written: {Problem:l}", LogPrefix, secretRef, problem);
                            results.Add(new ActionResult($"Kubernetes: {problem}", false));
                            return results;
                        }

                        // This is a warning with success true, so deploying goes on and the later
                        // check that all results succeeded still passes.
                        if (secret["metadata"]?["annotations"]?["meta.helm.sh/release-name"] != null)
                        {
                            results.Add(new ActionResult($"Kubernetes: secret {secretRef} is part of Helm release {secret["metadata"]["annotations"]["meta.helm.sh/release-name"]}, so upgrading the release may replace the certificate. Leave the secret out of the Helm chart.", true)
                            {
                                IsWarning = true
                            });
                        }
                    }

                    // Compares the base64 text that will be written with the base64 text the API
                    // returns, so both keys must match exactly. With no certificate tlsCrt is null
                    // and this is false, which also keeps leaf from being used below when it is
                    // null.
                    var upToDate = secret != null && tlsCrt != null && (string)secret["data"]?["tls.crt"] == tlsCrt && (string)secret["data"]?["tls.key"] == tlsKey;

                    // An earlier run can apply the secret, but fail restarting the
                    // workloads that use it, and never restart them because the
                    // certificate shows up as done. The restart is owed until a
                    // run that managed to restart them all records that it did.
                    var restartsOwed = upToDate && settings.Workloads.Any() && (string)secret["metadata"]?["annotations"]?[RestartedSerialAnnotation] != leaf.SerialNumber;

                    // The restarted serial is read with null checks, since the secret can be null
                    // here.
                    log?.Debug("{Prefix}: secret holds this certificate: {UpToDate}, workloads restarted for serial {RestartedSerial:l}, restarts owed: {RestartsOwed}",
                        LogPrefix, upToDate, (string)secret?["metadata"]?["annotations"]?[RestartedSerialAnnotation] ?? "(none)", restartsOwed);

                    // The preview branch sends only GET requests and access reviews, so the
                    // cluster is never changed.
                    if (!apply)
                    {
                        var preview = new StringBuilder($"Connected to the Kubernetes API server at {credential.Server}. ");

                        if (restartsOwed)
                        {
                            preview.Append($"Secret {secretRef} already holds this certificate, but the workloads have not all been restarted for it, so deploying would restart {string.Join(", ", settings.Workloads.Select(w => w.Display))}.");
                        }
                        else if (upToDate)
                        {
                            preview.Append($"Secret {secretRef} already holds this certificate, so deploying would change nothing.");
                        }
                        else
                        {
                            // With no certificate, no secret and workloads "web", the text reads
                            // "No certificate has been issued yet. Deploying would create TLS
                            // secret default/name, then restart deployment/web."
                            preview.Append(cert == null ? "No certificate has been issued yet. Deploying would " : "Would ");
                            preview.Append(secret == null ? "create TLS secret " + secretRef : "update TLS secret " + secretRef);
                            preview.Append(settings.Workloads.Any() ? ", then restart " + string.Join(", ", settings.Workloads.Select(w => w.Display)) + "." : ".");
                        }

                        // Each workload is checked for existence. A 404 gets its own message and
                        // any other failure uses the API error.
                        foreach (var workload in settings.Workloads)
                        {
                            var workloadResult = await api.Send(HttpMethod.Get, WorkloadPath(settings.Namespace, workload), null, null, cancellationToken);

                            log?.Debug("{Prefix}: {Workload:l} {Outcome:l}", LogPrefix, workload.Display,
                                workloadResult.IsSuccess ? "found" : $"not found ({(int)workloadResult.Status}): {workloadResult.Error}");

                            if (!workloadResult.IsSuccess)
                            {
                                results.Add(new ActionResult(workloadResult.Status == HttpStatusCode.NotFound ? $"Kubernetes: there is no {workload.Display} in namespace {settings.Namespace}." : $"Kubernetes: could not read {workload.Display}: {workloadResult.Error}", false));
                            }
                        }

                        // Each tuple is one SelfSubjectAccessReview: the verb, the API group, the
                        // plural resource, the object name, and the text used in messages.
                        var reviews = new List<(string verb, string group, string resource, string name, string display)>();

                        // Create is only reviewed when the secret is missing, because applying to
                        // an existing secret needs patch alone.
                        if (secret == null)
                        {
                            // The service account needs to be able to create the secret itself,
                            // even though the secret to be created doesn't exist yet.
                            reviews.Add(("create", "", "secrets", settings.SecretName, "secret " + settings.SecretName));
                        }

                        // Server side apply is sent as a PATCH, so patch is reviewed whether or
                        // not the secret exists.
                        reviews.Add(("patch", "", "secrets", settings.SecretName, "secret " + settings.SecretName));

                        foreach (var workload in settings.Workloads)
                        {
                            // Kind plus "s" gives the plural resource, for example statefulset
                            // becomes statefulsets, which is the same plural WorkloadPath builds.
                            reviews.Add(("patch", "apps", workload.Kind + "s", workload.Name, workload.Display));
                        }

                        foreach (var (verb, group, resource, name, display) in reviews)
                        {
                            // Null means the review request failed. It is logged but not reported,
                            // so a failed review never blocks a deployment.
                            var allowed = await api.IsAllowed(verb, group, resource, settings.Namespace, name, cancellationToken);

                            log?.Debug("{Prefix}: access review, {Verb:l} {Display:l}: {Outcome:l}", LogPrefix, verb, display, allowed == null ? "review failed, not reported" : (allowed == true ? "allowed" : "denied"));

                            if (allowed == false)
                            {
                                results.Add(new ActionResult($"Kubernetes: the service account isn't allowed to {verb} {display} in namespace {settings.Namespace}, which deploying needs. Add the permission to its Role.", false));
                            }
                        }

                        // Inserted at the front so the summary comes first, ahead of any failures
                        // added above.
                        results.Insert(0, new ActionResult(preview.ToString(), true));

                        return results;
                    }

                    // Nothing to write and no restarts owed, so no request is sent.
                    if (upToDate && !restartsOwed)
                    {
                        results.Add(new ActionResult($"Kubernetes: secret {secretRef} is already up to date.", true));
                        return results;
                    }

                    // With force=true, conflicts with fields owned by other field managers are
                    // overridden instead of being rejected. The same path is used for both
                    // applies.
                    var applyPath = SecretPath(settings.Namespace, settings.SecretName) + $"?fieldManager={FieldManager}&force=true";

                    // Here only the restarts are owed, so the secret data is left as it is and the
                    // run goes straight to restarting.
                    if (upToDate)
                    {
                        // The certificate itself took. The run that did it failed afterwards,
                        // while restarting the workloads, so all that still needs doing is that.
                        results.Add(new ActionResult($"Kubernetes: secret {secretRef} is already up to date. Restarting the workloads an earlier run did not restart for this certificate.", true));
                    }
                    else
                    {
                        // Server side apply, forced, so this field manager takes over the fields it sets.

                        log?.Information($"{LogPrefix}: {(secret == null ? "creating" : "updating")} TLS secret {secretRef}");

                        // The apply-patch+yaml content type selects server side apply. JSON is
                        // valid YAML, so the JSON body is accepted.
                        var applyResult = await api.Send(HttpMethod.Patch, applyPath, ApplyBody(false), "application/apply-patch+yaml", cancellationToken);

                        // A failed apply returns before any workload is restarted, so pods are
                        // never rolled out for a secret that didn't change.
                        if (!applyResult.IsSuccess)
                        {
                            log?.Debug("{Prefix}: applying secret {Secret:l} failed ({Status}): {Error:l}", LogPrefix, secretRef, (int)applyResult.Status, applyResult.Error);
                            results.Add(new ActionResult($"Kubernetes: could not {(secret == null ? "create" : "update")} secret {secretRef}: {applyResult.Error}", false));
                            return results;
                        }

                        log?.Debug("{Prefix}: applied secret {Secret:l}, serial {Serial:l}, resource version {ResourceVersion:l}",
                            LogPrefix, secretRef, leaf.SerialNumber, (string)applyResult.Body?["metadata"]?["resourceVersion"]);

                        results.Add(new ActionResult($"Kubernetes: {(secret == null ? "created" : "updated")} TLS secret {secretRef}.", true));
                    }

                    // One timestamp for all the workloads. A changed annotation on the pod
                    // template is what makes a workload roll out its pods again.
                    var restartedAt = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ");

                    // A failed restart doesn't stop the loop, so every workload gets its own
                    // result.
                    foreach (var workload in settings.Workloads)
                    {
                        // A strategic merge patch that only sets this one pod template annotation,
                        // so the other annotations on the template are kept.
                        var patch = new JsonObject
                        {
                            ["spec"] = new JsonObject
                            {
                                ["template"] = new JsonObject
                                {
                                    ["metadata"] = new JsonObject
                                    {
                                        ["annotations"] = new JsonObject { [RestartedAtAnnotation] = restartedAt }
                                    }
                                }
                            }
                        };

                        log?.Information($"{LogPrefix}: restarting " + workload.Display);

                        var restartResult = await api.Send(HttpMethod.Patch, WorkloadPath(settings.Namespace, workload), patch, "application/strategic-merge-patch+json", cancellationToken);

                        log?.Debug("{Prefix}: restart of {Workload:l} at {RestartedAt:l} {Outcome:l}", LogPrefix, workload.Display, restartedAt,
                            restartResult.IsSuccess ? "accepted, generation " + restartResult.Body?["metadata"]?["generation"]?.ToJsonString() : $"failed ({(int)restartResult.Status}): {restartResult.Error}");

                        // A failed restart is added as a failure, which keeps the restarted serial
                        // from being recorded and leaves the restart owed for the next run.
                        results.Add(
                            restartResult.IsSuccess
                                ? new ActionResult($"Kubernetes: restarted {workload.Display}.", true)
                                : new ActionResult($"Kubernetes: the secret was updated, but {workload.Display} could not be restarted: {(restartResult.Status == HttpStatusCode.NotFound ? $"there is no {workload.Display} in namespace {settings.Namespace}." : restartResult.Error)} Restart it yourself to use the new certificate.", false));
                    }

                    // If every restart worked, the certificate is now in use and the restarts
                    // don't need to be owed again next run, whichever run applied the secret.
                    if (settings.Workloads.Any() && results.All(r => r.IsSuccess))
                    {
                        log?.Debug("{Prefix}: recording on secret {Secret:l} that the workloads were restarted for serial {Serial:l}", LogPrefix, secretRef, leaf.SerialNumber);

                        // The second apply carries the same data plus the restarted serial. It
                        // runs only when every result so far succeeded, which includes the result
                        // of the secret apply and counts a Helm warning as a success.
                        var markResult = await api.Send(HttpMethod.Patch, applyPath, ApplyBody(true), "application/apply-patch+yaml", cancellationToken);

                        if (!markResult.IsSuccess)
                        {
                            // This is reported as a warning with success true, since the
                            // certificate and restarts did take. The next run finds restarts owed
                            // and restarts the workloads again.
                            var problem = $"Kubernetes: the workloads were restarted, but that could not be recorded on secret {secretRef}, so the next run restarts them again: {markResult.Error}";
                            log?.Warning(problem);

                            results.Add(new ActionResult(problem, true)
                            {
                                IsWarning = true
                            });
                        }
                    }

                    return results;
                }
            }
            catch (HttpRequestException requestEx)
            {
                // Reached when no HTTP response came back at all.
                log?.Debug("{Prefix}: could not connect to {Server:l}: {Error:l}", LogPrefix, credential.Server.ToString(), DebugLog.Describe(requestEx));
                // An AuthenticationException as the inner exception means the TLS handshake was
                // rejected, which here comes from the server certificate check, so the message
                // points to the CA setting.
                results.Add(new ActionResult(requestEx.InnerException is System.Security.Authentication.AuthenticationException ? $"Kubernetes: could not connect to the API server at {credential.Server}, as its TLS certificate isn't trusted. Set the Cluster CA Certificate of the credential to the cluster's CA certificate." : $"Kubernetes: could not connect to the API server at {credential.Server}: {requestEx.Message}", false));
                return results;
            }
            catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                // A cancellation that wasn't requested through the token comes from the 60 second
                // HttpClient timeout. A requested cancellation isn't caught and propagates to the
                // caller.
                log?.Debug("{Prefix}: request to {Server:l} timed out", LogPrefix, credential.Server.ToString());
                results.Add(new ActionResult($"Kubernetes: request to the API server at {credential.Server} timed out.", false));
                return results;
            }
            finally
            {
                // Runs on every path out of the try, including the early returns.
                leaf?.Dispose();
            }
        }

        /// <summary>
        /// A Kubernetes service account token is a JWT, and the only part of it that identifies
        /// the account is in its claims, which this reads without checking the signature, as the
        /// token is already in hand for the request.
        /// </summary>
        private static string TokenSubject(string token)
        {
            // A JWT has three dot separated parts: header, claims and signature.
            var parts = token.Split('.');

            if (parts.Length != 3)
            {
                return null;
            }

            try
            {
                // Turns base64url into standard base64 and pads it to a multiple of four. A 22
                // character payload gets (4 - 22 % 4) % 4 = 2 '=' characters, while a 24 character
                // one gets (4 - 0) % 4 = 0.
                var payload = parts[1].Replace('-', '+').Replace('_', '/');
                payload = payload.PadRight(payload.Length + (4 - payload.Length % 4) % 4, '=');

                // Returns the sub claim only when it is a JSON string. A missing claim, or one of
                // another type, gives null.
                return JsonNode.Parse(Convert.FromBase64String(payload))?["sub"] is JsonValue sub && sub.TryGetValue<string>(out var value) ? value : null;
            }
            catch (Exception ex) when (ex is FormatException or System.Text.Json.JsonException or ArgumentException or InvalidOperationException)
            {
                // Every decoding or parsing failure gives null, which Deploy logs as an unknown
                // account.
                return null;
            }
        }

        /// <summary>
        /// Reasons a secret that is already in the cluster can't be written as the TLS
        /// secret for this certificate.
        /// </summary>
        private static string CheckWritable(JsonNode secret, string secretRef, string managedCertificateId)
        {
            // The checks run in order and the first one that matches is returned. A secret with no
            // type gives null here, which also fails the comparison.
            var type = (string)secret["type"];
            if (type != TlsSecretType)
            {
                return $"secret {secretRef} has type {type}, not {TlsSecretType}, and the type of a secret can't be changed. Use a different secret name, or delete the secret so it can be created again.";
            }

            // A missing immutable field casts to null and doesn't match.
            if ((bool?)secret["immutable"] == true)
            {
                return $"secret {secretRef} is immutable, so it can't be updated. Use a different secret name, or delete the secret so it can be created again.";
            }

            var annotations = secret["metadata"]?["annotations"];

            // A cert-manager Certificate that names this secret would write its own certificate
            // back over it.
            if (annotations?["cert-manager.io/certificate-name"] != null)
            {
                return $"secret {secretRef} is managed by cert-manager (Certificate {annotations["cert-manager.io/certificate-name"]}), which would replace the certificate. Use a different secret name, or to move the certificate from cert-manager to Syvivel, delete the Certificate and remove the cert-manager.io annotations from the secret.";
            }

            // A secret with no ownership annotation, or with this managed certificate's Id,
            // passes. So a plain existing TLS secret is taken over and gets the annotation on the
            // first apply.
            if (((string)annotations?[ManagedCertificateAnnotation]) is string owner && owner != managedCertificateId)
            {
                return $"secret {secretRef} holds the certificate of a different managed certificate (its '{ManagedCertificateAnnotation}' annotation is {owner}). Use a different secret for each managed certificate.";
            }

            // Null means the secret can be written.
            return null;
        }

        /// <summary>
        /// A workload to restart. Kind is "deployment", "statefulset" or "daemonset".
        /// </summary>
        private sealed record Workload(string Setting, string Kind, string Name)
        {
            /// <summary>
            /// For example "statefulset/db". It is used in logs and messages, and as the name shown
            /// in access reviews.
            /// </summary>
            public string Display => Kind + "/" + Name;
        }

        /// <summary>
        /// Core v1 resources use the /api prefix, with no group.
        /// </summary>
        private static string SecretPath(string ns, string name) => $"/api/v1/namespaces/{ns}/secrets/{name}";

        /// <summary>
        /// Appends "s" to the kind for the plural resource, so "deployment" gives
        /// .../deployments/name.
        /// </summary>
        private static string WorkloadPath(string ns, Workload workload) => $"/apis/apps/v1/namespaces/{ns}/{workload.Kind}s/{workload.Name}";

        /// <summary>
        /// Reads the raw parameters and does no validation. Validate checks the names and kinds
        /// that come out of here.
        /// </summary>
        private static Settings GetSettings(DeploymentTaskExecutionParams execParams)
        {
            var parameters = execParams.Settings.Parameters;

            string value(string key)
            {
                // The first parameter with the key is used. A missing, null or all whitespace
                // value becomes null.
                var trimmed = parameters.FirstOrDefault(c => c.Key == key)?.Value?.Trim();
                return trimmed is { Length: > 0 } ? trimmed : null;
            }

            // Commas, semicolons and new lines all separate entries, and empty entries are
            // dropped. For example "web, statefulset/db;" gives "web" and "statefulset/db".
            var workloads = (value("restart_workloads") ?? "").Split(new[] { ',', ';', '\n' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                    .Select(w =>
                    {
                        // Split at the first slash only, so "a/b/c" gives the kind "a" and the
                        // name "b/c", which ValidName rejects.
                        var parts = w.Split('/', 2);
                        // With no slash the name is a Deployment. A kind that isn't a key of the
                        // case-insensitive WorkloadKinds map becomes null, which Validate reports.
                        var kind = parts.Length == 1 ? "deployment" : WorkloadKinds.GetValueOrDefault(parts[0]);
                        return new Workload(w, kind, parts[^1]);
                    })
                    .ToList();

            return new Settings(
                Namespace: value("namespace"),
                SecretName: value("secret_name"),
                Workloads: workloads);
        }

        /// <summary>
        /// Returns null unless both the token and the server are set. The CA and the TLS flag stay
        /// optional.
        /// </summary>
        private static Credential GetCredential(DeploymentTaskExecutionParams execParams)
        {
            var credentials = execParams.Credentials;

            string value(string key)
            {
                // Treats a missing dictionary, a missing key or a blank value alike, and trims the
                // rest.
                return credentials != null && credentials.TryGetValue(key, out var v) && !string.IsNullOrWhiteSpace(v)
                    ? v.Trim()
                    : null;
            }

            var token = value("token");
            var server = value("server");

            if (token == null || server == null)
            {
                return null;
            }

            var caText = value("ca_data");

            // bool.TryParse accepts "true" or "false" in any case. A missing or unrecognised value
            // leaves the flag false.
            _ = bool.TryParse(value("allow_invalid_tls"), out var allowInvalidTls);

            // Parse results are kept even when they are null, and Validate reports a null Server
            // or CaCertificates.
            return new Credential(
                Server: NetworkDevice.ParseAddress(server),
                Token: token,
                CaText: caText,
                CaCertificates: caText == null ? null : TlsTrust.ParseCaCertificates(caText),
                AllowInvalidTls: allowInvalidTls);
        }

        private sealed record Settings(
            string Namespace,
            string SecretName,
            List<Workload> Workloads
        )
        { }

        private sealed record Credential(
            Uri Server,
            string Token,
            string CaText,
            X509Certificate2Collection CaCertificates,
            bool AllowInvalidTls
        )
        { }
        /// <summary>
        /// The outcome of a request to the API server, with the body parsed
        /// when there is one. Non success responses are described with the
        /// message the server sent back in a Status object.
        /// </summary>
        private sealed record ApiResponse(
            HttpStatusCode Status,
            JsonNode Body,
            string Error
        )
        {
            /// <summary>
            /// Any 2xx status counts as success, whatever the body held.
            /// </summary>
            public bool IsSuccess => (int)Status >= 200 && (int)Status <= 299;
        }

        /// <summary>
        /// Just enough of the Kubernetes API for this task: reading and patching
        /// resources, applying server side, and access reviews, over one HttpClient.
        /// </summary>
        private sealed class Api : IDisposable
        {
            private readonly HttpClient _http;
            private readonly string _server;

            /// <summary>
            /// The callback checks each server certificate through TlsTrust, using the credential's
            /// CA collection and its allow-invalid flag.
            /// </summary>
            public Api(Credential credential, ILog log)
            {
                var handler = new HttpClientHandler
                {
                    ServerCertificateCustomValidationCallback = (_, certificate, chain, errors) =>
                        TlsTrust.IsServerCertificateTrusted(certificate, chain, errors, credential.CaCertificates, credential.AllowInvalidTls, log, LogPrefix)
                };

                // The logging handler wraps the TLS handler. After the 60 second timeout a request
                // ends in the TaskCanceledException that Deploy catches.
                _http = new HttpClient(new DebugLog.HttpHandler(log, LogPrefix, handler)) { Timeout = TimeSpan.FromSeconds(60) };

                // The bearer token and the JSON Accept header are set once and sent on every
                // request.
                _http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", credential.Token);
                _http.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

                // The trailing slash is trimmed because every path starts with "/", which would
                // otherwise double it.
                _server = credential.Server.ToString().TrimEnd('/');

                log?.Debug("{Prefix}: connecting to {Server:l}", LogPrefix, _server);
            }

            public async Task<ApiResponse> Send(HttpMethod method, string path, JsonNode body, string contentType, CancellationToken cancellationToken)
            {
                // The request is disposed along with any content attached to it.
                using var request = new HttpRequestMessage(method, _server + path);

                if (body != null)
                {
                    request.Content = new StringContent(body.ToJsonString(), Encoding.UTF8);
                    request.Content.Headers.ContentType = new MediaTypeHeaderValue(contentType);
                }

                using var response = await _http.SendAsync(request, cancellationToken);
                // The body is read for error responses too, since the Status message in it is used
                // for the error text.
                var text = await response.Content.ReadAsStringAsync(cancellationToken);

                JsonNode parsed = null;

                try
                {
                    // A parse failure leaves parsed null, and the status code alone then describes
                    // the result.
                    parsed = string.IsNullOrWhiteSpace(text) ? null : JsonNode.Parse(text);
                }
                catch (System.Text.Json.JsonException)
                {
                    // An HTML error page from something in the middle of the connection, perhaps.
                }

                if (response.IsSuccessStatusCode)
                {
                    return new ApiResponse(response.StatusCode, parsed, null);
                }

                // Falls back to the code and reason phrase, for example "500 Internal Server
                // Error", when there is no message.
                var message = (string)parsed?["message"] ?? $"{(int)response.StatusCode} {response.ReasonPhrase}";

                // 401 and 403 get guidance about the token and the RBAC binding. Any other message
                // ends with exactly one period.
                var error = response.StatusCode switch
                {
                    HttpStatusCode.Unauthorized => "the API server didn't accept the token (401 Unauthorized). Check the Token of the Kubernetes API Token credential, which may have expired.",
                    HttpStatusCode.Forbidden => $"access denied ({message}). Check the Role and RoleBinding of the service account.",
                    _ => message.TrimEnd('.') + "."
                };

                return new ApiResponse(response.StatusCode, parsed, error);
            }

            /// <summary>
            /// Whether the service account may do the named action, through a SelfSubjectAccessReview.
            /// Null if the review request fails.
            /// </summary>
            public async Task<bool?> IsAllowed(string verb, string group, string resource, string ns, string name, CancellationToken cancellationToken)
            {
                // The review asks about the token's own identity, so it needs no extra permission
                // on the objects themselves.
                var resourceAttributes = new JsonObject
                {
                    ["namespace"] = ns,
                    ["verb"] = verb,
                    ["group"] = group,
                    ["resource"] = resource,
                };

                // Without a name the review covers the whole resource type in the namespace. Every
                // call in Deploy passes a name.
                if (name != null)
                {
                    resourceAttributes["name"] = name;
                }

                var body = new JsonObject
                {
                    ["apiVersion"] = "authorization.k8s.io/v1",
                    ["kind"] = "SelfSubjectAccessReview",
                    ["spec"] = new JsonObject { ["resourceAttributes"] = resourceAttributes },
                };

                var response = await Send(HttpMethod.Post, "/apis/authorization.k8s.io/v1/selfsubjectaccessreviews", body, "application/json", cancellationToken);

                // Null when the review request fails or the status holds no allowed value, and
                // Deploy doesn't report either case.
                return response.IsSuccess ? (bool?)response.Body?["status"]?["allowed"] : null;
            }

            public void Dispose()
            {
                _http.Dispose();
            }
        }

    }
}
