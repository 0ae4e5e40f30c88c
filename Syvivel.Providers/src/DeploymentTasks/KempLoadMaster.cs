/*
 * Deploys an issued certificate and its key to a Kemp LoadMaster over the LoadMaster's HTTP API,
 * adding any missing intermediate CA certificates first. Execute runs Validate first and calls
 * Deploy with apply true only on a non-preview run where every validation result succeeded. On a
 * preview run, Validate itself calls Deploy with apply false, which sends the read-only list
 * requests and reports what would change. Deploy reads its settings through GetSettings, picks a
 * credential through SignIn, and drives a LoadMasterClient that builds command URIs and turns each
 * XML reply into success, error text and document. Deploy catches API errors, connection failures
 * and timeouts and returns them as failed results.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;
using Syvivel.Models;
using Syvivel.Models.Config;
using Syvivel.Models.Providers;
using Syvivel.Providers.Deployment.Core.Shared;

namespace Syvivel.Providers.DeploymentTasks
{
    /// <summary>
    /// Deploy a certificate to a Kemp LoadMaster using its management API.
    /// </summary>
    public class KempLoadMaster : IDeploymentTaskProvider
    {
        /// <summary>
        /// Passed as the Prefix value of structured log messages and handed to the NetworkDevice
        /// helpers.
        /// </summary>
        private const string LogPrefix = "Kemp LoadMaster";

        private static readonly Regex ValidCertName = new(@"^[A-Za-z0-9._-]{1,128}$", RegexOptions.Compiled);

        /// <summary>
        /// Words the LoadMaster reserves, so must not appear in a certificate name.
        /// </summary>
        private static readonly string[] ReservedCertNameWords = { "ident", "cfile", "kfile", "ffile", "replace", "password" };

        /// <summary>
        /// The parameter keys here must match the ones GetSettings looks up, and the "false"
        /// default for allow_invalid_tls parses to false there.
        /// </summary>
        public static DeploymentProviderDefinition Definition { get; } = new DeploymentProviderDefinition
        {
            Id = "Syvivel.Providers.DeploymentTasks.KempLoadMaster",
            Title = "Deploy to Kemp LoadMaster",
            ProviderCategoryId = "load-balancers",
            Icon = "progress",
            IsExperimental = false,
            UsageType = DeploymentProviderUsage.PostRequest,
            SupportedContexts = DeploymentContextType.ExternalCredential,
            ExternalCredentialType = "ExternalAuth.Kemp.LoadMaster",
            RequiresManagementHub = true,
            Description = "Add or replace a named SSL certificate on a Progress Kemp LoadMaster using its API. Virtual Services using the certificate pick up the new one automatically.",
            ProviderParameters = new List<ProviderParameter> {
                new ProviderParameter { Key = "lm_address", Name = "LoadMaster Address", IsRequired = true, IsCredential = false, Type = OptionType.String, Description = "Management address, e.g. https://192.168.1.10 or https://lm.example.com:8443" },
                new ProviderParameter { Key = "cert_name", Name = "Certificate Name", IsRequired = true, IsCredential = false, Type = OptionType.String, Description = "Name of the certificate on the LoadMaster, e.g. www.example.com. An existing certificate with this name is replaced." },
                new ProviderParameter { Key = "allow_invalid_tls", Name = "Allow Untrusted LoadMaster Certificate", IsRequired = false, IsCredential = false, Type = OptionType.Boolean, Value = "false", Description = "Connect even if the LoadMaster management certificate is not trusted (e.g. the default self-signed certificate)." }
            }
        };

        /// <summary>
        /// A definition passed in by the caller wins, and the static one is the fallback.
        /// </summary>
        public DeploymentProviderDefinition GetDefinition(DeploymentProviderDefinition currentDefinition = null) => currentDefinition ?? Definition;

        public async Task<List<ActionResult>> Execute(DeploymentTaskExecutionParams execParams)
        {
            // For a preview, Validate has already run the preview Deploy, so these results include
            // its outcome.
            var results = await Validate(execParams);

            // Any failed validation stops the run before a request that changes the LoadMaster can
            // be sent.
            if (execParams.IsPreviewOnly || results.Any(r => !r.IsSuccess))
            {
                return results;
            }

            // Reached only for a real run with no failed validation, so apply true is allowed to
            // post certificates.
            return await Deploy(execParams, apply: true);
        }

        public async Task<List<ActionResult>> Validate(DeploymentTaskExecutionParams execParams)
        {
            var results = new List<ActionResult>();

            // Only the address and the certificate name are checked here; the parsed uri and the
            // TLS flag are not used by validation.
            var (address, uri, certName, allowInvalidTls) = GetSettings(execParams);

            // Receives the shared results list, so address problems are reported alongside the
            // checks below.
            NetworkDevice.ValidateAddress(address, "LoadMaster Address", results);

            // The name checks are chained, so only the first failing one is reported: "my cert"
            // fails the pattern and is never tested against the reserved words.
            if (string.IsNullOrWhiteSpace(certName))
            {
                results.Add(new ActionResult("Certificate Name is required.", false));
            }
            else if (!ValidCertName.IsMatch(certName))
            {
                results.Add(new ActionResult("Certificate Name may only contain letters, numbers, '.', '-' and '_'.", false));
            }
            else if (ReservedCertNameWords.Any(w => certName.Contains(w, System.StringComparison.OrdinalIgnoreCase)))
            {
                // Contains with OrdinalIgnoreCase matches substrings, so "Identity.example.com" is
                // rejected because it contains "ident", and so is any name containing "passwords".
                results.Add(new ActionResult("Certificate Name cannot contain any of the words the LoadMaster reserves: " + string.Join(", ", ReservedCertNameWords) + ".", false));
            }

            // Deploy makes the same FromCredentials call, so passing this check means Deploy gets
            // a non-null SignIn.
            if (SignIn.FromCredentials(execParams.Credentials) == null)
            {
                results.Add(new ActionResult("A Kemp LoadMaster API credential with an API key, or a username and password, is required.", false));
            }

            // The preview Deploy runs only when every earlier check passed, so an invalid name or
            // a missing credential never leads to a network request.
            if (execParams.IsPreviewOnly)
            {
                if (!results.Any(r => !r.IsSuccess))
                {
                    results.AddRange(await Deploy(execParams, apply: false));
                }
            }

            return results;
        }

        /// <summary>
        /// With apply false, it lists what is on the LoadMaster and returns a description of the
        /// planned change; with apply true, it posts missing intermediates and then adds or
        /// replaces the named certificate.
        /// </summary>
        private static async Task<List<ActionResult>> Deploy(DeploymentTaskExecutionParams execParams, bool apply)
        {
            var results = new List<ActionResult>();

            var (address, uri, certName, allowInvalidTls) = GetSettings(execParams);
            var log = execParams.Log;
            var cancellationToken = execParams.CancellationToken;

            // A successful load with a null Result means no certificate has been issued yet, which
            // a preview still accepts.
            var certResult = await NetworkDevice.LoadCertificate(execParams);

            if (!certResult.IsSuccess)
            {
                results.Add(new ActionResult(certResult.Message, false));
                return results;
            }

            var hasCertificate = certResult.Result != null;

            log?.Debug("{Prefix}: {Mode:l} to {Address:l}, certificate name '{CertName:l}', allow untrusted LoadMaster certificate: {AllowInvalidTls}", LogPrefix, apply ? "deploying" : "previewing", uri, certName, allowInvalidTls);

            NetworkDevice.LogCertificate(log, LogPrefix, certResult.Result);

            // A preview without a certificate goes on to report whether the name exists; a real
            // run cannot continue.
            if (!hasCertificate && apply)
            {
                results.Add(new ActionResult("No certificate to deploy.", false));
                return results;
            }

            // Key PEM first, then certificate PEM, sent together as the addcert body; it is null
            // only in the no-certificate preview case, which never posts.
            var certAndKeyPem = hasCertificate ? certResult.Result.KeyPem + certResult.Result.CertPem : null;
            // Each intermediate is named "syvivel-ca-" plus its thumbprint, so the same CA gets
            // the same name on every run and is then found as existing; a thumbprint AB12 gives
            // "syvivel-ca-AB12".
            var intermediates = (certResult.Result?.Intermediates ?? new List<DeviceCaCertificate>())
                .Select(i => (Name: "syvivel-ca-" + i.Thumbprint, i.Subject, i.Pem)).ToList();

            // Cannot be null here, because Validate rejects a missing credential before Deploy is
            // reached.
            var signIn = SignIn.FromCredentials(execParams.Credentials);
            // Created outside the try so that the finally block can dispose it on every exit path.
            var client = new LoadMasterClient(uri, signIn, allowInvalidTls, log);

            try
            {
                log?.Debug("{Prefix}: signing in using {SignIn:l}", LogPrefix, signIn.Description);

                // Both lists are fetched even for a preview, so a preview also exercises the
                // address and the credential; a failed list throws LoadMasterApiException, which
                // is caught below.
                var existingCerts = await client.ListNames("listcert", cancellationToken);
                var existingIntermediates = await client.ListNames("listintermediate", cancellationToken);
                var replace = existingCerts.Contains(certName, System.StringComparer.OrdinalIgnoreCase);
                var missingIntermediates = intermediates.Where(i => !existingIntermediates.Contains(i.Name, System.StringComparer.OrdinalIgnoreCase)).ToList();

                log?.Debug("{Prefix}: found {Count} certificates, '{CertName:l}' {Decision:l}", LogPrefix, existingCerts.Count, certName, replace ? "exists and will be replaced" : "not found and will be added");
                log?.Debug("{Prefix}: found {Count} intermediate certificates, missing: {Missing:l}", LogPrefix, existingIntermediates.Count, missingIntermediates.Any() ? string.Join(", ", missingIntermediates.Select(i => $"'{i.Subject}' ({i.Name})")) : "none");

                // A preview returns a single successful result and never reaches the posts below.
                if (!apply)
                {
                    var message = new StringBuilder($"Signed in to LoadMaster {uri} using {signIn.Description}. ");

                    if (!hasCertificate)
                    {
                        message.Append($"No certificate has been issued yet; certificate '{certName}' {(replace ? "exists and would be replaced" : "would be added")}.");
                    }
                    else
                    {
                        message.Append(replace ? $"Would replace certificate '{certName}'" : $"Would add new certificate '{certName}'");
                        if (missingIntermediates.Any())
                        {
                            message.Append($" and add {missingIntermediates.Count} intermediate certificate(s): {string.Join(", ", missingIntermediates.Select(i => i.Subject))}");
                        }
                        message.Append('.');
                    }

                    results.Add(new ActionResult(message.ToString(), true));
                    return results;
                }

                // A failed intermediate is recorded as a successful warning rather than a failure,
                // so the main certificate is still deployed.
                foreach (var intermediate in missingIntermediates)
                {
                    log?.Information($"Kemp LoadMaster: adding intermediate certificate {intermediate.Subject} as '{intermediate.Name}'");

                    var response = await client.Post("addintermediate", new Dictionary<string, string> { { "cert", intermediate.Name } }, intermediate.Pem, cancellationToken);
                    log?.Debug("{Prefix}: adding intermediate certificate '{Name:l}' {Outcome:l}", LogPrefix, intermediate.Name, response.Success ? "succeeded" : "failed: " + response.Error);

                    if (!response.Success)
                    {
                        var failureReason = $"Kemp LoadMaster: could not add intermediate certificate {intermediate.Subject}: {response.Error}";
                        log?.Warning(failureReason);
                        results.Add(new ActionResult(failureReason, true) { IsWarning = true });
                    }
                }

                log?.Information($"Kemp LoadMaster: {(replace ? "replacing" : "adding")} certificate '{certName}' on {uri}");

                // The replace flag is sent as "1" or "0" from the listing above; adding with "0"
                // under a name that already exists is left for the LoadMaster to reject.
                var addResponse = await client.Post("addcert", new Dictionary<string, string> { { "cert", certName }, { "replace", replace ? "1" : "0" } }, certAndKeyPem, cancellationToken);
                log?.Debug("{Prefix}: {Action:l} certificate '{CertName:l}' {Outcome:l}", LogPrefix, replace ? "replacing" : "adding", certName, addResponse.Success ? "succeeded" : "failed: " + addResponse.Error);

                // A failure here ends the run with a failed result; any intermediates already
                // added are not removed.
                if (!addResponse.Success)
                {
                    results.Add(new ActionResult($"Kemp LoadMaster: failed to {(replace ? "replace" : "add")} certificate '{certName}': {addResponse.Error}", false));
                    return results;
                }

                // Trim drops the trailing space left when replacing, because the advice text is
                // then empty: "certificate 'x' replaced. " becomes "certificate 'x' replaced.".
                results.Add(new ActionResult($"Kemp LoadMaster: certificate '{certName}' {(replace ? "replaced" : "added")}. {(replace ? "" : "Assign it to the required Virtual Services on the LoadMaster.")}".Trim(), true));
                return results;
            }
            catch (LoadMasterApiException apiEx)
            {
                // The message was built in ListNames or ReadResult with user-facing guidance, so
                // it is passed on after a "Kemp LoadMaster: " prefix.
                log?.Debug("{Prefix}: {Error:l}", LogPrefix, apiEx.Message);
                results.Add(new ActionResult("Kemp LoadMaster: " + apiEx.Message, false));
                return results;
            }
            catch (HttpRequestException httpEx)
            {
                // ConnectionFailureHint receives the TLS flag and the setting's title so that it
                // can shape the advice appended to the message.
                log?.Debug("{Prefix}: could not connect to {Address:l}: {Error:l}", LogPrefix, uri, DebugLog.Describe(httpEx));
                results.Add(new ActionResult($"Kemp LoadMaster: could not connect to {uri}: {httpEx.Message}" + NetworkDevice.ConnectionFailureHint(allowInvalidTls, "Allow Untrusted LoadMaster Certificate"), false));
                return results;
            }
            catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                // The filter lets a cancellation requested by the caller propagate, so any other
                // TaskCanceledException is treated as a request timeout.
                log?.Debug("{Prefix}: request to {Address:l} timed out", LogPrefix, uri);
                results.Add(new ActionResult($"Kemp LoadMaster: request to {uri} timed out.", false));
                return results;
            }
            finally
            {
                client?.Dispose();
            }
        }

        /// <summary>
        /// Values are trimmed, and a missing parameter yields null rather than throwing.
        /// </summary>
        private static (string address, System.Uri uri, string certName, bool allowInvalidTls) GetSettings(DeploymentTaskExecutionParams execParams)
        {
            var parameters = execParams.Settings.Parameters;

            var address = parameters.FirstOrDefault(c => c.Key == "lm_address")?.Value?.Trim();
            var certName = parameters.FirstOrDefault(c => c.Key == "cert_name")?.Value?.Trim();

            // A missing or unparsable value leaves allowInvalidTls false, so untrusted
            // certificates are refused by default.
            _ = bool.TryParse(parameters.FirstOrDefault(c => c.Key == "allow_invalid_tls")?.Value, out var allowInvalidTls);

            // The raw address is kept for ValidateAddress, and the parsed uri is used for requests
            // and messages.
            return (address, NetworkDevice.ParseAddress(address), certName, allowInvalidTls);
        }

        /// <summary>
        /// Holds either an API key or a username and password, never both, as FromCredentials
        /// builds it.
        /// </summary>
        private sealed class SignIn
        {
            public string ApiKey { get; private init; }

            public string Username { get; private init; }

            public string Password { get; private init; }

            public bool UsesApiKey => ApiKey != null;

            public string Description => UsesApiKey ? "an API key" : "user '" + Username + "'";

            public static SignIn FromCredentials(Dictionary<string, string> credentials)
            {
                // Returns a trimmed, non-blank value or null, including when the dictionary itself
                // is null.
                string value(string key) => credentials != null && credentials.TryGetValue(key, out var v) && !string.IsNullOrWhiteSpace(v) ? v.Trim() : null;

                // An API key takes precedence, so a credential holding a key and a username and
                // password signs in with the key.
                var apiKey = value("api_key");

                if (apiKey != null)
                {
                    return new SignIn { ApiKey = apiKey };
                }

                var username = value("username");

                // Only checked once a username was found, so credentials is non-null here; the
                // password is neither trimmed nor required to be non-blank, so surrounding spaces
                // are kept.
                if (username != null && credentials.TryGetValue("password", out var password) && !string.IsNullOrEmpty(password))
                {
                    return new SignIn { Username = username, Password = password };
                }

                // Null tells Validate that no usable credential was supplied.
                return null;
            }
        }

        /// <summary>
        /// Carries a user-facing message from the client up to the catch block in Deploy, which
        /// turns it into a failed result.
        /// </summary>
        private sealed class LoadMasterApiException : System.Exception
        {
            public LoadMasterApiException(string message) : base(message) { }
        }

        private sealed class LoadMasterClient : System.IDisposable
        {
            private readonly HttpClient _http;
            private readonly SignIn _signIn;
            private readonly ILog _log;

            public LoadMasterClient(System.Uri address, SignIn signIn, bool allowInvalidTls, ILog log)
            {
                _signIn = signIn;
                _log = log;

                _http = NetworkDevice.CreateHttpClient(new System.Uri(address.GetLeftPart(System.UriPartial.Authority) + "/access/"), allowInvalidTls, null, log, LogPrefix);

                if (!signIn.UsesApiKey)
                {
                    // Basic credentials are set once on the client for every request; with an API
                    // key the header stays unset, and GetRequestUri adds the key to each query
                    // instead.
                    _http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", System.Convert.ToBase64String(Encoding.UTF8.GetBytes(signIn.Username + ":" + signIn.Password)));
                }
            }

            /// <summary>
            /// The names currently held by a certificate store, or raises if the store could not be read.
            /// </summary>
            public async Task<List<string>> ListNames(string command, CancellationToken cancellationToken)
            {
                // List commands take no query of their own, so the URI carries at most the API
                // key.
                using var response = await _http.GetAsync(GetRequestUri(command, null), cancellationToken);

                // Access denied and non-Response replies throw inside ReadResult, and this check
                // handles a well-formed reply whose code is not "ok".
                var result = await ReadResult(command, response);

                if (!result.Success)
                {
                    throw new LoadMasterApiException(result.Error);
                }

                // Collects the name of every cert element at any depth and skips empty names, so
                // an empty store gives an empty list.
                return result.Document?.Descendants("cert").Select(c => c.Element("name")?.Value).Where(n => !string.IsNullOrEmpty(n)).ToList() ?? new List<string>();
            }

            public async Task<(bool Success, string Error, XDocument Document)> Post(string command, Dictionary<string, string> query, string body, CancellationToken cancellationToken)
            {
                // The body is PEM text, sent as raw ASCII bytes without a content type.
                using var content = new ByteArrayContent(Encoding.ASCII.GetBytes(body));

                using var response = await _http.PostAsync(GetRequestUri(command, query), content, cancellationToken);

                // ReadResult throws for denied or malformed replies, while any other API failure
                // comes back with Success false and an error message.
                return await ReadResult(command, response);
            }

            /// <summary>
            /// The API key is carried in the query string; a username and password use the Basic auth header instead.
            /// </summary>
            private string GetRequestUri(string command, Dictionary<string, string> query)
            {
                // The API key, when used, goes first, ahead of the command's own query values.
                var parameters = new List<KeyValuePair<string, string>>();

                if (_signIn.UsesApiKey)
                {
                    parameters.Add(new KeyValuePair<string, string>("apikey", _signIn.ApiKey));
                }

                parameters.AddRange(query ?? new Dictionary<string, string>());

                // With nothing to add, the bare command is returned, as for listing with Basic
                // auth.
                if (!parameters.Any())
                {
                    return command;
                }

                return command + "?" + string.Join("&", parameters.Select(q => System.Uri.EscapeDataString(q.Key) + "=" + System.Uri.EscapeDataString(q.Value)));
            }

            private async Task<(bool Success, string Error, XDocument Document)> ReadResult(string command, HttpResponseMessage response)
            {
                // The body is read for every status, and a parse failure only leaves document
                // null; that null is reported below as an unexpected response unless access was
                // denied.
                var body = await response.Content.ReadAsStringAsync();

                XDocument document = null;

                try
                {
                    document = XDocument.Parse(body);
                }
                catch (XmlException xmlEx)
                {
                    _log?.Debug("{Prefix}: response to '{Command:l}' is not XML ({ContentType:l}, {Length} characters): {Error:l}", LogPrefix, command, response.Content.Headers.ContentType?.ToString() ?? "no content type", body.Length, xmlEx.Message);
                }

                var root = document?.Root;
                var error = root?.Element("Error")?.Value?.Trim();

                // Checked before the document shape, so a 401 or 403 gives the credential advice
                // even when the body is not XML.
                if (response.StatusCode == HttpStatusCode.Unauthorized || response.StatusCode == HttpStatusCode.Forbidden)
                {
                    var credential = _signIn.UsesApiKey ? "the API key" : "the username and password";
                    throw new LoadMasterApiException($"access denied ({(int)response.StatusCode}{(string.IsNullOrEmpty(error) ? "" : ": " + error)}). Check {credential}, that the user can manage certificates, and that the API interface is enabled (Certificates & Security > Remote Access).");
                }

                // A missing or differently named root suggests that the address is not the
                // LoadMaster API, for example a login page.
                if (root == null || root.Name.LocalName != "Response")
                {
                    throw new LoadMasterApiException($"unexpected response to '{command}' (HTTP {(int)response.StatusCode}). Check the LoadMaster Address and that the API interface is enabled (Certificates & Security > Remote Access).");
                }

                // Success is decided by the root's code attribute equalling "ok", compared
                // case-insensitively, and not by the HTTP status.
                if (string.Equals((string)root.Attribute("code"), "ok", System.StringComparison.OrdinalIgnoreCase))
                {
                    return (true, root.Element("Success")?.Value, document);
                }

                _log?.Debug("{Prefix}: '{Command:l}' returned stat {Stat:l}, code {Code:l}: {Error:l}", LogPrefix, command, (string)root.Attribute("stat") ?? "(none)", (string)root.Attribute("code") ?? "(none)", string.IsNullOrWhiteSpace(error) ? "(no error message)" : error);

                // Without an Error element the message falls back to the command and status, for
                // example "'addcert' failed (HTTP 200)".
                return (false, string.IsNullOrWhiteSpace(error) ? $"'{command}' failed (HTTP {(int)response.StatusCode})" : error, document);
            }

            public void Dispose() => _http.Dispose();
        }
    }
}
