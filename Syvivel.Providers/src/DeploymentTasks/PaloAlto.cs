/*
 * Deploys a certificate with its private key to a Palo Alto Networks firewall through the PAN-OS
 * XML API, then commits it. Execute always runs Validate first, and Validate checks the settings
 * and credentials, calling Deploy in read-only mode only when previewing and nothing has failed.
 * Deploy signs in through PanOsClient, compares the running certificate's thumbprint with the new
 * one, and skips the import when they match. Otherwise it imports the key pair, then commits only
 * this administrator's changes and polls the commit job until it finishes, fails or runs out of
 * time. Every outcome is returned as a list of ActionResult rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using Syvivel.Models.Config;
using Syvivel.Models.Providers;
using Syvivel.Providers.Deployment.Core.Shared;

namespace Syvivel.Providers.DeploymentTasks
{
    /// <summary>
    /// Deploy a certificate to a Palo Alto Networks firewall, using its XML API.
    /// </summary>
    public class PaloAlto : IDeploymentTaskProvider
    {
        /// <summary>
        /// Placed at the start of every debug line written by this provider and its client, so the
        /// firewall's entries can be told apart in a shared log.
        /// </summary>
        private const string LogPrefix = "Palo Alto";
        private static readonly Regex ValidName = new("^[A-Za-z0-9_][A-Za-z0-9_.-]{0,62}$", RegexOptions.Compiled);
        /// <summary>
        /// Case-sensitive: "vsys1" and "vsys255" match, while "VSYS1", "vsys" and "vsys1000" do
        /// not.
        /// </summary>
        private static readonly Regex ValidVsys = new("^vsys[0-9]{1,3}$", RegexOptions.Compiled);
        /// <summary>
        /// The body class [^-]+ cannot cross a dash, so a match covers one complete certificate
        /// block. Match returns only the first block, which in a chain is the leaf certificate.
        /// </summary>
        private static readonly Regex PemCertBlock = new("-----BEGIN CERTIFICATE-----[^-]+-----END CERTIFICATE-----", RegexOptions.Compiled);
        /// <summary>
        /// How long Deploy lets Commit wait for the commit job to finish before reporting it as
        /// still running.
        /// </summary>
        private static readonly TimeSpan CommitTimeout = TimeSpan.FromMinutes(20);

        /// <summary>
        /// A similarly named certificate in the firewall's running configuration.
        /// </summary>
        private sealed record RunningCertificate(string Thumbprint, bool HasPrivateKey);

        /// <summary>
        /// Raised for failures the firewall reports, or for replies that are not API responses.
        /// Deploy catches it and turns its message into a failed ActionResult.
        /// </summary>
        private sealed class PanOsApiException : Exception
        {
            public PanOsApiException(string message) : base(message)
            {
            }
        }

        /// <summary>
        /// The outcome of one PAN-OS XML API call. Message is set when the call failed, either because of the firewall's
        /// response or because the job it started was reported as failed.
        /// </summary>
        private sealed record PanOsResult(bool IsSuccess, string Code, string Message, XElement Body);

        /// <summary>
        /// A Palo Alto Networks firewall's XML API, signing in once and then reusing the key, with commands as form posts.
        /// </summary>
        private sealed class PanOsClient : IDisposable
        {
            /// <summary>
            /// Its base address ends in "/api/", so Post's query string, or an empty string, is
            /// resolved against it.
            /// </summary>
            private readonly HttpClient _http;
            private readonly ILog _log;
            /// <summary>
            /// Null until SignIn succeeds. Send adds it to every later form, and ImportKeyPair puts
            /// it in its multipart form, so both must run after SignIn.
            /// </summary>
            private string _apiKey;

            public PanOsClient(Uri address, bool allowInvalidTls, ILog log)
            {
                // The log may be null; every use goes through the null-conditional operator.
                _log = log;

                // The XML API is under /api off the management address, whatever path was configured
                _http = NetworkDevice.CreateHttpClient(new Uri(address.GetLeftPart(UriPartial.Authority) + "/api/"), allowInvalidTls, null, log, LogPrefix);
            }

            /// <summary>
            /// Sign in with the username and password, keeping the API key from now on.
            /// </summary>
            public async Task SignIn(string username, string password, CancellationToken cancellationToken)
            {
                // The key is not yet set here, so Send posts only the credentials.
                var result = await Send(new Dictionary<string, string>
                {
                    ["type"] = "keygen",
                    ["user"] = username,
                    ["password"] = password
                }, cancellationToken);

                // A failed call or a missing or blank <key> element leaves the key null, which the
                // check below turns into an exception.
                _apiKey = result.IsSuccess ? result.Body.Descendants("key").FirstOrDefault()?.Value?.Trim() : null;

                if (string.IsNullOrEmpty(_apiKey))
                {
                    throw new PanOsApiException("could not sign in: " + (result.Message ?? "no API key was returned"));
                }

                _log?.Debug("{Prefix}: signed in, API key received", LogPrefix);
            }

            /// <summary>
            /// The existing certificate in the firewall's running configuration with this name, or null if there isn't one.
            /// </summary>
            public async Task<RunningCertificate> GetRunningCertificate(string name, string vsys, CancellationToken cancellationToken)
            {
                // A null vsys means the Shared location; otherwise the path points into that
                // virtual system under the device entry named localhost.localdomain.
                var xpath = vsys == null
                    ? "/config/shared"
                    : "/config/devices/entry[@name='localhost.localdomain']/vsys/entry[@name='" + vsys + "']";

                // Both name and vsys have passed the regex checks in Validate, so neither can
                // contain a quote that would break the xpath.
                var result = await Send(new Dictionary<string, string>
                {
                    ["type"] = "config",
                    ["action"] = "show",
                    ["xpath"] = xpath + "/certificate/entry[@name='" + name + "']"
                }, cancellationToken);

                // An import replaces the whole key pair as a unit, so the imported public key is checked, not the private one
                static RunningCertificate DescribeEntry(XElement entry) =>
                    new(Thumbprint(entry.Element("public-key")?.Value), !string.IsNullOrWhiteSpace(entry.Element("private-key")?.Value));

                // Only a failure with code 7 is read as "no certificate"; any other failure stops
                // the deployment.
                if (!result.IsSuccess)
                {
                    if (result.Code == "7")
                    {
                        return null; // the object doesn't exist yet
                    }

                    throw new PanOsApiException("could not read certificate '" + name + "': " + result.Message);
                }

                // Matches the entry on its name attribute, so other entries in the response are
                // ignored.
                var entry = result.Body.Descendants("entry").FirstOrDefault(e => (string)e.Attribute("name") == name);
                return entry == null ? null : DescribeEntry(entry);
            }

            /// <summary>
            /// Import the certificate's key pair, replacing the certificate of this name where there is one.
            /// </summary>
            public async Task<PanOsResult> ImportKeyPair(string name, string vsys, string pem, CancellationToken cancellationToken)
            {
                // The import parameters go in the query string, and the form body carries the key
                // and the file.
                var query = "?type=import&category=keypair" +
                    "&certificate-name=" + Uri.EscapeDataString(name) +
                    "&format=pem" +
                    (vsys != null ? "&vsys=" + Uri.EscapeDataString(vsys) : "");

                // Two parts of the form are required, an empty one among them
                var content = NetworkDevice.MultipartForm(("key", null, Encoding.ASCII.GetBytes(_apiKey)),
                    ("passphrase", null, Encoding.ASCII.GetBytes(Convert.ToHexString(RandomNumberGenerator.GetBytes(16)))),
                    ("file", name + ".pem", Encoding.ASCII.GetBytes(pem)));

                // Disposing the multipart content once the post has finished also releases the
                // byte parts built above.
                using (content)
                {
                    return await Post(query, content, cancellationToken);
                }
            }

            /// <summary>
            /// Commit the candidate configuration, but only the changes made by this administrator, then wait for the
            /// commit job to finish.
            /// </summary>
            public async Task<PanOsResult> Commit(string admin, TimeSpan timeout, CancellationToken cancellationToken)
            {
                // A partial commit scoped to this administrator, so candidate changes made by
                // other administrators are left uncommitted. The name is XML-escaped because it is
                // placed inside the command element.
                var result = await Send(new Dictionary<string, string>
                {
                    ["type"] = "commit",
                    ["action"] = "partial",
                    ["cmd"] = "<commit><partial><admin><member>" + System.Security.SecurityElement.Escape(admin) + "</member></admin></partial></commit>"
                }, cancellationToken);

                // Read before checking success, since a successful reply without a job id means
                // there were no changes to commit.
                var jobId = result.Body?.Descendants("job").FirstOrDefault()?.Value?.Trim();

                if (!result.IsSuccess || string.IsNullOrEmpty(jobId))
                {
                    // No job means there was nothing to commit, otherwise the commit request was rejected
                    _log?.Debug("{Prefix}: commit request {Outcome:l}", LogPrefix,
                        result.IsSuccess ? "started no job, so there was nothing to commit" : $"failed (code {result.Code ?? "none"}): {result.Message}");

                    // When there is nothing to commit, this returns the original success result,
                    // so Deploy treats the commit as done.
                    return result;
                }

                _log?.Debug("{Prefix}: commit job {JobId:l} started, waiting up to {Timeout} minutes", LogPrefix, jobId, timeout.TotalMinutes);

                // Measured from when the job started. Only the retry filter and the check at the
                // end of the loop read it, so a single slow request can run past it.
                var deadline = DateTime.UtcNow + timeout;
                // The first status check runs at once. After that the doubled delay, clamped to
                // 1–5 seconds, gives waits of 1, 2, 4, 5, 5… seconds.
                var delay = TimeSpan.Zero;

                while (true)
                {
                    // Cancellation throws here or inside Send, and the exception passes up through
                    // Deploy because its filter excludes requested cancellation.
                    await Task.Delay(delay, cancellationToken);
                    delay = TimeSpan.FromSeconds(Math.Clamp(delay.TotalSeconds * 2, 1, 5));

                    PanOsResult check;

                    try
                    {
                        // The job id comes from the firewall's reply, so it is escaped before
                        // being placed in the command XML.
                        check = await Send(new Dictionary<string, string>
                        {
                            ["type"] = "op",
                            ["cmd"] = "<show><jobs><id>" + System.Security.SecurityElement.Escape(jobId) + "</id></jobs></show>"
                        }, cancellationToken);
                    }
                    catch (Exception e) when ((e is HttpRequestException || e is TaskCanceledException && !cancellationToken.IsCancellationRequested) && DateTime.UtcNow < deadline)
                    {
                        // A network error, or a timeout not caused by the caller, is retried until
                        // the deadline passes. After that the filter no longer matches, and the
                        // exception reaches Deploy, which reports it as imported but not
                        // committed.
                        _log?.Debug("{Prefix}: checking commit job {JobId:l} failed, retrying: {Error:l}", LogPrefix, jobId, DebugLog.Describe(e));
                        continue;
                    }

                    if (!check.IsSuccess)
                    {
                        _log?.Debug("{Prefix}: checking commit job {JobId:l} failed (code {Code:l}): {Error:l}", LogPrefix, jobId, check.Code ?? "none", check.Message);

                        // Keeps the code and body of the failed check and only prefixes the
                        // message with the job id.
                        return check with
                        {
                            Message = "could not check commit job " + jobId + ": " + check.Message
                        };
                    }

                    // Descendants is used because the job sits nested inside the result element of
                    // the response.
                    var job = check.Body.Descendants("job").FirstOrDefault();
                    var state = job?.Element("status")?.Value?.Trim();

                    _log?.Debug("{Prefix}: commit job {JobId:l} status: {State:l}, progress: {Progress:l}, result: {Result:l}",
                        LogPrefix, jobId, state ?? "(job not found)", job?.Element("progress")?.Value?.Trim() ?? "-", job?.Element("result")?.Value?.Trim() ?? "-");

                    // Both final states are decided by the result element, so a FIN job whose
                    // result is not OK is still reported as failed.
                    if (state is "FIN" or "FAIL")
                    {
                        if (job.Element("result")?.Value?.Trim() == "OK")
                        {
                            return check;
                        }

                        // Blank lines are dropped. A job with no details element gives an empty
                        // list, and the message then ends with "failed.".
                        var details = job.Element("details")?.Descendants("line").Select(l => l.Value.Trim()).Where(l => l.Length > 0).ToList() ?? new List<string>();

                        return new PanOsResult(false, null, $"commit job {jobId} failed" + (details.Any() ? ": " + string.Join("; ", details) : "."), check.Body);
                    }

                    // Checked after the final-state test because a missing job has a null state.
                    // Without this check it would keep polling until the deadline.
                    if (job == null)
                    {
                        return new PanOsResult(false, null, $"commit job {jobId} was not found.", check.Body);
                    }

                    // Any other state, such as ACT or PEND, loops again unless the time is up.
                    if (DateTime.UtcNow >= deadline)
                    {
                        return new PanOsResult(false, null, $"commit job {jobId} was still running after {timeout.TotalMinutes} minutes. Check its result under Tasks on the firewall.", check.Body);
                    }
                }
            }

            /// <summary>
            /// Adds the key to the caller's own dictionary, so the dictionary is changed as well as
            /// posted.
            /// </summary>
            private Task<PanOsResult> Send(Dictionary<string, string> fields, CancellationToken cancellationToken)
            {
                if (_apiKey != null)
                {
                    fields["key"] = _apiKey;
                }

                return Post("", new FormUrlEncodedContent(fields), cancellationToken);
            }

            /// <summary>
            /// Every call goes through here: it parses the reply, throws for non-API or
            /// access-denied replies, and returns other API failures as results.
            /// </summary>
            private async Task<PanOsResult> Post(string query, HttpContent content, CancellationToken cancellationToken)
            {
                using var response = await _http.PostAsync(query, content, cancellationToken);
                // The body is read before the status is checked because error replies from the
                // firewall still carry an XML response element.
                var body = await response.Content.ReadAsStringAsync();

                XElement root = null;

                try
                {
                    // A blank body leaves root null, which the check below reports as an
                    // unexpected response.
                    root = string.IsNullOrWhiteSpace(body) ? null : XDocument.Parse(body).Root;
                }
                catch (System.Xml.XmlException e)
                {
                    _log?.Debug("{Prefix}: response is not XML ({ContentType:l}, {Length} characters): {Error:l}",
                        LogPrefix, response.Content.Headers.ContentType?.ToString() ?? "no content type", body.Length, e.Message);
                }

                // 401 and 403 are grouped so the exception below gives the same credentials hint
                // for both.
                var authFailure = response.StatusCode is System.Net.HttpStatusCode.Unauthorized or System.Net.HttpStatusCode.Forbidden;

                // Any root element other than "response", including a parse failure or an empty
                // body, stops the call with an exception rather than a result.
                if (root?.Name != "response")
                {
                    // Not a PAN-OS API response, usually a sign in page or an error page from whatever is in front of the firewall
                    if (authFailure)
                    {
                        throw AccessDenied($"HTTP {(int)response.StatusCode}");
                    }

                    throw new PanOsApiException($"unexpected response from the XML API (HTTP {(int)response.StatusCode}). Check the Firewall Address is the management address, and that the XML API is enabled.");
                }

                // The code attribute is kept on success as well as failure. GetRunningCertificate
                // tests it for "7" and Commit logs it.
                var code = (string)root.Attribute("code");

                // Success needs both an HTTP success status and status="success"; either one on
                // its own counts as a failure.
                if (response.IsSuccessStatusCode && (string)root.Attribute("status") == "success")
                {
                    return new PanOsResult(true, code, null, root);
                }

                // msg can be a single text element or a list of lines
                var lines = root.Descendants("line").Select(l => l.Value.Trim()).Where(l => l.Length > 0).ToList();

                // For example, line elements "a" and "b" become "a; b". With no lines, the first
                // msg element is used, or else all the text of the root.
                var message = lines.Any()
                    ? string.Join("; ", lines)
                    : (root.Descendants("msg").FirstOrDefault()?.Value ?? root.Value).Trim();

                // Keeps the result message from being empty when the reply holds no text at all,
                // e.g. "HTTP 500".
                if (string.IsNullOrEmpty(message))
                {
                    message = $"HTTP {(int)response.StatusCode}";
                }

                _log?.Debug("{Prefix}: XML API returned status '{Status:l}', code {Code:l}: {Message:l}",
                    LogPrefix, (string)root.Attribute("status") ?? "(none)", code ?? "none", message);

                // An API code of 403 is treated the same as an HTTP 401 or 403, so credential and
                // role problems always end as an exception.
                if (authFailure || code == "403")
                {
                    throw AccessDenied(message);
                }

                return new PanOsResult(false, code, message, root);
            }

            /// <summary>
            /// Both access-denied paths share this message so the role permissions needed for this
            /// deployment are listed in one place.
            /// </summary>
            private static PanOsApiException AccessDenied(string detail) =>
                new("access denied (" + detail + "). Check the username and password, and that the administrator's role allows the XML API for Configuration, Operational Requests, Commit and Import.");

            public void Dispose() => _http.Dispose();
        }

        /// <summary>
        /// The parameter keys below must match the keys GetSettings reads, or the settings come
        /// back null.
        /// </summary>
        public static Models.Config.DeploymentProviderDefinition Definition { get; } = new()
        {
            Id = "Syvivel.Providers.DeploymentTasks.PaloAlto",
            Title = "Deploy to Palo Alto Networks Firewall",
            ProviderCategoryId = "firewalls",
            Icon = "palo-alto",
            IsExperimental = false,
            UsageType = Models.Config.DeploymentProviderUsage.Deployment | Models.Config.DeploymentProviderUsage.PullDeployment,
            SupportedContexts = DeploymentContextType.Host,
            ExternalCredentialType = "Syvivel.StandardChallenges.Generic",
            RequiresManagementHub = true,
            Description = "Import the certificate to a Palo Alto Networks firewall (PAN-OS) using the XML API, replacing the named certificate, then commit the change. Settings which use the certificate, such as SSL/TLS service profiles, pick up each renewal.",
            ProviderParameters = new List<ProviderParameter>
            {
                new()
                {
                    // The path of this address is dropped by PanOsClient, which always uses the
                    // host's /api/ endpoint.
                    Key = "panos_address",
                    Name = "Firewall Address",
                    IsRequired = true,
                    IsCredential = false,
                    Type = OptionType.String,
                    Description = "Management address, e.g. https://192.168.1.1 or https://fw.example.com"
                },
                new()
                {
                    Key = "cert_name",
                    Name = "Certificate Name",
                    IsRequired = true,
                    IsCredential = false,
                    Type = OptionType.String,
                    Description = "Name of the certificate on the firewall, e.g. www.example.com. It is added if it doesn't exist, otherwise replaced."
                },
                new()
                {
                    Key = "vsys",
                    Name = "Virtual System",
                    IsRequired = false,
                    IsCredential = false,
                    Type = OptionType.String,
                    Description = "Leave blank to import to Shared. On a firewall with multiple virtual systems, the virtual system to import into instead, e.g. vsys1."
                },
                new()
                {
                    Key = "allow_invalid_tls",
                    Name = "Allow Untrusted Firewall Certificate",
                    IsRequired = false,
                    IsCredential = false,
                    Type = OptionType.Boolean,
                    Value = "false",
                    Description = "Connect even if the firewall management certificate is not trusted (e.g. the default self-signed certificate)."
                }
            }
        };

        /// <summary>
        /// Returns the caller's definition when one is passed, otherwise the static one.
        /// </summary>
        public Models.Config.DeploymentProviderDefinition GetDefinition(Models.Config.DeploymentProviderDefinition currentDefinition = null) => currentDefinition ?? Definition;

        /// <summary>
        /// Import the certificate, then commit it. If preview only is true, nothing is changed: the settings are checked and
        /// the firewall is signed in to.
        /// </summary>
        public async Task<List<ActionResult>> Execute(DeploymentTaskExecutionParams execParams)
        {
            // Validate runs the preview itself, so Execute returns its results unchanged when
            // previewing and Deploy runs only once.
            var results = await Validate(execParams);

            // When previewing, validation has already reached the firewall, so nothing is deployed
            if (execParams.IsPreviewOnly || results.Any(r => !r.IsSuccess))
            {
                return results;
            }

            // Only reached with no failed result, which guarantees GetCredentials is non-null
            // inside Deploy.
            return await Deploy(execParams, true);
        }

        /// <summary>
        /// Check the settings and credentials, then if previewing, reach the firewall.
        /// </summary>
        public async Task<List<ActionResult>> Validate(DeploymentTaskExecutionParams execParams)
        {
            var results = new List<ActionResult>();

            // Address, name and vsys are already trimmed, and a blank vsys comes back as null.
            var (address, addressUri, certName, vsys, allowInvalidTls) = GetSettings(execParams);

            // Adds its own failure result for a bad address, so the checks below still run and all
            // problems are reported together.
            NetworkDevice.ValidateAddress(address, "Firewall Address", results);

            if (string.IsNullOrWhiteSpace(certName))
            {
                results.Add(new ActionResult("Certificate Name is required.", false));
            }
            else if (!ValidName.IsMatch(certName))
            {
                results.Add(new ActionResult("Certificate Name may only contain letters, numbers, '.', '-' and '_', up to 63 characters.", false));
            }

            // A null vsys means Shared and is always accepted.
            if (vsys != null && !ValidVsys.IsMatch(vsys))
            {
                results.Add(new ActionResult("Virtual System must be blank (Shared) or a virtual system ID, e.g. vsys1.", false));
            }

            if (GetCredentials(execParams) == null)
            {
                results.Add(new ActionResult("A username and password credential for the firewall is required.", false));
            }

            // Contacts the firewall only when every earlier check passed, so a bad address or
            // missing credentials never leads to a connection attempt.
            if (execParams.IsPreviewOnly && !results.Any(r => !r.IsSuccess))
            {
                results.AddRange(await Deploy(execParams, false));
            }

            return results;
        }

        private static async Task<List<ActionResult>> Deploy(DeploymentTaskExecutionParams execParams, bool apply)
        {
            var results = new List<ActionResult>();

            var settings = GetSettings(execParams);

            var log = execParams.Log;

            // When previewing, the certificate can still be null because none has been issued yet,
            // and the preview continues in that case.
            var certResult = await NetworkDevice.LoadCertificate(execParams);

            if (certResult.IsSuccess == false)
            {
                results.Add(new ActionResult(certResult.Message, false));
                return results;
            }

            var cert = certResult.Result;

            log?.Debug("{Prefix}: {Mode:l} to {Address:l}, certificate name '{CertName:l}', location: {Location:l}, allow untrusted firewall certificate: {AllowInvalidTls}",
                LogPrefix, apply ? "deploying" : "previewing", settings.AddressUri, settings.CertName, settings.Vsys ?? "shared", settings.AllowInvalidTls);

            NetworkDevice.LogCertificate(log, LogPrefix, cert);

            // A null certificate stops only a real deployment; the preview goes on and reports
            // what deploying would do.
            if (cert == null && apply)
            {
                results.Add(new ActionResult("No certificate to deploy.", false));
                return results;
            }

            // Safe to unwrap because Deploy is reached only after Validate found the credentials
            // present.
            var (username, password) = GetCredentials(execParams).Value;
            var location = settings.Vsys == null ? "Shared" : "virtual system " + settings.Vsys;

            // Tracked so a failure after the import reports that the certificate was imported but not committed
            var imported = false;

            // Also used for exceptions thrown before the import, when imported is still false, so
            // those messages read as a plain failure.
            string AsApplied(string message) => imported
                ? "Palo Alto: certificate '" + settings.CertName + "' was imported, but committing it failed, so the firewall isn't using it yet: " + message
                : "Palo Alto: " + message;

            // Disposed when Deploy returns, which releases the HttpClient on every path, including
            // the catch blocks.
            using var client = new PanOsClient(settings.AddressUri, settings.AllowInvalidTls, log);

            try
            {
                log?.Debug("{Prefix}: signing in as '{Username:l}'", LogPrefix, username);

                await client.SignIn(username, password, execParams.CancellationToken);

                var existing = await client.GetRunningCertificate(settings.CertName, settings.Vsys, execParams.CancellationToken);

                // Counts as up to date only when both public-key thumbprints match and the running
                // entry has a private key, so an entry without its key is always imported again.
                var upToDate = cert != null && existing != null && existing.HasPrivateKey &&
                    existing.Thumbprint == Thumbprint(cert.CertPem);

                if (existing == null)
                {
                    log?.Debug("{Prefix}: no certificate '{CertName:l}' in the running configuration of {Location:l}",
                        LogPrefix, settings.CertName, location);
                }
                else
                {
                    log?.Debug("{Prefix}: running certificate '{CertName:l}' in {Location:l}: thumbprint {Thumbprint:l}, has private key: {HasPrivateKey}, up to date: {UpToDate}",
                        LogPrefix, settings.CertName, location, existing.Thumbprint ?? "(unreadable)", existing.HasPrivateKey, upToDate);
                }

                // The preview stops after signing in and reading the running certificate, so the
                // firewall is never changed.
                if (!apply)
                {
                    var message = new StringBuilder($"Connected to firewall {settings.AddressUri} as '{username}'. ");

                    if (upToDate)
                    {
                        message.Append($"Certificate '{settings.CertName}' in {location} is already this certificate, so deploying would change nothing.");
                    }
                    else
                    {
                        // For example, with no certificate issued and no existing entry, the text
                        // reads "No certificate has been issued yet. Deploying would add
                        // certificate 'x' to Shared, then commit…".
                        message.Append(cert == null
                            ? "No certificate has been issued yet. Deploying would "
                            : "Would ");
                        message.Append(existing != null
                            ? "replace certificate '" + settings.CertName + "' in " + location
                            : "add certificate '" + settings.CertName + "' to " + location);
                        message.Append($", then commit the changes made by '{username}'.");
                    }

                    results.Add(new ActionResult(message.ToString(), true));
                    return results;
                }

                // A matching certificate needs no import and no commit, so the deployment ends
                // here as a success.
                if (upToDate)
                {
                    results.Add(new ActionResult($"Palo Alto: certificate '{settings.CertName}' in {location} is already up to date.", true));
                    return results;
                }

                log?.Information($"Palo Alto: importing certificate '{settings.CertName}' to {location} on {settings.AddressUri}");

                // The PEM is the private key, then the leaf certificate, then each intermediate in
                // order, joined without separators, so each PEM is expected to end with a line
                // break.
                var import = await client.ImportKeyPair(settings.CertName, settings.Vsys,
                    cert.KeyPem + cert.CertPem + string.Concat(cert.Intermediates.Select(i => i.Pem)),
                    execParams.CancellationToken);

                log?.Debug("{Prefix}: import of certificate '{CertName:l}' {Outcome:l}",
                    LogPrefix, settings.CertName, import.IsSuccess ? "succeeded" : "failed (code " + (import.Code ?? "none") + "): " + import.Message);

                // A failed import leaves imported false, so the message says nothing was changed.
                if (!import.IsSuccess)
                {
                    results.Add(new ActionResult("Palo Alto: failed to import certificate '" + settings.CertName + "', nothing was changed: " + import.Message, false));
                    return results;
                }

                // Set before the commit, so any failure from here on, including exceptions, is
                // reported as imported but not committed.
                imported = true;

                log?.Information("Palo Alto: committing changes made by '" + username + "'");

                // The username passed here is the signed-in administrator, so the partial commit
                // covers the import just made.
                var commit = await client.Commit(username, CommitTimeout, execParams.CancellationToken);

                if (!commit.IsSuccess)
                {
                    results.Add(new ActionResult(AsApplied(commit.Message), false));
                    return results;
                }

                // Replaced or added is decided by whether an entry existed before the import, not
                // by the reply to the import.
                var success = new StringBuilder($"Palo Alto: {(existing != null ? "replaced certificate '" + settings.CertName + "' in" : "added certificate '" + settings.CertName + "' to")} {location} and committed the change.");

                // A new entry is not yet used by any setting, while a replaced one keeps the
                // references it already had.
                if (existing == null)
                {
                    success.Append(" Select it where it should be used on the firewall, for example in an SSL/TLS service profile. Later renewals replace it in place.");
                }

                results.Add(new ActionResult(success.ToString(), true));
                return results;
            }
            catch (PanOsApiException e)
            {
                // Covers sign-in, read and access-denied failures, and any unexpected response
                // from any step.
                log?.Debug("{Prefix}: {Error:l}", LogPrefix, e.Message);
                results.Add(new ActionResult(AsApplied(e.Message), false));
                return results;
            }
            catch (HttpRequestException e)
            {
                log?.Debug("{Prefix}: could not connect to {Address:l}: {Error:l}", LogPrefix, settings.AddressUri, DebugLog.Describe(e));
                // The hint depends on whether untrusted firewall certificates were already
                // allowed.
                results.Add(new ActionResult(AsApplied($"could not connect to {settings.AddressUri}: {e.Message}" +
                    NetworkDevice.ConnectionFailureHint(settings.AllowInvalidTls, "Allow Untrusted Firewall Certificate")), false));
                return results;
            }
            catch (TaskCanceledException) when (!execParams.CancellationToken.IsCancellationRequested)
            {
                log?.Debug("{Prefix}: request to {Address:l} timed out", LogPrefix, settings.AddressUri);
                results.Add(new ActionResult(AsApplied($"request to {settings.AddressUri} timed out."), false));
                return results;
            }
        }

        /// <summary>
        /// The thumbprint of the first certificate in a PEM, or null if there isn't a readable one.
        /// </summary>
        private static string Thumbprint(string pem)
        {
            // A null PEM becomes an empty string, so a running entry without a public key gives a
            // null thumbprint.
            var match = PemCertBlock.Match(pem ?? "");

            if (!match.Success)
            {
                return null;
            }

            try
            {
                // Only the first block is decoded, so the thumbprint is the leaf's even when the
                // PEM holds a chain. A block that won't decode gives null rather than an error.
                using var cert = X509Certificate2.CreateFromPem(match.Value.AsSpan());
                // Both sides of the comparison in Deploy go through this method, so they use the
                // same hex format.
                return cert.Thumbprint;
            }
            catch (CryptographicException)
            {
                return null;
            }
        }

        /// <summary>
        /// Both parts must be present. A whitespace-only username is rejected and the username is
        /// trimmed, while the password is used exactly as given and only an empty one is rejected.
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

        private static (string Address, Uri AddressUri, string CertName, string Vsys, bool AllowInvalidTls) GetSettings(DeploymentTaskExecutionParams execParams)
        {
            // Parameters that are missing or have no value give null, which Validate reports for
            // the required ones.
            var parameters = execParams.Settings.Parameters;

            var address = parameters.FirstOrDefault(c => c.Key == "panos_address")?.Value?.Trim();
            var certName = parameters.FirstOrDefault(c => c.Key == "cert_name")?.Value?.Trim();
            var vsys = parameters.FirstOrDefault(c => c.Key == "vsys")?.Value?.Trim();
            // A missing or unparseable value leaves allowInvalidTls false, so untrusted firewall
            // certificates are refused by default.
            bool.TryParse(parameters.FirstOrDefault(c => c.Key == "allow_invalid_tls")?.Value, out var allowInvalidTls);

            // A blank vsys is returned as null, which every later step reads as the Shared
            // location.
            return (address, NetworkDevice.ParseAddress(address), certName, string.IsNullOrEmpty(vsys) ? null : vsys, allowInvalidTls);
        }
    }
}
