/*
 * Deploys an issued certificate and its key to a firewall through the SonicOS REST API, then
 * points the HTTPS management and SSL VPN settings at it. Execute runs Validate first, and only
 * applies changes when nothing failed and the run is not a preview. In preview, Validate calls
 * Deploy with apply false, which signs in and looks things up but changes nothing. When applying,
 * Deploy signs in, lists certificates and their references, enters config mode, imports under a
 * timestamped name, moves the references, commits, and optionally deletes and commits again. Every
 * request goes through SonicOsClient.Send, which returns a SonicOsResult or throws
 * SonicOsApiException, and Deploy always signs out once signed in.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Syvivel.Models.Config;
using Syvivel.Models.Providers;
using Syvivel.Providers.Deployment.Core.Shared;

namespace Syvivel.Providers.DeploymentTasks
{
    /// <summary>
    /// Holds no per-run state: settings, credentials and the API client are created anew inside
    /// each Execute or Validate call, so the only shared members are constants and the static
    /// definition.
    /// </summary>
    public class SonicWall : IDeploymentTaskProvider
    {
        private const string LogPrefix = "SonicWall";
        private const int MaxNameLength = 30;
        /// <summary>
        /// Names are 1 to 30 characters, and the first one cannot be '.' or '-'. For example
        /// "www_example_com" (15 characters) matches, while ".www" and a 31-character name do not.
        /// The deployed name adds "_" and 12 digits, so a 30-character base becomes 43 characters
        /// on the device.
        /// </summary>
        private static readonly Regex ValidName = new(@"^[A-Za-z0-9_][A-Za-z0-9_.-]{0," + (MaxNameLength - 1) + "}$", RegexOptions.Compiled);

        /// <summary>
        /// GetSettings reads the parameter keys declared here. The Value on delete_previous,
        /// override_admin and allow_invalid_tls is the default value of each option.
        /// </summary>
        public static DeploymentProviderDefinition Definition { get; } = new DeploymentProviderDefinition
        {
            Id = "Syvivel.Providers.DeploymentTasks.SonicWall",
            Title = "Deploy to SonicWall",
            ProviderCategoryId = "firewalls",
            Icon = "firewall",
            IsExperimental = false,
            UsageType = DeploymentProviderUsage.PostRequestOnly,
            SupportedContexts = DeploymentContextType.ExternalCredential,
            ExternalCredentialType = "Syvivel.StandardChallenges.Generic",
            RequiresManagementHub = true,
            Description = "Import the certificate to a SonicWall firewall (SonicOS 7) using the SonicOS API, and switch the HTTPS management and SSL VPN certificates from the previous certificate to it.",
            ProviderParameters = new List<ProviderParameter>{
                new ProviderParameter{ Key="sonicwall_address", Name="SonicWall Address", IsRequired=true, IsCredential=false, Type=OptionType.String, Description="Management address, e.g. https://192.168.168.168 or https://fw.example.com:4433"},
                new ProviderParameter{ Key="cert_name", Name="Certificate Name", IsRequired=true, IsCredential=false, Type=OptionType.String, Description="Base name of the certificate, e.g. www_example_com (up to " + MaxNameLength + " characters). Each deployment is imported as <name>_<date and time>, replacing the previous one."},
                new ProviderParameter{ Key="delete_previous", Name="Delete Previous Certificates", IsRequired=false, IsCredential=false, Type=OptionType.Boolean, Value="true", Description="Delete the previous certificate once the HTTPS management and SSL VPN settings no longer use it. Turn off if you also use it elsewhere, e.g. in IPsec VPN policies."},
                new ProviderParameter{ Key="override_admin", Name="Take Over Management", IsRequired=false, IsCredential=false, Type=OptionType.Boolean, Value="false", Description="If another administrator is managing the firewall, end their session so the task can make its changes. Their unsaved changes are lost."},
                new ProviderParameter{ Key="allow_invalid_tls", Name="Allow Untrusted SonicWall Certificate", IsRequired=false, IsCredential=false, Type=OptionType.Boolean, Value="false", Description="Connect even if the SonicWall management certificate is not trusted (e.g. the default self-signed certificate)."}
            }
        };

        /// <summary>
        /// Returns a definition passed in by the caller unchanged, and the static Definition only
        /// when none is given.
        /// </summary>
        public DeploymentProviderDefinition GetDefinition(DeploymentProviderDefinition currentDefinition = null) => currentDefinition ?? Definition;

        /// <summary>
        /// Validate already runs the dry-run Deploy when previewing, so a preview returns straight
        /// after it. The real Deploy runs only when no validation result has failed.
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
        /// Collects every problem as a failed ActionResult instead of stopping at the first one, so
        /// the user sees all missing settings together.
        /// </summary>
        public async Task<List<ActionResult>> Validate(DeploymentTaskExecutionParams execParams)
        {
            var results = new List<ActionResult>();
            var (address, baseAddress, certName, deletePrevious, overrideAdmin, allowInvalidTls) = GetSettings(execParams);

            NetworkDevice.ValidateAddress(address, "SonicWall Address", results);

            // GetSettings trims the name, so a name that is only whitespace counts as missing here
            // rather than as invalid characters.
            if (string.IsNullOrWhiteSpace(certName))
            {
                results.Add(new ActionResult("Certificate Name is required.", false));
            }
            else if (!ValidName.IsMatch(certName))
            {
                results.Add(new ActionResult("Certificate Name may only contain letters, numbers, '.', '-' and '_', up to " + MaxNameLength + " characters.", false));
            }

            // GetCredentials returns null if the username is missing or blank, or if the password
            // is missing or empty.
            if (GetCredentials(execParams) == null)
            {
                results.Add(new ActionResult("A username and password credential for the SonicWall is required.", false));
            }

            // Connect and look up what is there, but don't make any changes.
            if (execParams.IsPreviewOnly && !results.Any(r => !r.IsSuccess))
            {
                results.AddRange(await Deploy(execParams, apply: false));
            }

            return results;
        }

        /// <summary>
        /// With apply false this is a read-only dry run that stops before config mode. Device,
        /// connection and timeout errors come back as failed results, not exceptions; a
        /// cancellation requested by the caller is still thrown.
        /// </summary>
        private static async Task<List<ActionResult>> Deploy(DeploymentTaskExecutionParams execParams, bool apply)
        {
            var results = new List<ActionResult>();
            var (address, baseAddress, certName, deletePrevious, overrideAdmin, allowInvalidTls) = GetSettings(execParams);
            var log = execParams.Log;
            var cancellationToken = execParams.CancellationToken;

            // A certificate that fails to load ends the run before any connection to the firewall.
            var loadResult = await NetworkDevice.LoadCertificate(execParams);
            if (!loadResult.IsSuccess)
            {
                results.Add(new ActionResult(loadResult.Message, false));
                return results;
            }

            var cert = loadResult.Result;
            log?.Debug("{Prefix}: {Mode:l} to {Address:l}, certificate name '{CertName:l}', delete previous: {DeletePrevious}, take over management: {OverrideAdmin}, allow untrusted device certificate: {AllowInvalidTls}",
                LogPrefix, apply ? "deploying" : "previewing", baseAddress, certName, deletePrevious, overrideAdmin, allowInvalidTls);
            NetworkDevice.LogCertificate(log, LogPrefix, cert);

            // In preview a missing certificate is allowed, so the user can check the connection
            // before anything is issued. Applying needs one to import.
            if (cert == null && apply)
            {
                results.Add(new ActionResult("No certificate to deploy.", false));
                return results;
            }

            // Validate has already made sure the credentials exist before Deploy is reached;
            // without them, .Value would throw InvalidOperationException.
            var (username, password) = GetCredentials(execParams).Value;
            // The using declaration disposes the HttpClient when Deploy returns, which is after
            // the sign-out in the inner finally.
            using var client = new SonicOsClient(baseAddress, username, password, allowInvalidTls, log);

            try
            {
                log?.Debug("{Prefix}: signing in as '{Username:l}', ending another administrator's session: {Override}", LogPrefix, username, apply && overrideAdmin);
                // The override flag is only sent when applying, so a preview never ends another
                // administrator's session.
                await client.SignIn(overrideAdmin: apply && overrideAdmin, cancellationToken);

                // This try/finally starts only after a successful sign-in, so SignOut runs on
                // every later return or exception. The exception still reaches the outer catches.
                try
                {
                    // only the trailing _<timestamp> is managed by the provider, so keep manual importers with the same base name as well
                    var previousName = new Regex("^" + Regex.Escape(certName) + @"(_\d{12})?$");

                    var known = await client.ListCertificates(cancellationToken);
                    // CertificateNames collects names from anywhere in the report, and the same
                    // name can appear more than once, so Distinct stops it being deleted twice.
                    var previous = known.Where(n => previousName.IsMatch(n)).Distinct().ToList();

                    var references = await client.FindReferences(cancellationToken);
                    // Only references to a previous certificate of this base name are switched. A
                    // setting that uses an unrelated certificate is left alone.
                    var inUse = references.Where(r => previous.Contains(r.Certificate)).ToList();

                    // The yyMMddHHmmss format gives exactly 12 digits, which matches the \d{12}
                    // above, so the next run will treat this certificate as a previous one. Two
                    // runs within the same UTC second would produce the same name.
                    var newName = $"{certName}_{DateTime.UtcNow:yyMMddHHmmss}";
                    log?.Debug("{Prefix}: found {Count} certificates, previous certificates matching '{CertName:l}': {Previous:l}", LogPrefix, known.Count, certName, previous.Any() ? string.Join(", ", previous.Select(p => "'" + p + "'")) : "none");
                    log?.Debug("{Prefix}: certificates in use: {References:l}; to switch to '{NewName:l}': {ToSwitch:l}", LogPrefix, references.Any() ? string.Join(", ", references.Select(r => $"{r.Setting} '{r.Certificate}'")) : "none", newName, inUse.Any() ? string.Join(", ", inUse.Select(r => r.Setting.ToString())) : "none");

                    // The preview returns here, before config mode, so the message describes the
                    // import, switches and deletions without doing any of them.
                    if (!apply)
                    {
                        var message = new StringBuilder($"Connected to SonicWall {baseAddress} as '{username}'. ");
                        message.Append(cert == null ? "No certificate has been issued yet. Deploying would import" : "Would import");
                        message.Append($" it as certificate '{newName}'");
                        if (inUse.Any())
                        {
                            message.Append($", switch {string.Join(" and ", inUse.Select(r => r.Description))} to it");
                        }
                        if (previous.Any() && deletePrevious)
                        {
                            message.Append($", then delete {string.Join(", ", previous.Select(p => "'" + p + "'"))}");
                        }
                        message.Append('.');
                        results.Add(new ActionResult(message.ToString(), true));
                        return results;
                    }

                    // Import and setting changes need config mode. If it fails,
                    // SonicOsApiException skips everything else, and the finally block still signs
                    // out.
                    await client.EnterConfigMode(cancellationToken);

                    log?.Information($"SonicWall: importing certificate as '{newName}' on {baseAddress}");
                    // The import is the first change made, so if it fails the run returns with the
                    // device untouched.
                    var import = await client.ImportCertificate(newName, cert, cancellationToken);
                    log?.Debug("{Prefix}: import of certificate '{NewName:l}' {Outcome:l}", LogPrefix, newName, import.IsSuccess ? "succeeded" : "failed (HTTP " + (int)import.StatusCode + "): " + import.Message);
                    if (!import.IsSuccess)
                    {
                        results.Add(new ActionResult($"SonicWall: failed to import certificate '{newName}', nothing was changed: {import.Message}", false));
                        return results;
                    }

                    // stillUsed holds old certificates whose setting could not be switched, so
                    // they are kept when deleting. switched records what succeeded, for the
                    // success message and the commit exception filter.
                    var stillUsed = new HashSet<string>();
                    var switched = new List<CertificateReference>();

                    // the HTTPS management address may stop answering while it restarts its web service, so it is switched last
                    foreach (var reference in inUse.OrderBy(r => r.Setting == ReferenceSetting.HttpsManagement))
                    {
                        log?.Information($"SonicWall: switching {reference.Description} from '{reference.Certificate}' to '{newName}'");
                        // A failed switch does not stop the loop. The other setting is still
                        // switched, and the commit below still saves the import and any switch
                        // that worked.
                        var move = await client.MoveReference(reference, newName, cancellationToken);
                        log?.Debug("{Prefix}: switching {Setting} to '{NewName:l}' {Outcome:l}", LogPrefix, reference.Setting, newName, move.IsSuccess ? "succeeded" : "failed (HTTP " + (int)move.StatusCode + "): " + move.Message);
                        if (move.IsSuccess)
                        {
                            switched.Add(reference);
                        }
                        else
                        {
                            stillUsed.Add(reference.Certificate);
                            results.Add(new ActionResult($"SonicWall: certificate '{newName}' was imported, but {reference.Description} could not be switched to it, so it still uses '{reference.Certificate}': {move.Message}", false));
                        }
                    }

                    try
                    {
                        log?.Debug("{Prefix}: saving changes", LogPrefix);
                        // Saves the import and the switches together. If this fails, the run
                        // returns before deletion, so no previous certificate is removed.
                        var commit = await client.CommitPending(cancellationToken);
                        log?.Debug("{Prefix}: saving changes {Outcome:l}", LogPrefix, commit.IsSuccess ? "succeeded" : "failed (HTTP " + (int)commit.StatusCode + "): " + commit.Message);
                        if (!commit.IsSuccess)
                        {
                            results.Add(new ActionResult($"SonicWall: could not save the changes, so the SonicWall still uses the previous certificate: {commit.Message}", false));
                            return results;
                        }
                    }
                    catch (Exception ex) when (switched.Any(r => r.Setting == ReferenceSetting.HttpsManagement) && (ex is HttpRequestException || (ex is TaskCanceledException && !cancellationToken.IsCancellationRequested)))
                    {
                        // the web server being restarted makes the requests pointing at it fail
                        log?.Debug("{Prefix}: connection closed while saving the HTTPS management certificate switch: {Error:l}", LogPrefix, DebugLog.Describe(ex));
                        results.Add(new ActionResult($"SonicWall: the connection closed while saving the switch of the HTTPS management certificate to '{newName}', which can happen as the firewall restarts its management web server. Check the SonicWall uses '{newName}'. The previous certificate was kept.", false));
                        return results;
                    }

                    // Deletion is reached only after a successful commit, so an old certificate is
                    // never removed while an unsaved setting might still point at it.
                    if (deletePrevious)
                    {
                        // best effort, the new certificate is already in use
                        if (stillUsed.Any())
                        {
                            log?.Debug("{Prefix}: keeping previous certificates still in use: {StillUsed:l}", LogPrefix, string.Join(", ", stillUsed.Select(p => "'" + p + "'")));
                        }

                        // previous was listed before the import, so it never holds the new
                        // certificate.
                        await DeletePrevious(client, previous.Where(p => !stillUsed.Contains(p)).ToList(), results, log, cancellationToken);
                    }

                    // Warnings from DeletePrevious are added with IsSuccess true, so they do not
                    // block the success message. A failed switch does block it.
                    if (!results.Any(r => !r.IsSuccess))
                    {
                        var success = new StringBuilder($"SonicWall: imported certificate '{newName}'");
                        success.Append(switched.Any() ? " and switched " + string.Join(" and ", switched.Select(r => r.Description)) + " to it." : ".");

                        // Usually true on the first deployment. The user must choose the
                        // certificate once by hand, and then later runs find it through the name
                        // pattern.
                        if (!inUse.Any())
                        {
                            success.Append(" Nothing used the previous certificate, so select it where it should be used on the SonicWall, e.g. for HTTPS management or SSL VPN. Later renewals switch those settings automatically.");
                        }

                        results.Add(new ActionResult(success.ToString(), true));
                    }

                    return results;
                }
                finally
                {
                    await client.SignOut();
                }
            }
            catch (SonicOsApiException ex)
            {
                log?.Debug("{Prefix}: {Error:l}", LogPrefix, ex.Message);
                results.Add(new ActionResult("SonicWall: " + ex.Message, false));
                return results;
            }
            catch (HttpRequestException ex)
            {
                log?.Debug("{Prefix}: could not connect to {Address:l}: {Error:l}", LogPrefix, baseAddress, DebugLog.Describe(ex));
                results.Add(new ActionResult($"SonicWall: could not connect to {baseAddress}: {ex.Message}" + NetworkDevice.ConnectionFailureHint(allowInvalidTls, "Allow Untrusted SonicWall Certificate"), false));
                return results;
            }
            catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                log?.Debug("{Prefix}: request to {Address:l} timed out", LogPrefix, baseAddress);
                results.Add(new ActionResult($"SonicWall: request to {baseAddress} timed out.", false));
                return results;
            }
        }

        /// <summary>
        /// Each deletion is tried on its own. A failure becomes a warning with IsSuccess true, so
        /// the deployment still counts as successful. One commit saves all the deletions, and it
        /// runs only when at least one deletion worked.
        /// </summary>
        private static async Task DeletePrevious(SonicOsClient client, List<string> previous, List<ActionResult> results, ILog log, CancellationToken cancellationToken)
        {
            var deleted = 0;
            foreach (var old in previous)
            {
                var delete = await client.DeleteCertificate(old, cancellationToken);
                log?.Debug("{Prefix}: deleting previous certificate '{Name:l}' {Outcome:l}", LogPrefix, old, delete.IsSuccess ? "succeeded" : "failed (HTTP " + (int)delete.StatusCode + "): " + delete.Message);

                if (delete.IsSuccess)
                {
                    deleted++;
                }
                else
                {
                    var message = "SonicWall: could not delete previous certificate '" + old + "': " + delete.Message;
                    log?.Warning(message);
                    results.Add(new ActionResult(message, true) { IsWarning = true });
                }
            }

            if (deleted > 0)
            {
                var commit = await client.CommitPending(cancellationToken);
                log?.Debug("{Prefix}: saving deletion of {Count} previous certificates {Outcome:l}", LogPrefix, deleted, commit.IsSuccess ? "succeeded" : "failed (HTTP " + (int)commit.StatusCode + "): " + commit.Message);
                if (!commit.IsSuccess)
                {
                    var message = "SonicWall: could not save the deletion of the previous certificate: " + commit.Message;
                    log?.Warning(message);
                    results.Add(new ActionResult(message, true) { IsWarning = true });
                }
            }
        }

        /// <summary>
        /// Pairs the name of a certificate with the setting that uses it. Description supplies the
        /// wording for log and result messages.
        /// </summary>
        private sealed record CertificateReference(string Certificate, ReferenceSetting Setting)
        {
            public string Description => Setting == ReferenceSetting.HttpsManagement ? "the HTTPS management certificate" : "the SSL VPN certificate";
        }

        /// <summary>
        /// The only two settings that are read and switched automatically.
        /// </summary>
        private enum ReferenceSetting
        {
            SslVpn,
            HttpsManagement
        }

        /// <summary>
        /// The username is trimmed and must contain something other than whitespace. The password
        /// is used exactly as given and only has to be non-empty, so a password made only of spaces
        /// is accepted.
        /// </summary>
        private static (string username, string password)? GetCredentials(DeploymentTaskExecutionParams execParams)
        {
            if (execParams.Credentials != null &&
                execParams.Credentials.TryGetValue("username", out var username) && !string.IsNullOrWhiteSpace(username) &&
                execParams.Credentials.TryGetValue("password", out var password) && !string.IsNullOrEmpty(password))
            {
                return (username.Trim(), password);
            }

            return null;
        }

        /// <summary>
        /// A missing or unparsable delete_previous counts as true. override_admin and
        /// allow_invalid_tls count as false in that case, because bool.TryParse sets its out value
        /// to false when it fails. bool.TryParse ignores case, so "False" turns deletion off.
        /// </summary>
        private static (string address, Uri baseAddress, string certName, bool deletePrevious, bool overrideAdmin, bool allowInvalidTls) GetSettings(DeploymentTaskExecutionParams execParams)
        {
            var parameters = execParams.Settings.Parameters;

            var address = parameters.FirstOrDefault(c => c.Key == "sonicwall_address")?.Value?.Trim();
            var certName = parameters.FirstOrDefault(c => c.Key == "cert_name")?.Value?.Trim();
            var deletePrevious = !bool.TryParse(parameters.FirstOrDefault(c => c.Key == "delete_previous")?.Value, out var deletePreviousValue) || deletePreviousValue;
            _ = bool.TryParse(parameters.FirstOrDefault(c => c.Key == "override_admin")?.Value, out var overrideAdmin);
            _ = bool.TryParse(parameters.FirstOrDefault(c => c.Key == "allow_invalid_tls")?.Value, out var allowInvalidTls);

            return (address, NetworkDevice.ParseAddress(address), certName, deletePrevious, overrideAdmin, allowInvalidTls);
        }

        private sealed class SonicOsClient(Uri address, string username, string password, bool allowInvalidTls, ILog log) : IDisposable
        {
            private readonly HttpClient _http = NetworkDevice.CreateHttpClient(new Uri(address.GetLeftPart(UriPartial.Authority) + "/api/sonicos/"), allowInvalidTls, new NetworkCredential(username, password), log, LogPrefix);
            /// <summary>
            /// Set only after a successful sign-in, so SignOut makes no request on a session that
            /// never opened.
            /// </summary>
            private bool _signedIn;

            /// <summary>
            /// Sends {"override": true|false}. Any failure that Send does not already throw for is
            /// turned into SonicOsApiException, which aborts Deploy.
            /// </summary>
            public async Task SignIn(bool overrideAdmin, CancellationToken cancellationToken)
            {
                var result = await Send(HttpMethod.Post, "auth", Json(new JsonObject { ["override"] = overrideAdmin }), cancellationToken);
                if (!result.IsSuccess)
                {
                    throw new SonicOsApiException("could not sign in: " + result.Message + ". Check the SonicWall Address, and that the SonicOS API is enabled.");
                }

                _signedIn = true;
            }

            /// <summary>
            /// Uses CancellationToken.None and swallows every exception, so ending the session
            /// still runs after a cancellation or error and never hides the original outcome.
            /// </summary>
            public async Task SignOut()
            {
                if (!_signedIn)
                {
                    return;
                }

                try
                {
                    await Send(HttpMethod.Delete, "auth", null, CancellationToken.None);
                }
                catch (Exception ex)
                {
                    log?.Debug("{Prefix}: sign out failed: {Error:l}", LogPrefix, DebugLog.Describe(ex));
                }
            }

            /// <summary>
            /// On the first failure it tries start-management once, ignores that result, and asks
            /// for config mode again. Only the second config-mode result decides whether this
            /// throws.
            /// </summary>
            public async Task EnterConfigMode(CancellationToken cancellationToken)
            {
                var result = await Send(HttpMethod.Post, "config-mode", null, cancellationToken);
                if (!result.IsSuccess)
                {
                    // a management session is required first on some firewalls
                    log?.Debug("{Prefix}: could not enter config mode (HTTP {Status}: {Message:l}), starting a management session first", LogPrefix, (int)result.StatusCode, result.Message);
                    await Send(HttpMethod.Post, "start-management", null, cancellationToken);

                    result = await Send(HttpMethod.Post, "config-mode", null, cancellationToken);
                }

                if (!result.IsSuccess)
                {
                    throw new SonicOsApiException("could not start making changes: " + result.Message + ". If another administrator is managing the SonicWall, enable Take Over Management, or try again later.");
                }
            }

            /// <summary>
            /// Names come from a recursive search of the reporting response, not from a fixed path.
            /// </summary>
            public async Task<List<string>> ListCertificates(CancellationToken cancellationToken)
            {
                var list = await Send(HttpMethod.Get, "reporting/certificates", null, cancellationToken);
                if (!list.IsSuccess)
                {
                    throw new SonicOsApiException("could not list certificates: " + list.Message);
                }

                return CertificateNames(list.Body).ToList();
            }

            /// <summary>
            /// Reading the management settings is required and throws on failure. The SSL VPN read
            /// is optional: a failed result, such as a 404 from Send, just means no SSL VPN
            /// reference is added.
            /// </summary>
            public async Task<List<CertificateReference>> FindReferences(CancellationToken cancellationToken)
            {
                var references = new List<CertificateReference>();

                var management = await Send(HttpMethod.Get, "administration/global", null, cancellationToken);
                if (!management.IsSuccess)
                {
                    throw new SonicOsApiException("could not read the HTTPS management settings: " + management.Message);
                }

                // Each ?. gives null when a level is missing, so a device that shows no management
                // certificate adds no reference.
                var name = management.Body?["administration"]?["web_management"]?["certificate"]?["name"]?.ToString();
                if (name != null)
                {
                    references.Add(new CertificateReference(name, ReferenceSetting.HttpsManagement));
                }

                var vpn = await Send(HttpMethod.Get, "ssl-vpn/server/base", null, cancellationToken);
                if (vpn.IsSuccess)
                {
                    name = vpn.Body?["ssl_vpn"]?["server"]?["certificate"]?["name"]?.ToString();
                    if (name != null)
                    {
                        references.Add(new CertificateReference(name, ReferenceSetting.SslVpn));
                    }
                }

                // IPsec VPN policies can use the certificate, but they are set on specific tunnel interfaces and policies, so these are not changed automatically.

                return references;
            }

            /// <summary>
            /// Sends only the nested certificate name inside the setting's section, leaving that
            /// section's other fields out of the request body.
            /// </summary>
            public Task<SonicOsResult> MoveReference(CertificateReference reference, string newName, CancellationToken cancellationToken)
            {
                var certificate = new JsonObject { ["certificate"] = new JsonObject { ["name"] = newName } };

                return reference.Setting == ReferenceSetting.HttpsManagement
                    ? Send(HttpMethod.Put, "administration/global", Json(new JsonObject { ["administration"] = new JsonObject { ["web_management"] = certificate } }), cancellationToken)
                    : Send(HttpMethod.Put, "ssl-vpn/server/base", Json(new JsonObject { ["ssl_vpn"] = new JsonObject { ["server"] = certificate } }), cancellationToken);
            }

            /// <summary>
            /// 16 random bytes become a 32-character hex password. It is plain ASCII for the form
            /// field and has no characters that need escaping in the older URL form. A new password
            /// is made for each import.
            /// </summary>
            public async Task<SonicOsResult> ImportCertificate(string name, DeviceCertificate cert, CancellationToken cancellationToken)
            {
                // SonicOS only imports key pairs as password protected PKCS#12
                var password = Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(16));
                var pfx = ExportPkcs12(cert, password);

                // The newer form carries the password as field certPasswd and the PKCS#12 file as
                // certificate.exp.
                using var content = NetworkDevice.MultipartForm(("certPasswd", null, Encoding.ASCII.GetBytes(password)), ("certificate.exp", name + ".p12", pfx));

                // 7.3 and above sends the password in the form data, earlier versions as a path argument.
                var result = await Send(HttpMethod.Put, "import/certificates/cert-key-pair/name/" + name, content, cancellationToken);
                // Send returns 404 and 405 as results instead of throwing, which is what lets this
                // fallback happen.
                if (result.StatusCode == HttpStatusCode.NotFound || result.StatusCode == HttpStatusCode.MethodNotAllowed)
                {
                    log?.Debug("{Prefix}: import endpoint returned HTTP {Status}, using the import for SonicOS before 7.3", LogPrefix, (int)result.StatusCode);

                    using var legacy = NetworkDevice.MultipartForm(("file", name + ".p12", pfx));
                    result = await Send(HttpMethod.Put, "import/certificates/cert-key-pair/name/" + name + "/password/" + password, legacy, cancellationToken);
                }

                return result;
            }

            /// <summary>
            /// The name is escaped because it is placed in the URL path.
            /// </summary>
            public Task<SonicOsResult> DeleteCertificate(string name, CancellationToken cancellationToken) => Send(HttpMethod.Delete, "certificates/name/" + Uri.EscapeDataString(name), null, cancellationToken);

            /// <summary>
            /// If the pending GET fails, for example with 404, the POST is still tried. When it
            /// succeeds with nothing but "status", that GET result is returned as a success without
            /// posting.
            /// </summary>
            public async Task<SonicOsResult> CommitPending(CancellationToken cancellationToken)
            {
                // nothing to save if nothing pending, which avoids any error if they are saved elsewhere
                var pending = await Send(HttpMethod.Get, "config/pending", null, cancellationToken);
                if (pending.IsSuccess && pending.Body is JsonObject entries && !entries.Any(c => c.Key != "status"))
                {
                    log?.Debug("{Prefix}: no pending changes to commit", LogPrefix);
                    return pending;
                }

                log?.Debug("{Prefix}: committing pending changes{Sections:l}", LogPrefix, pending.Body is JsonObject e ? ": " + string.Join(", ", e.Where(c => c.Key != "status").Select(c => c.Key)) : "");
                return await Send(HttpMethod.Post, "config/pending", null, cancellationToken);
            }

            /// <summary>
            /// The leaf comes first in the collection, followed by the intermediates in the order
            /// they appear in cert.Intermediates, encrypted with TripleDES and SHA-1 PBE under the
            /// given password.
            /// </summary>
            private static byte[] ExportPkcs12(DeviceCertificate cert, string password)
            {
                using var leaf = System.Security.Cryptography.X509Certificates.X509Certificate2.CreateFromPem(cert.CertPem.AsSpan(), cert.KeyPem.AsSpan());
                var chain = new System.Security.Cryptography.X509Certificates.X509Certificate2Collection(leaf);

                foreach (var intermediate in cert.Intermediates)
                {
                    chain.Add(System.Security.Cryptography.X509Certificates.X509Certificate2.CreateFromPem(intermediate.Pem.AsSpan()));
                }

                try
                {
                    return chain.ExportPkcs12(System.Security.Cryptography.X509Certificates.Pkcs12ExportPbeParameters.Pkcs12TripleDesSha1, password);
                }
                finally
                {
                    // only disposes the intermediates, the leaf is disposed by its using declaration
                    foreach (var c in chain.Skip(1)) c.Dispose();
                }
            }

            /// <summary>
            /// Walks the JSON recursively and yields each scalar value under any key named
            /// "certificate"; an object under that key is searched further. For example,
            /// {"certificates":[{"certificate":"a"},{"certificate":"b"}]} yields "a" and "b". The
            /// result is lazy until ListCertificates calls ToList.
            /// </summary>
            private static IEnumerable<string> CertificateNames(JsonNode node)
            {
                switch (node)
                {
                    case JsonArray array:
                        return array.SelectMany(CertificateNames);
                    case JsonObject obj:
                        return obj.SelectMany(p => p.Key == "certificate" && p.Value is JsonValue v ? (IEnumerable<string>)[v.ToString()] : CertificateNames(p.Value));
                    default:
                        return Enumerable.Empty<string>();
                }
            }

            /// <summary>
            /// Serializes the object as a UTF-8 application/json body for the PUT and POST calls.
            /// </summary>
            private static StringContent Json(JsonObject body) => new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json");

            /// <summary>
            /// Returns a SonicOsResult for ordinary failures. It throws SonicOsApiException for
            /// denied access and for responses that are not JSON, except 404 and 405. Errors from
            /// HttpClient itself pass through to Deploy.
            /// </summary>
            private async Task<SonicOsResult> Send(HttpMethod method, string path, HttpContent content, CancellationToken cancellationToken)
            {
                // the certificate import puts its password in the URL, which must not reach the logs
                var passwordAt = path.IndexOf("/password/", StringComparison.Ordinal);
                var shownPath = passwordAt < 0 ? path : path.Substring(0, passwordAt) + "/password/***";

                using var request = new HttpRequestMessage(method, path) { Content = content };
                request.Headers.Accept.ParseAdd("application/json");

                // HttpClient puts the whole address in its own log messages, which (for the import) is the same secret
                if (passwordAt >= 0)
                {
                    // Only requests that carry the password get the masked address attached, so
                    // their logged URL leaves the secret out.
                    DebugLog.WithLoggedUrl(request, new Uri(_http.BaseAddress, shownPath).ToString());
                }

                using var response = await _http.SendAsync(request, cancellationToken);
                var text = await response.Content.ReadAsStringAsync(cancellationToken);

                JsonNode body = null;
                try
                {
                    body = string.IsNullOrWhiteSpace(text) ? null : JsonNode.Parse(text);
                }
                catch (JsonException ex)
                {
                    // e.g. an HTML login page or a proxy error; the contents are kept out of the log
                    log?.Debug("{Prefix}: response to '{Path:l}' is not JSON ({ContentType:l}, {Length} characters): {Error:l}", LogPrefix, shownPath, response.Content.Headers.ContentType?.ToString() ?? "no content type", text.Length, ex.Message);
                }

                // The API's explanations sit in the array status.info. If it is missing, an empty
                // array gives no messages.
                var info = (body as JsonObject)?["status"]?["info"] as JsonArray ?? new JsonArray();

                var messages = info
                    .Select(i => i?["message"]?.ToString()?.Trim().TrimEnd('.'))
                    .Where(m => !string.IsNullOrEmpty(m))
                    .ToList();

                // Trailing dots are removed so callers can add their own punctuation. Infos
                // "Invalid name." and "Failed" give "Invalid name; Failed", and no infos give, for
                // example, "HTTP 500".
                var message = messages.Any() ? string.Join("; ", messages) : $"HTTP {(int)response.StatusCode}";

                // Denied access always throws, whatever the endpoint, because retrying or falling
                // back cannot help with wrong credentials.
                if (response.StatusCode == HttpStatusCode.Unauthorized || response.StatusCode == HttpStatusCode.Forbidden)
                {
                    throw new SonicOsApiException("access denied (" + message + "). Check the username and password, that the SonicOS API is enabled with RFC-7616 HTTP Digest or HTTP Basic authentication, and that the user is an administrator.");
                }

                // Catches an error with an empty or non-JSON body, and a success whose text is not
                // JSON. A success with an empty body passes through as success with a null Body.
                if (body == null && (!response.IsSuccessStatusCode || !string.IsNullOrWhiteSpace(text)))
                {
                    // the endpoint does not exist, e.g. on an older SonicOS version
                    if (response.StatusCode == HttpStatusCode.NotFound || response.StatusCode == HttpStatusCode.MethodNotAllowed)
                    {
                        // Returned rather than thrown so callers such as ImportCertificate,
                        // EnterConfigMode and FindReferences can fall back or skip.
                        return new SonicOsResult(false, response.StatusCode, message, null);
                    }

                    throw new SonicOsApiException($"unexpected response to '{shownPath}' (HTTP {(int)response.StatusCode}). Check the SonicWall Address is the management address, including the management HTTPS port.");
                }

                // A failure is counted only when status.success is explicitly the boolean false. A
                // missing or non-boolean success value leaves the decision to the HTTP status.
                var failed = (body as JsonObject)?["status"]?["success"] is JsonValue status && status.TryGetValue<bool>(out var success) && !success;

                if (failed && response.IsSuccessStatusCode)
                {
                    log?.Debug("{Prefix}: {Method} '{Path:l}' failed: {Message:l}", LogPrefix, method, shownPath, message);
                }

                return new SonicOsResult(response.IsSuccessStatusCode && !failed, response.StatusCode, message, body);
            }

            /// <summary>
            /// Disposing the client disposes its HttpClient. Deploy signs out before this runs.
            /// </summary>
            public void Dispose() => _http.Dispose();
        }
        /// <summary>
        /// Body is null when the response was empty, or when it was a 404 or 405 that was not JSON.
        /// </summary>
        private sealed record SonicOsResult(bool IsSuccess, HttpStatusCode StatusCode, string Message, JsonNode Body);

        /// <summary>
        /// Carries messages meant for the user. Deploy catches it and reports it after a
        /// "SonicWall: " prefix.
        /// </summary>
        private sealed class SonicOsApiException : Exception
        {
            public SonicOsApiException(string message) : base(message) { }
        }
    }
}
