/*
 * Deploys a certificate and its private key as a self-managed certificate in Google Cloud
 * Certificate Manager, either by creating it or by patching an existing one. Execute runs Validate
 * first, which checks the key, project, location, ID and endpoint. In preview, Validate also runs
 * Deploy with apply false, which signs in and reads the current certificate without writing
 * anything. Deploy compares serial numbers to skip writes that are already in place, and refuses
 * Google-managed certificates or ones labelled for another managed certificate. Each write starts
 * a long-running operation, which WaitForOperation polls until it finishes or times out.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Security;
using System.Threading;
using System.Threading.Tasks;
using Syvivel.Models;
using Syvivel.Models.Config;
using Syvivel.Models.Providers;
using Syvivel.Providers.Deployment.Core.Shared;
using static Syvivel.Providers.Deployment.Core.Shared.GoogleCloud;

namespace Syvivel.Providers.DeploymentTasks
{
    /// <summary>
    /// Deploys certificates and their private keys to <b>Google Cloud Certificate Manager</b>,
    /// which load balancers (global and regional) use when terminating TLS.
    ///
    /// Certificates are written as <i>self-managed</i> certificates, so renewals simply
    /// update the certificate in place - any certificate map entry or target proxy
    /// referencing it keeps working, with no extra steps from Syvivel.
    ///
    /// Google's API authenticates with a service account key, a service account's API
    /// endpoint and resource names make up the bulk of the configuration here, and
    /// long-running writes are tracked as operations.
    /// </summary>
    public class GoogleCertificateManager : IDeploymentTaskProvider
    {
        /// <summary>
        /// Label recording which managed certificate a Syvivel certificate is for, so we
        /// only ever overwrite our own certificates.
        /// </summary>
        public const string ManagedCertificateLabel = "syvivel-managed-certificate-id";
        /// <summary>
        /// Used when the api_endpoint parameter is blank, and quoted in the parameter description
        /// and validation message.
        /// </summary>
        private const string DefaultEndpoint = "https://certificatemanager.googleapis.com";
        private const string LogPrefix = "Google Certificate Manager";

        /// <summary>
        /// Accepts 1 to 63 characters that start with a lower case letter and end with a letter or
        /// digit, e.g. "www-example-com" passes, while "www-" and "1www" fail.
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex ValidCertificateId = new(@"^[a-z]([a-z0-9-]{0,61}[a-z0-9])?$", System.Text.RegularExpressions.RegexOptions.Compiled);
        /// <summary>
        /// Accepts "global", or letters, a hyphen, letters and then digits, e.g. "europe-west1" and
        /// "us-central1" pass, while "europe-west" fails.
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex ValidLocation = new(@"^(global|[a-z]+-[a-z]+[0-9]+)$", System.Text.RegularExpressions.RegexOptions.Compiled);

        /// <summary>
        /// Matches the calls this class makes: reading a certificate, creating or patching one, and
        /// reading the resulting operation while polling.
        /// </summary>
        private static readonly string[] Permissions = new[] { "certificatemanager.certs.get", "certificatemanager.certs.create", "certificatemanager.certs.update", "certificatemanager.operations.get" };
        /// <summary>
        /// With a five minute timeout and two second polls, an operation is checked roughly 150
        /// times before the deploy gives up.
        /// </summary>
        private static readonly TimeSpan OperationPollInterval = TimeSpan.FromSeconds(2);
        private static readonly TimeSpan OperationTimeout = TimeSpan.FromMinutes(5);

        public Syvivel.Models.Config.DeploymentProviderDefinition GetDefinition(Syvivel.Models.Config.DeploymentProviderDefinition currentDefinition = null)
        {
            // A definition passed in by the caller is returned unchanged; only a null falls back
            // to the static one.
            return currentDefinition ?? Definition;
        }

        public static DeploymentProviderDefinition Definition { get; } = new DeploymentProviderDefinition
        {
            Id = "Syvivel.Providers.DeploymentTasks.GoogleCertificateManager",
            Title = "Deploy to Google Cloud Certificate Manager",
            ProviderCategoryId = "cloud",
            Icon = "load-balancer",
            IsExperimental = false,
            UsageType = DeploymentProviderUsage.PostRequest,
            SupportedContexts = DeploymentContextType.ExternalCredential,
            ExternalCredentialType = "ExternalAuth.Google.ServiceAccountKey",
            RequiresManagementHub = true,
            Description = "Deploy the certificate to Google Cloud Certificate Manager as a self-managed certificate. Renewals update the same certificate, so the load balancers using it pick up each renewal.",
            ProviderParameters = new List<ProviderParameter>
            {
                new ProviderParameter { Key = "project_id", Name = "Project ID", IsRequired = false, IsCredential = false, Type = OptionType.String, Description = "(optional) Project of the certificate, e.g. my-project-123456. Leave blank to use the project of the service account key." },
                new ProviderParameter { Key = "location", Name = "Location", IsRequired = false, IsCredential = false, Type = OptionType.String, Value = "global", Description = "'global' for global load balancers, or the region of a regional load balancer, e.g. europe-west1." },
                new ProviderParameter { Key = "certificate_id", Name = "Certificate ID", IsRequired = true, IsCredential = false, Type = OptionType.String, Description = "e.g. www-example-com. A certificate with this ID is created if there isn't one." },
                new ProviderParameter { Key = "api_endpoint", Name = "API Endpoint", IsRequired = false, IsCredential = false, Type = OptionType.String, Description = "(optional) Custom Certificate Manager endpoint URL, such as a Private Service Connect endpoint. Leave blank to use " + DefaultEndpoint + "." }
            }
        };

        public async Task<List<ActionResult>> Execute(DeploymentTaskExecutionParams execParams)
        {
            var validationResults = await Validate(execParams);

            // In preview, Validate has already run the read-only Deploy and added its results, so
            // returning here still reports the connection check.
            if (execParams.IsPreviewOnly || validationResults.Any(r => r.IsSuccess == false))
            {
                // only test
                return validationResults;
            }

            // Only reached when every validation result succeeded, so Deploy can rely on the
            // settings having passed these checks.
            return await Deploy(execParams, apply: true);
        }

        public async Task<List<ActionResult>> Validate(DeploymentTaskExecutionParams execParams)
        {
            var results = new List<ActionResult>();

            // The settings are built even when the key failed to load, so the location, ID and
            // endpoint checks below still report their own problems in the same pass.
            var (key, keyProblem) = GoogleCloud.GetKey(execParams);
            var settings = GetSettings(execParams, key);

            if (keyProblem != null)
            {
                results.Add(new ActionResult(keyProblem, false));
            }
            else
            {
                // The project ID is only checked once a key has loaded, because without a key a
                // blank project parameter has no fallback to check.
                GoogleCloud.ValidateProjectId(settings.ProjectId, results);
            }

            // Location is never null here, because GetSettings lower-cases it and falls back to
            // "global" when the parameter is blank.
            if (!ValidLocation.IsMatch(settings.Location))
            {
                results.Add(new ActionResult(@"Location must be 'global', or a region, e.g. europe-west1.", false));
            }

            if (settings.CertificateId == null)
            {
                results.Add(new ActionResult("Certificate ID is required.", false));
            }
            else if (!ValidCertificateId.IsMatch(settings.CertificateId))
            {
                results.Add(new ActionResult("Certificate ID must start with a lower case letter, and can only contain lower case letters, numbers and '-', up to 63 characters.", false));
            }

            // A null endpoint means a custom value was given but could not be parsed, since a
            // blank value becomes the default endpoint.
            if (settings.Endpoint == null)
            {
                results.Add(new ActionResult("API Endpoint must be blank or a full URL, e.g. " + DefaultEndpoint + ".", false));
            }

            // The preview only connects to Google when every local check has passed, so a bad
            // setting never causes a sign-in attempt.
            if (execParams.IsPreviewOnly && !results.Any(r => r.IsSuccess == false))
            {
                results.AddRange(await Deploy(execParams, apply: false));
            }

            return results;
        }

        /// <summary>
        /// Create the Certificate Manager certificate if it doesn't exist yet, or replace the
        /// certificate in an existing self-managed certificate.
        /// </summary>
        private static async Task<List<ActionResult>> Deploy(DeploymentTaskExecutionParams execParams, bool apply)
        {
            var results = new List<ActionResult>();

            // The key problem is ignored here because Validate has already reported it and stopped
            // Execute before this point.
            var (key, _) = GoogleCloud.GetKey(execParams);
            var settings = GetSettings(execParams, key);

            var log = execParams.Log;
            var cancellationToken = execParams.CancellationToken;

            var managedCert = ManagedCertificate.GetManagedCertificate(execParams.Subject);

            // For example, project my-project-123456, location global and ID www-example-com give
            // projects/my-project-123456/locations/global/certificates/www-example-com.
            var parent = $"projects/{settings.ProjectId}/locations/{settings.Location}";
            var name = $"{parent}/certificates/{settings.CertificateId}";

            // A failure to load the certificate ends the deploy before any sign-in or request to
            // Google.
            var certResult = await NetworkDevice.LoadCertificate(execParams);

            if (!certResult.IsSuccess)
            {
                results.Add(new ActionResult(certResult.Message, false));
                return results;
            }

            var cert = certResult.Result;

            // The project source suffix appears only when no non-blank project_id parameter was
            // given, i.e. when the project came from the key.
            log?.Debug("{Prefix}: {Mode:l} to certificate {Name:l}{ProjectSource:l}, endpoint {Endpoint:l}, managed certificate {ManagedCertificateId:l}",
                LogPrefix,
                apply ? "deploying" : "previewing",
                name,
                execParams.Settings.Parameters.Any(p => p.Key == "project_id" && !string.IsNullOrWhiteSpace(p.Value)) ? "" : " (project from the service account key)",
                settings.Endpoint,
                managedCert.Id);
            NetworkDevice.LogCertificate(log, LogPrefix, cert);

            // A missing certificate is only fatal when applying; a preview goes on to report what
            // deploying would do once one is issued.
            if (cert == null && apply)
            {
                results.Add(new ActionResult("No certificate to deploy.", false));
                return results;
            }

            // The leaf is parsed only to compare its serial number with the one Google holds, and
            // it is disposed in the finally block.
            var leaf = cert == null ? null : System.Security.Cryptography.X509Certificates.X509Certificate2.CreateFromPem(cert.CertPem.AsSpan());

            try
            {
                using var api = new GoogleCloud.Api(key, Permissions, log, LogPrefix);
                var signInError = await api.SignIn(cancellationToken);

                if (signInError != null)
                {
                    results.Add(new ActionResult("Google Certificate Manager: " + signInError, false));
                    return results;
                }

                // find the existing certificate (if any)
                var read = await api.Send(HttpMethod.Get, $"{settings.Endpoint}/v1/{name}", null, cancellationToken);

                // A 404 means the certificate does not exist yet and leads to a create, while any
                // other failed read stops the deploy.
                if (!read.IsSuccess && read.Status != HttpStatusCode.NotFound)
                {
                    results.Add(new ActionResult($"Google Certificate Manager: could not read certificate {name}: {read.Error}", false));
                    return results;
                }

                var existing = read.IsSuccess ? read.Body : null;

                if (existing == null)
                {
                    log?.Debug("{Prefix}: certificate {Name:l} not found", LogPrefix, name);
                }
                else
                {
                    log?.Debug("{Prefix}: found {Type:l} certificate {Name:l}: names {SanDnsNames:l}, expires {ExpireTime:l}, scope {Scope:l}, serial {Serial:l}, {Label:l} label {Owner:l}",
                        LogPrefix,
                        existing["managed"] != null ? "Google-managed" : "self-managed",
                        name,
                        (existing["sanDnsnames"] as System.Text.Json.Nodes.JsonArray)?.Count > 0 ? string.Join(", ", existing["sanDnsnames"].AsArray().Select(n => (string)n)) : "none",
                        (string)existing["expireTime"] ?? "(unknown)",
                        (string)existing["scope"] ?? "DEFAULT",
                        SerialOf((string)existing["pemCertificate"]) ?? "(unknown)",
                        ManagedCertificateLabel,
                        (string)existing["labels"]?[ManagedCertificateLabel] ?? "(none)");

                    // The presence of a "managed" field is what marks a certificate as
                    // Google-managed, and such a certificate cannot take an uploaded key.
                    if (existing["managed"] != null)
                    {
                        results.Add(new ActionResult($"Google Certificate Manager: certificate {name} is a Google-managed certificate, so it can't be replaced with a certificate from Syvivel. Use the ID of a self-managed certificate, or a new ID.", false));
                        return results;
                    }

                    var owner = (string)existing["labels"]?[ManagedCertificateLabel];

                    // An unlabelled certificate, such as one created outside Syvivel, is taken
                    // over. Only a label naming a different managed certificate stops the deploy.
                    // The comparison uses LabelValue, because that is the form written on create;
                    // comparing the raw Id would reject our own certificates.
                    if (owner != null && owner != GoogleCloud.LabelValue(managedCert.Id))
                    {
                        results.Add(new ActionResult($"Google Certificate Manager: certificate {name} holds the certificate of a different managed certificate (its '{ManagedCertificateLabel}' label is {owner}). Use a different certificate for each managed certificate.", false));
                        return results;
                    }
                }

                // For example, if Google holds a chain whose first certificate has serial 03AB and
                // the new leaf is also 03AB, nothing is written. If the stored PEM can't be
                // parsed, SerialOf gives null and the certificate is updated.
                var inSync = existing != null && leaf != null && SerialOf((string)existing["pemCertificate"]) == leaf.SerialNumber;
                log?.Debug("{Prefix}: {Decision:l}", LogPrefix, existing == null ? "will create the certificate" : inSync ? $"certificate already has serial number {leaf.SerialNumber}, nothing to change" : "will update the certificate");

                // Preview stops here with a success result after the sign-in, read and ownership
                // checks, without sending any write.
                if (!apply)
                {
                    var description = new System.Text.StringBuilder($"Connected to Google Certificate Manager in project {settings.ProjectId}. ");

                    if (inSync)
                    {
                        description.Append($"Certificate {settings.CertificateId} is already this certificate, so deploying would change nothing.");
                    }
                    else
                    {
                        // Here cert can only be null in preview, since applying without a
                        // certificate returned earlier.
                        description.Append(cert == null ? "No certificate has been issued yet. Deploying would " : "Would ");
                        description.Append(existing == null ? $"create self-managed certificate {settings.CertificateId} in {settings.Location}." : $"update certificate {settings.CertificateId}, so the load balancers using it pick up the renewed certificate.");
                    }

                    results.Add(new ActionResult(description.ToString(), true));
                    return results;
                }

                // Skipping the write leaves the certificate untouched and avoids starting an
                // operation for a renewal that is already deployed.
                if (inSync)
                {
                    results.Add(new ActionResult($"Google Certificate Manager: certificate {name} is already up to date.", true));
                    return results;
                }

                // cert is non-null here, because applying without a certificate returned earlier
                // and an in-sync certificate returned just above.
                var selfManaged = new System.Text.Json.Nodes.JsonObject
                {
                    ["pemCertificate"] = cert.FullChainPem,
                    ["pemPrivateKey"] = cert.Pkcs8KeyPem()
                };

                GoogleCloud.ApiResponse operation;

                if (existing == null)
                {
                    log?.Information($"{LogPrefix}: creating certificate {name}");

                    // The label is written in its LabelValue form, which is the same form the
                    // ownership check compares against on later renewals.
                    operation = await api.Send(HttpMethod.Post,
                        $"{settings.Endpoint}/v1/{parent}/certificates?certificateId={settings.CertificateId}",
                        new System.Text.Json.Nodes.JsonObject
                        {
                            ["description"] = "Deployed by Example Deployer",
                            ["labels"] = new System.Text.Json.Nodes.JsonObject { [ManagedCertificateLabel] = GoogleCloud.LabelValue(managedCert.Id) },
                            ["selfManaged"] = selfManaged
                        }, cancellationToken);
                }
                else
                {
                    log?.Information($"{LogPrefix}: updating certificate {name}");

                    // Only the selfManaged field is sent and named in the update mask, so the
                    // description and labels are left as they are, and a certificate taken over
                    // without a label stays unlabelled.
                    operation = await api.Send(HttpMethod.Patch,
                        $"{settings.Endpoint}/v1/{name}?updateMask=selfManaged",
                        new System.Text.Json.Nodes.JsonObject { ["selfManaged"] = selfManaged }, cancellationToken);
                }

                if (operation.IsSuccess)
                {
                    log?.Debug("{Prefix}: started operation {Operation:l}", LogPrefix, (string)operation.Body?["name"]);
                }

                // failure holds either the error from starting the write or the outcome of polling
                // its operation; null means the write finished without an error.
                var failure = operation.IsSuccess ? await WaitForOperation(api, settings.Endpoint, operation.Body, log, cancellationToken) : operation.Error;

                if (failure != null)
                {
                    log?.Debug("{Prefix}: {Action:l} failed: {Problem:l}", LogPrefix, existing == null ? "create" : "update", failure);
                    results.Add(new ActionResult($"Google Certificate Manager: could not {(existing == null ? "create" : "update")} certificate {name}: {failure}", false));
                    return results;
                }

                results.Add(new ActionResult(existing == null
                    ? $"Google Certificate Manager: created certificate {name}. Add it to a certificate map entry or target proxy where it should be used. Later renewals update it."
                    : $"Google Certificate Manager: updated certificate {name}, so the load balancers using it pick up the renewed certificate.", true));
                return results;
            }
            catch (HttpRequestException exp)
            {
                // The message sent to the log comes from DebugLog.Describe, while the result shown
                // to the user carries only the exception message.
                log?.Debug("{Prefix}: could not connect to Google Cloud: {Error:l}", LogPrefix, DebugLog.Describe(exp));
                results.Add(new ActionResult("Google Certificate Manager: could not connect to Google Cloud: " + exp.Message, false));
                return results;
            }
            catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                log?.Debug("{Prefix}: request to Google Cloud timed out", LogPrefix);
                results.Add(new ActionResult("Google Certificate Manager: request to Google Cloud timed out.", false));
                return results;
            }
            finally
            {
                // Runs on every return path, including the early failures, so the parsed leaf
                // certificate is always released.
                leaf?.Dispose();
            }
        }

        /// <summary>
        /// Poll a long running operation until it finishes, or until we run out of patience.
        /// </summary>
        /// <returns>Null if the operation succeeded, otherwise a message saying what went wrong (or that we gave up waiting)</returns>
        private static async Task<string> WaitForOperation(GoogleCloud.Api api, string endpoint, System.Text.Json.Nodes.JsonNode operation, ILog log, CancellationToken cancellationToken)
        {
            // The deadline is measured in wall-clock time from the first call, so slow poll
            // requests count towards the five minutes.
            var deadline = DateTime.UtcNow + OperationTimeout;

            // A missing operation or "done" field counts as not done, so the loop only ends on an
            // explicit true or on one of the returns inside it.
            while (((bool?)operation?["done"]) != true)
            {
                // The deadline is checked before each wait, so an operation already done on its
                // first response returns without any delay.
                if (DateTime.UtcNow > deadline)
                {
                    log?.Debug("{Prefix}: operation {Operation:l} still not done after {Minutes} minutes, giving up", LogPrefix, (string)operation?["name"], OperationTimeout.TotalMinutes);
                    return $"Google Cloud is still working on it after {OperationTimeout.TotalMinutes} minutes (operation {operation?["name"]}). Check the certificate in the Google Cloud console.";
                }

                // Waiting on the caller's token lets a requested cancellation end the polling at
                // once with TaskCanceledException.
                await Task.Delay(OperationPollInterval, cancellationToken);

                // The operation's name is a full resource path, so it is appended directly after
                // the version segment of the endpoint.
                var check = await api.Send(HttpMethod.Get, $"{endpoint}/v1/{operation?["name"]}", null, cancellationToken);

                if (!check.IsSuccess)
                {
                    log?.Debug("{Prefix}: checking operation {Operation:l} failed: {Error:l}", LogPrefix, (string)operation?["name"], check.Error);
                    // A failed status check ends the wait with that request's error, even though
                    // the operation may still finish on Google's side.
                    return check.Error;
                }

                // Each response replaces the operation, so the done flag and any error are always
                // read from the latest state.
                operation = check.Body;
                log?.Debug("{Prefix}: operation {Operation:l} done: {Done}", LogPrefix, (string)operation?["name"], ((bool?)operation?["done"]).GetValueOrDefault());
            }

            // The operation is non-null here, because the loop only exits when its done field is
            // true.
            var error = operation["error"];
            log?.Debug("{Prefix}: operation {Operation:l} finished: {Outcome:l}", LogPrefix, (string)operation["name"], error == null ? "succeeded" : $"failed with code {(int?)error["code"]}: {(string)error["message"]}");
            // Trailing dots are trimmed before one is added, so "Invalid key." and "Invalid key"
            // both become "Invalid key.".
            return error == null ? null : ((string)error["message"])?.TrimEnd('.') + ".";
        }

        /// <summary>
        /// The serial number (hex) of the certificate at the start of a PEM chain, used to
        /// check whether the certificate Google is serving is already our renewed one.
        /// </summary>
        private static string SerialOf(string pemChain)
        {
            // Null or empty input gives null, which never equals a real serial number, so the
            // caller treats the certificate as needing an update.
            if (string.IsNullOrEmpty(pemChain)) return null;

            try
            {
                using var cert = System.Security.Cryptography.X509Certificates.X509Certificate2.CreateFromPem(pemChain.AsSpan());
                return cert.SerialNumber;
            }
            catch (System.Security.Cryptography.CryptographicException)
            {
                // An unparseable stored certificate also gives null instead of failing the deploy.
                return null;
            }
        }

        /// <summary>
        /// Holds the parameters after trimming and defaulting; CertificateId and Endpoint may be
        /// null, which Validate reports.
        /// </summary>
        private sealed record Settings(string ProjectId, string Location, string CertificateId, string Endpoint);

        private static Settings GetSettings(DeploymentTaskExecutionParams execParams, GoogleCloud.ServiceAccountKey key)
        {
            var parameters = execParams.Settings.Parameters;

            // Trims the value and turns a blank or missing parameter into null, so " " and "" are
            // treated like an absent parameter.
            string value(string k)
            {
                var v = parameters.FirstOrDefault(e => e.Key == k)?.Value?.Trim();
                return v is { Length: > 0 } ? v : null;
            }

            // a blank endpoint = Google's public one; anything else must be a full URL
            var endpoint = value("api_endpoint") is string custom ? NetworkDevice.ParseAddress(custom)?.ToString().TrimEnd('/') : DefaultEndpoint;

            // For example, a location of "Europe-West1" becomes "europe-west1", and a blank
            // project_id falls back to the project in the key, or null when no key loaded.
            return new Settings(ProjectId: value("project_id") ?? key?.ProjectId, Location: value("location")?.ToLowerInvariant() ?? "global", CertificateId: value("certificate_id"), Endpoint: endpoint);
        }
    }
}
