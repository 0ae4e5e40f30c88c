/*
 * Imports a certificate into a FortiGate over its REST API and moves every setting that used the
 * earlier imported copies onto it. Execute runs Validate first; in preview mode Validate calls
 * Deploy with apply false, which connects, lists certificates and finds references, but only
 * reports what would change. With apply true, Deploy imports any intermediates, imports the
 * certificate under a new name, moves each reference with the admin interface last, and then
 * deletes the earlier copies that no reference still needs. FortiOsClient wraps one HttpClient
 * that sends the bearer token, and it adds the VDOM to every request. Its Send method turns each
 * reply into a FortiOsResult, or throws FortiOsApiException when access is denied or the reply is
 * not a JSON object.
 */
using Syvivel.Models.Config;
using Syvivel.Providers.Deployment.Core.Shared;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Syvivel.Models.Providers;

namespace Syvivel.Providers.DeploymentTasks
{
    /// <summary>
    /// Deploys a certificate to a FortiGate firewall using the FortiOS REST API.
    ///
    /// Each deployment is imported under a new name. Everything that referenced the previously
    /// imported certificates is moved to the new certificate, the admin interface last, and only
    /// then are the previous certificates that are no longer used removed.
    /// </summary>
    public class FortiGate : IDeploymentTaskProvider
    {
        /// <summary>
        /// The parameter keys here must match the keys that GetSettings looks up, and the
        /// credential value is read under "api_token" by GetApiToken.
        /// </summary>
        public static DeploymentProviderDefinition Definition { get; } = new()
        {
            Id = "Syvivel.Providers.DeploymentTasks.FortiGate",
            Title = "Deploy to FortiGate",
            ProviderCategoryId = "firewalls",
            Icon = "fortinet",
            IsExperimental = false,
            UsageType = DeploymentProviderUsage.ManagementHub,
            SupportedContexts = DeploymentContextType.Standalone,
            ExternalCredentialType = "Syvivel.StandardChallenges.ApiToken",
            RequiresManagementHub = true,
            Description = "Import the certificate to a FortiGate using the FortiOS REST API, and move everything that used the previous certificate (admin interface, SSL VPN, virtual IPs, SSL inspection profiles etc) to it.",
            ProviderParameters = new List<ProviderParameter>
            {
                new()
                {
                    // If a Key is renamed here but not in GetSettings, that setting is read as
                    // missing: the address and name become null and the VDOM falls back to root.
                    Key = "fgt_address",
                    Name = "FortiGate Address",
                    IsRequired = true,
                    IsCredential = false,
                    Type = OptionType.String,
                    Description = "Management address, e.g. https://192.168.1.99 or https://fw.example.com:10443"
                },

                new()
                {
                    Key = "cert_name",
                    Name = "Certificate Name",
                    IsRequired = true,
                    IsCredential = false,
                    Type = OptionType.String,
                    Description = "Base name of the local certificate, e.g. www_example_com (up to 22 characters). Each deployment is imported as <name>_<date and time>, replacing the previous one."
                },

                new()
                {
                    Key = "vdom",
                    Name = "VDOM",
                    IsRequired = false,
                    IsCredential = false,
                    Type = OptionType.String,
                    Value = "root",
                    Description = "The VDOM to import the certificate into. Use root unless multiple VDOMs are enabled."
                },

                new()
                {
                    Key = "allow_invalid_tls",
                    Name = "Allow Untrusted FortiGate Certificate",
                    IsRequired = false,
                    IsCredential = false,
                    Type = OptionType.Boolean,
                    Value = "false",
                    Description = "Connect even if the FortiGate management certificate is not trusted (e.g. the default self-signed certificate)."
                }
            }
        };

        /// <summary>
        /// Returns the definition passed in when there is one, otherwise the static Definition.
        /// </summary>
        public DeploymentProviderDefinition GetDefinition(DeploymentProviderDefinition currentDefinition = null) => currentDefinition ?? Definition;

        /// <summary>
        /// The longest certificate base name accepted.
        /// </summary>
        private const int MaxNameLength = 22;

        /// <summary>
        /// Passed as the {Prefix} value of structured log messages and to the NetworkDevice
        /// helpers.
        /// </summary>
        private const string LogPrefix = "FortiGate";

        /// <summary>
        /// The first character may not be '.' or '-', and up to 21 more may follow, so names are 1
        /// to 22 characters long. "www_example_com" matches and ".web" does not. The "_" plus
        /// twelve-digit suffix added by Deploy makes the stored name 13 characters longer.
        /// </summary>
        private static readonly Regex ValidName = new($"^[A-Za-z0-9_][A-Za-z0-9_.-]{{0,{MaxNameLength - 1}}}$", RegexOptions.Compiled);
        /// <summary>
        /// GetSettings never yields an empty VDOM, because a missing or blank value becomes root,
        /// so only a bad non-empty value fails here.
        /// </summary>
        private static readonly Regex ValidVdom = new(@"^[A-Za-z0-9_.-]{1,31}$", RegexOptions.Compiled);

        /// <summary>
        /// In preview mode, Validate has already run the read-only Deploy, so its results are the
        /// whole answer. If any check fails, nothing is deployed.
        /// </summary>
        public async Task<List<ActionResult>> Execute(DeploymentTaskExecutionParams execParams)
        {
            var results = await Validate(execParams);
            if (execParams.IsPreviewOnly || results.Any(r => !r.IsSuccess))
            {
                return results;
            }

            // Deploy reads the settings and loads the certificate again by itself, so it does not
            // depend on anything that Validate computed.
            return await Deploy(execParams, apply: true);
        }

        /// <summary>
        /// Collects failures as results without throwing. It connects to the device only in preview
        /// mode, and only once every settings check has passed.
        /// </summary>
        public async Task<List<ActionResult>> Validate(DeploymentTaskExecutionParams execParams)
        {
            var results = new List<ActionResult>();
            var (address, addressUri, certName, vdom, allowInvalidTlsCert) = GetSettings(execParams);

            NetworkDevice.ValidateAddress(address, "FortiGate Address", results);

            if (string.IsNullOrWhiteSpace(certName))
            {
                results.Add(new ActionResult("Certificate Name is required.", false));
            }
            else if (!ValidName.IsMatch(certName))
            {
                results.Add(new ActionResult($"Certificate Name may only contain letters, numbers, '.', '-' and '_', up to {MaxNameLength} characters.", false));
            }

            if (!ValidVdom.IsMatch(vdom))
            {
                results.Add(new ActionResult("VDOM must be a VDOM name, e.g. root.", false));
            }

            if (string.IsNullOrWhiteSpace(GetApiToken(execParams)))
            {
                results.Add(new ActionResult("A FortiGate REST API token credential is required.", false));
            }

            // The settings alone cannot show that the address and token work, so connecting is the check.
            if (execParams.IsPreviewOnly && !results.Any(r => !r.IsSuccess))
            {
                // A connection or API failure from the preview run shows up as a failed validation
                // result next to the settings checks.
                results.AddRange(await Deploy(execParams, apply: false));
            }

            return results;
        }

        /// <param name="apply">
        /// false to report what deploying would change, without changing anything. The connection
        /// and certificate are still checked, so a wrong address or token is found here rather
        /// than at deployment.
        /// </param>
        private static async Task<List<ActionResult>> Deploy(DeploymentTaskExecutionParams execParams, bool apply)
        {
            var results = new List<ActionResult>();
            var (address, addressUri, certName, vdom, allowInvalidTlsCert) = GetSettings(execParams);

            var log = execParams.Log;
            var cancellationToken = execParams.CancellationToken;
            // A failed load is returned right away, before any connection is made.
            var certResult = await NetworkDevice.LoadCertificate(execParams);
            if (!certResult.IsSuccess)
            {
                results.Add(new ActionResult(certResult.Message, false));
                return results;
            }

            // Can be null when no certificate has been issued yet. Preview accepts that so the
            // address and token can still be checked.
            var cert = certResult.Result;

            log?.Debug("{Prefix}: {Mode:l} to {Address:l}, VDOM {Vdom:l}, certificate name '{CertName:l}', allow untrusted device certificate: {AllowInvalidTls}",
                LogPrefix, apply ? "deploying" : "previewing", addressUri, vdom, certName, allowInvalidTlsCert);
            NetworkDevice.LogCertificate(log, LogPrefix, cert);

            // With apply true, a null certificate stops here, which is why cert! further down
            // cannot be null.
            if (cert == null && apply)
            {
                results.Add(new ActionResult("No certificate to deploy.", false));
                return results;
            }

            // Only reached with apply true after Validate has found a non-blank token, and the
            // token is trimmed before use. The using declaration disposes the client's HttpClient
            // when Deploy returns.
            using var client = new FortiOsClient(addressUri, GetApiToken(execParams).Trim(), vdom, allowInvalidTlsCert, log);

            try
            {
                log?.Debug("{Prefix}: authenticating with the API token credential", LogPrefix);

                // The certificates previously imported by this task under this name.
                var previousName = new Regex("^" + Regex.Escape(certName) + @"(_\d{12})?$");
                var certificates = await client.ListCertificates(cancellationToken);
                // Certificates whose source is "factory" are excluded, so built-in certificates
                // are never moved away from or deleted.
                var previous = certificates.Where(c => previousName.IsMatch(c.Name) && c.Source != "factory").ToList();

                log?.Debug("{Prefix}: found {Count} certificates, previous certificates to replace: {Previous:l}",
                    LogPrefix, certificates.Count, previous.Count == 0 ? "none" : string.Join(", ", previous.Select(p => $"'{p.Name}' (source {p.Source ?? "unknown"}, q_type {p.QType})")));

                var references = new List<CertificateReference>();
                foreach (var old in previous)
                {
                    // Every lookup runs before anything is written, so a FortiOsApiException here
                    // ends the deployment with the device unchanged.
                    var found = await client.FindReferences(old, cancellationToken);
                    log?.Debug("{Prefix}: '{Name:l}' is used by: {References:l}", LogPrefix, old.Name, found.Count == 0 ? "nothing" : string.Join(", ", found.Select(r => r.Description)));
                    references.AddRange(found);
                }

                // yyMMddHHmmss in UTC gives the twelve digits that previousName accepts, so the
                // next run treats this certificate as one to replace.
                var newName = $"{certName}_{DateTime.UtcNow:yyMMddHHmmss}";
                log?.Debug("{Prefix}: new certificate name '{NewName:l}'", LogPrefix, newName);

                // Preview returns after reads only and sends no POST, PUT or DELETE.
                if (!apply)
                {
                    var sb = new StringBuilder($"Connected to FortiGate {addressUri} (VDOM {vdom}). ");
                    sb.Append(cert == null ? "No certificate has been issued yet. Deploying would import" : "Would import");
                    sb.Append($" it as local certificate '{newName}'");
                    if (references.Any())
                    {
                        sb.Append($", move {references.Count} reference(s) to it ({string.Join(", ", references.Select(r => r.Description))})");
                    }

                    if (previous.Any())
                    {
                        sb.Append($", then delete {string.Join(", ", previous.Select(p => "'" + p.Name + "'"))}");
                    }

                    sb.Append('.');
                    results.Add(new ActionResult(sb.ToString(), true));
                    return results;
                }

                foreach (var intermediate in cert!.Intermediates)
                {
                    // Intermediate CAs are shared between certificates, so FortiOS keeps one copy
                    // and refuses to import it again rather than overwriting it.
                    log?.Debug("{Prefix}: importing intermediate CA certificate '{Subject:l}' ({Thumbprint:l})", LogPrefix, intermediate.Subject, intermediate.Thumbprint);
                    // The intermediate's PEM is sent base64 encoded as file content.
                    var result = await client.Monitor("vpn-certificate/ca/import", new JsonObject
                    {
                        ["import_method"] = "file",
                        ["scope"] = "vdom",
                        ["file_content"] = Base64(intermediate.Pem)
                    }, cancellationToken);

                    log?.Debug("{Prefix}: intermediate CA certificate '{Subject:l}' {Outcome:l}", LogPrefix, intermediate.Subject,
                        result.IsSuccess ? "imported" : result.ErrorCode == -328 ? "already exists" : "import failed: " + result.Message);

                    // The code treats error -328 as "already exists" and skips it. Any other
                    // failure becomes a warning, which has IsSuccess true, so the import of the
                    // leaf certificate still goes ahead.
                    if (!result.IsSuccess && result.ErrorCode != -328)
                    {
                        var warning = "FortiGate: could not import intermediate certificate " + intermediate.Subject + ": " + result.Message;
                        log?.Warning(warning);
                        results.Add(new ActionResult(warning, true) { IsWarning = true });
                    }
                }

                log?.Information($"FortiGate: importing certificate as '{newName}' on {addressUri}");
                // The file content is the leaf PEM followed by every intermediate PEM, so the
                // chain is uploaded together with the certificate. The key is sent as its own
                // field.
                var import = await client.Monitor("vpn-certificate/local/import", new JsonObject
                {
                    ["type"] = "regular",
                    ["certname"] = newName,
                    ["scope"] = "vdom",
                    ["file_content"] = Base64(cert.CertPem + string.Concat(cert.Intermediates.Select(i => i.Pem))),
                    ["key_file_content"] = Base64(cert.KeyPem)
                }, cancellationToken);

                log?.Debug("{Prefix}: import of '{NewName:l}' {Outcome:l}", LogPrefix, newName, import.IsSuccess ? "succeeded" : "failed: " + import.Message);

                // Returning here comes before any reference move or deletion, so existing settings
                // keep their current certificates.
                if (!import.IsSuccess)
                {
                    results.Add(new ActionResult($"FortiGate: failed to import certificate '{newName}', nothing was changed: " + import.Message, false));
                    return results;
                }

                // Names of earlier certificates that at least one reference could not be moved
                // off. Those certificates are kept.
                var stillUsed = new HashSet<string>();
                // OrderBy on a bool puts false before true, so the admin interface reference comes
                // last. The sort is stable, so the others keep the order in which they were found.
                foreach (var reference in references.OrderBy(r => r.IsAdminServerCert))
                {
                    log?.Information($"FortiGate: moving {reference.Description} from '{reference.Certificate}' to '{newName}'");
                    var move = await client.MoveReference(reference, newName, cancellationToken);
                    log?.Debug("{Prefix}: moving {Reference:l} {Outcome:l}", LogPrefix, reference.Description, move.IsSuccess ? "succeeded" : "failed: " + move.Message);

                    // A failed move is recorded as an error, but the loop still goes on with the
                    // remaining references.
                    if (!move.IsSuccess)
                    {
                        stillUsed.Add(reference.Certificate);
                        results.Add(new ActionResult($"FortiGate: certificate '{newName}' was imported, but {reference.Description} could not be changed to use it, so it still uses '{reference.Certificate}': {move.Message}", false));
                    }
                }

                if (stillUsed.Any())
                {
                    log?.Debug("{Prefix}: keeping previous certificates still in use: {Names:l}", LogPrefix, string.Join(", ", stillUsed.Select(n => "'" + n + "'")));
                }

                // If MoveReference throws instead of returning a result, this loop is never
                // reached. The new certificate and any moves already made stay in place.
                foreach (var old in previous.Where(p => !stillUsed.Contains(p.Name)))
                {
                    log?.Debug("{Prefix}: deleting previous certificate '{Name:l}'", LogPrefix, old.Name);
                    var delete = await client.DeleteCertificate(old.Name, cancellationToken);
                    // A failed delete here is a warning with IsSuccess true, so it does not stop
                    // the summary below.
                    if (!delete.IsSuccess)
                    {
                        // Not fatal: the new certificate is in place either way, and deleting an
                        // unused certificate is a housekeeping problem rather than an outage.
                        var warning = "FortiGate: could not delete previous certificate '" + old.Name + "': " + delete.Message;
                        log?.Warning(warning);
                        results.Add(new ActionResult(warning, true) { IsWarning = true });
                    }
                }

                // The summary is added only when there are no errors. Warnings about intermediates
                // or deletions count as successes here.
                if (!results.Any(r => !r.IsSuccess))
                {
                    var summary = new StringBuilder("FortiGate: imported certificate '" + newName + "'")
                        .Append(references.Any() ? $" and moved {references.Count} reference(s) to it ({string.Join(", ", references.Select(r => r.Description))})." : ".");
                    // With no references, the new certificate is imported but not in use anywhere
                    // yet.
                    if (!references.Any())
                    {
                        summary.Append(" Nothing used the previous certificate, so select it where it should be used on the FortiGate. Later renewals move those settings automatically.");
                    }

                    results.Add(new ActionResult(summary.ToString(), true));
                }
            }
            catch (FortiOsApiException ex)
            {
                log?.Debug("{Prefix}: {Error:l}", LogPrefix, ex.Message);
                results.Add(new ActionResult("FortiGate: " + ex.Message, false));
            }
            catch (HttpRequestException ex)
            {
                log?.Debug("{Prefix}: could not connect to {Address:l}: {Error:l}", LogPrefix, addressUri, DebugLog.Describe(ex));
                results.Add(new ActionResult($"FortiGate: could not connect to {addressUri}: {ex.Message}" + NetworkDevice.ConnectionFailureHint(allowInvalidTlsCert, "Allow Untrusted FortiGate Certificate"), false));
            }
            catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                log?.Debug("{Prefix}: request to {Address:l} timed out", LogPrefix, addressUri);
                results.Add(new ActionResult($"FortiGate: request to {addressUri} timed out.", false));
            }

            return results;
        }

        /// <summary>
        /// The PEM is Base64 encoded again, because the API takes the file content as base64.
        /// </summary>
        private static string Base64(string pem) => Convert.ToBase64String(Encoding.ASCII.GetBytes(pem));

        /// <summary>
        /// Returns null when there are no credentials or the "api_token" entry is missing.
        /// </summary>
        private static string? GetApiToken(DeploymentTaskExecutionParams execParams)
        {
            return execParams.Credentials?.GetValueOrDefault("api_token");
        }

        /// <summary>
        /// Trims each value, so a missing address or name parameter comes back as null. Validate
        /// reports those cases.
        /// </summary>
        private static (string Address, Uri AddressUri, string CertName, string Vdom, bool AllowInvalidTlsCert) GetSettings(DeploymentTaskExecutionParams execParams)
        {
            var parameters = execParams.Settings.Parameters;
            var address = parameters.FirstOrDefault(c => c.Key == "fgt_address")?.Value?.Trim();
            var certName = parameters.FirstOrDefault(c => c.Key == "cert_name")?.Value?.Trim();
            var vdom = parameters.FirstOrDefault(c => c.Key == "vdom")?.Value?.Trim();
            // If the value is missing or does not parse, TryParse leaves allowInvalidTlsCert
            // false. bool.TryParse accepts "true" in any letter case.
            bool.TryParse(parameters.FirstOrDefault(c => c.Key == "allow_invalid_tls")?.Value, out var allowInvalidTlsCert);

            return (address, NetworkDevice.ParseAddress(address), certName, string.IsNullOrEmpty(vdom) ? "root" : vdom, allowInvalidTlsCert);
        }

        /// <summary>
        /// A local certificate on the FortiGate.
        /// </summary>
        private sealed record LocalCertificate(string Name, string? Source, int QType);

        /// <summary>
        /// Something that refers to a certificate on the FortiGate.
        /// </summary>
        private sealed record CertificateReference(string Certificate, string Path, string Name, string? MKey, string Attribute)
        {
            /// <summary>Whether this is the admin interface's certificate setting.</summary>
            public bool IsAdminServerCert => Path == "system" && Name == "global" && Attribute == "admin-server-cert";

            /// <summary>
            /// For Path "firewall", Name "vip", MKey "web" and Attribute "ssl-certificate", this
            /// gives "firewall.vip 'web' ssl-certificate".
            /// </summary>
            public string Description => IsAdminServerCert ? "the admin interface" : $"{Path}.{Name}{(MKey != null ? " '" + MKey + "'" : "")} {Attribute}";
        }

        /// <summary>
        /// Kept separate from HttpRequestException so that Deploy can report API refusals apart
        /// from connection failures.
        /// </summary>
        private sealed class FortiOsApiException : Exception
        {
            public FortiOsApiException(string message) : base(message) { }
        }

        /// <summary>
        /// ErrorCode comes from the reply's "error" field. Body is kept on failure as well, and
        /// FindReferences reads it even when the request failed.
        /// </summary>
        private sealed record FortiOsResult(bool IsSuccess, int? ErrorCode, string? Message, JsonNode? Body);

        /// <summary>
        /// A small client for the subset of the FortiOS REST API this task uses.
        /// </summary>
        private sealed class FortiOsClient : IDisposable
        {
            private readonly HttpClient _http;
            /// <summary>
            /// Added as the vdom query parameter on every request, so all reads and writes act on
            /// that one VDOM.
            /// </summary>
            private readonly string _vdom;
            private readonly ILog? _log;

            public FortiOsClient(Uri address, string apiToken, string vdom, bool allowInvalidTls, ILog? log)
            {
                _vdom = vdom;
                _log = log;

                // GetLeftPart(Authority) keeps only the scheme, host and port of the configured
                // address and drops any path. Because the base ends in "/api/v2/", relative paths
                // such as "monitor/..." are resolved under it.
                _http = NetworkDevice.CreateHttpClient(new Uri(address.GetLeftPart(UriPartial.Authority) + "/api/v2/"), allowInvalidTls, null, log, LogPrefix);
                // TryAddWithoutValidation sets the header without the typed parser checking the
                // token's format.
                _http.DefaultRequestHeaders.TryAddWithoutValidation("Authorization", "Bearer " + apiToken);
            }

            /// <summary>
            /// Throws instead of returning a result, so Deploy stops before making any change.
            /// </summary>
            public async Task<List<LocalCertificate>> ListCertificates(CancellationToken cancellationToken)
            {
                var response = await Send(HttpMethod.Get, "monitor/system/available-certificates", null, null, cancellationToken);
                if (!response.IsSuccess)
                {
                    throw new FortiOsApiException("could not list certificates: " + response.Message);
                }

                // A missing "results" field counts as an empty list. Entries without a name are
                // skipped, and a missing or non-numeric q_type becomes 0.
                var results = response.Body?["results"] as JsonArray ?? new JsonArray();
                return results.OfType<JsonObject>()
                    .Where(c => c["name"] != null)
                    .Select(c => new LocalCertificate(
                        c["name"]!.ToString(),
                        c["source"]?.ToString(),
                        int.TryParse(c["q_type"]?.ToString(), out var qType) ? qType : 0))
                    .ToList();
            }

            /// <summary>
            /// Finds everything that currently refers to a certificate.
            /// </summary>
            public async Task<List<CertificateReference>> FindReferences(LocalCertificate certificate, CancellationToken cancellationToken)
            {
                var references = new List<CertificateReference>();

                // The qtypes value is a bracketed list holding the certificate's q_type. For QType
                // 5 it is escaped from "[5]" to "%5B5%5D".
                var response = await Send(HttpMethod.Get, "monitor/system/object/usage", "mkey=" + Uri.EscapeDataString(certificate.Name) + "&qtypes=" + Uri.EscapeDataString($"[{certificate.QType}]"), null, cancellationToken);
                if (!response.IsSuccess)
                {
                    throw new FortiOsApiException("could not check where certificate '" + certificate.Name + "' is used: " + response.Message);
                }

                // Entries that are not objects, or that lack a path, name or attribute, are
                // skipped. An empty mkey becomes null, so MoveReference adds no key segment to the
                // path.
                foreach (var used in (response.Body?["results"]?["currently_using"] as JsonArray) ?? new JsonArray())
                {
                    if (used is not JsonObject obj)
                    {
                        continue;
                    }

                    var path = obj["path"]?.ToString();
                    var name = obj["name"]?.ToString();
                    var attribute = obj["attribute"]?.ToString();
                    if (string.IsNullOrEmpty(path) || string.IsNullOrEmpty(name) || string.IsNullOrEmpty(attribute))
                    {
                        continue;
                    }

                    var mkey = obj["mkey"]?.ToString();
                    references.Add(new CertificateReference(certificate.Name, path, name, string.IsNullOrEmpty(mkey) ? null : mkey, attribute));
                }

                // The usage report may not include the admin interface, so that is checked
                // directly and reported under the same name.
                if (!references.Any(r => r.IsAdminServerCert))
                {
                    // A failed read is only logged. A failure body is assumed to have no matching
                    // results, so in that case no admin interface reference is added.
                    var global = await Send(HttpMethod.Get, "cmdb/system/global", null, null, cancellationToken);
                    if (!global.IsSuccess)
                    {
                        _log?.Debug("{Prefix}: could not read the admin interface certificate, so it is not checked: {Error:l}", LogPrefix, global.Message);
                    }

                    var value = ReadAttribute(global.Body, "admin-server-cert");
                    // Names handles both the bare string form and the object form of the setting.
                    if (value != null && Names(value).Contains(certificate.Name))
                    {
                        references.Add(new CertificateReference(certificate.Name, "system", "global", null, "admin-server-cert"));
                    }
                }

                return references;
            }

            /// <summary>
            /// Points a reference at the newly imported certificate. A list attribute has the
            /// reference replaced, and any others in the list are kept untouched.
            /// </summary>
            public async Task<FortiOsResult> MoveReference(CertificateReference reference, string newName, CancellationToken cancellationToken)
            {
                // For example, "cmdb/firewall/vip/web". Only the mkey is escaped, while path and
                // name are used as the usage report returned them.
                var objectPath = $"cmdb/{reference.Path}/{reference.Name}" + (reference.MKey != null ? "/" + Uri.EscapeDataString(reference.MKey) : "");

                // The object is read first so that a list attribute can be rewritten with its
                // other entries kept.
                var current = await Send(HttpMethod.Get, objectPath, null, null, cancellationToken);
                if (!current.IsSuccess)
                {
                    return current;
                }

                JsonNode value;
                // Each entry is rebuilt as {"name": ...}. The entry that names the old certificate
                // gets newName, and the others keep their first name. For example,
                // [{"name":"a"},{"name":"old"}] becomes [{"name":"a"},{"name":newName}]. Any other
                // fields of the entries are not copied.
                if (ReadAttribute(current.Body, reference.Attribute) is JsonArray list)
                {
                    value = new JsonArray(list.Select(i => new JsonObject
                    {
                        ["name"] = Names(i).Contains(reference.Certificate) ? newName : Names(i).FirstOrDefault()
                    }).ToArray());
                }
                else
                {
                    // Any attribute that is not a list, or that is absent, is set to the new name
                    // as a plain string.
                    value = JsonValue.Create(newName);
                }

                _log?.Debug("{Prefix}: setting {Path:l} {Attribute:l} to {Value:l}", LogPrefix, objectPath, reference.Attribute, value.ToJsonString());

                // The PUT body holds only the one attribute, so the object's other settings are
                // not sent.
                return await Send(HttpMethod.Put, objectPath, null, new JsonObject { [reference.Attribute] = value }, cancellationToken);
            }

            /// <summary>
            /// A transport failure is turned into a failed result, so Deploy records it as a
            /// warning. A FortiOsApiException from Send still goes up to Deploy's catch.
            /// </summary>
            public async Task<FortiOsResult> DeleteCertificate(string name, CancellationToken cancellationToken)
            {
                try
                {
                    return await Send(HttpMethod.Delete, "cmdb/vpn.certificate/local/" + Uri.EscapeDataString(name), null, null, cancellationToken);
                }
                catch (HttpRequestException ex)
                {
                    _log?.Debug("{Prefix}: deleting '{Name:l}' failed: {Error:l}", LogPrefix, name, DebugLog.Describe(ex));
                    return new FortiOsResult(false, null, ex.Message, null);
                }
            }

            /// <summary>
            /// Monitor actions go out as POST requests under "monitor/" and return the
            /// FortiOsResult from Send without checking it.
            /// </summary>
            public Task<FortiOsResult> Monitor(string path, JsonObject body, CancellationToken cancellationToken)
            {
                return Send(HttpMethod.Post, "monitor/" + path, null, body, cancellationToken);
            }

            /// <summary>
            /// The value of an attribute in a response body, whether the API returned it as a
            /// single object or a list.
            /// </summary>
            private static JsonNode? ReadAttribute(JsonNode? body, string attribute)
            {
                // Returns null when the body or its results are missing, or when the first result
                // is not an object.
                var results = body?["results"];
                var first = results is JsonArray list ? list.FirstOrDefault() : results;
                return first is JsonObject obj ? obj[attribute] : null;
            }

            /// <summary>
            /// The names in an attribute value. A list entry can give either 'name' or
            /// 'q_origin_key'; the admin interface's is a bare string.
            /// </summary>
            private static List<string> Names(JsonNode? value)
            {
                // Arrays are flattened recursively. For [{"name":"a","q_origin_key":"a"}] the
                // result is ["a","a"], and the duplicate does no harm because callers only use
                // Contains and FirstOrDefault.
                return value switch
                {
                    JsonValue v => new List<string> { v.ToString() },
                    JsonObject o => new[] { o["name"]?.ToString(), o["q_origin_key"]?.ToString() }.Where(n => n != null).ToList()!,
                    JsonArray a => a.SelectMany(Names).ToList(),
                    _ => new List<string>()
                };
            }

            /// <summary>
            /// Sends a request and returns FortiOS's JSON response. Access denied and responses
            /// that are not JSON objects throw.
            /// </summary>
            private async Task<FortiOsResult> Send(HttpMethod method, string path, string? query, JsonObject? body, CancellationToken cancellationToken)
            {
                // The vdom parameter always comes first, and the caller's query is added after
                // "&". Callers escape their own query values.
                using var request = new HttpRequestMessage(method, path + "?vdom=" + Uri.EscapeDataString(_vdom) + (query != null ? "&" + query : ""));
                if (body != null)
                {
                    request.Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json");
                }

                // Connection failures come out as HttpRequestException and timeouts as
                // TaskCanceledException. Both go up to the catch blocks in Deploy, except in
                // DeleteCertificate.
                using var response = await _http.SendAsync(request, cancellationToken);

                var text = await response.Content.ReadAsStringAsync();
                JsonNode? parsed = null;
                try
                {
                    // An empty or non-JSON body leaves parsed null, which is rejected below as an
                    // unexpected response.
                    parsed = string.IsNullOrWhiteSpace(text) ? null : JsonNode.Parse(text);
                }
                catch (JsonException)
                {
                    // Not JSON, so that is reported below with where it came from.
                }

                // 401 and 403 are checked before the body's shape, so access denial is reported
                // even when the reply is not JSON.
                if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
                {
                    throw new FortiOsApiException($"access denied ({(int)response.StatusCode}). Check the API token, that the REST API administrator's trusted hosts include this computer, and that its admin profile allows reading and changing the configuration.");
                }

                if (parsed is not JsonObject responseBody)
                {
                    throw new FortiOsApiException($"unexpected response to '{path}' (HTTP {(int)response.StatusCode}). Check the FortiGate Address is the management address, including the admin HTTPS port.");
                }

                // A call succeeds only with an HTTP success status and a body "status" other than
                // "error". A 2xx reply can therefore still fail.
                int? errorCode = int.TryParse(responseBody["error"]?.ToString(), out var code) ? code : null;
                var success = response.IsSuccessStatusCode && responseBody["status"]?.ToString() != "error";

                if (success)
                {
                    return new FortiOsResult(true, null, null, responseBody);
                }

                // The message is taken from cli_error if present, then from message, then "HTTP
                // <status>". If an error code exists, " (error <code>)" is added, as in "HTTP 500
                // (error -1)".
                var message = responseBody["cli_error"]?.ToString()?.Trim();
                if (string.IsNullOrEmpty(message))
                {
                    message = responseBody["message"]?.ToString()?.Trim();
                }

                var result = (string.IsNullOrEmpty(message) ? $"HTTP {(int)response.StatusCode}" : message) + (errorCode != null ? $" (error {errorCode})" : "");
                // Logged only when the HTTP status was a success but the body reported an error.
                if (response.IsSuccessStatusCode)
                {
                    _log?.Debug("{Prefix}: {Path:l} returned an error: {Error:l}", LogPrefix, path, result);
                }

                return new FortiOsResult(false, errorCode, result, responseBody);
            }

            /// <summary>
            /// Disposes the HttpClient. Deploy's using declaration calls this once the client is no
            /// longer needed.
            /// </summary>
            public void Dispose()
            {
                _http.Dispose();
            }
        }
    }
}
