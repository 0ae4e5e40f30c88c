/*
 * Installs an issued certificate and its private key on a NetScaler as a named certificate-key
 * pair, using the device's NITRO REST API. Execute first runs Validate and stops on any failure.
 * In preview mode, Validate itself calls Deploy with apply false, which signs in, lists the
 * existing pairs and only reports what would change. A real run uploads the intermediates and adds
 * each as its own pair, then uploads the certificate and key under timestamped names. It then adds
 * or updates the pair, links the chain, optionally saves the configuration, and finally removes
 * the files the pair used before. NitroClient turns each HTTP response into a NitroResult, or
 * throws NitroApiException for access denial and non-NITRO replies, and Deploy catches that along
 * with connection failures and timeouts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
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
    /// Deploys a certificate to a NetScaler (Citrix ADC) using the NITRO API.
    ///
    /// The certificate is installed/updated as a named certificate-key pair, which
    /// virtual servers can be bound to. The provider does not change which virtual
    /// server uses the certificate.
    ///
    /// Files are uploaded to a fresh name each run and the pair is re-pointed at it,
    /// rather than overwriting the file in place.
    /// </summary>
    public class NetScaler : IDeploymentTaskProvider
    {
        /// <summary>
        /// Folder on the device that receives every file this task uploads or deletes; it is sent
        /// as the file location in both UploadFile and DeleteFile.
        /// </summary>
        private const string SslFolder = "/nsconfig/ssl";
        private const string LogPrefix = "NetScaler";
        /// <summary>
        /// Caps the sanitised pair name used in file names, so a 63-character pair name still
        /// yields a bounded file name once the run id and extension are appended.
        /// </summary>
        private const int MaxFileBaseLength = 40;

        /// <summary>
        /// Parameter keys here must match the keys that GetSettings looks up; the Value entries are
        /// the defaults shown in the UI, while GetSettings applies its own defaults when a value is
        /// absent.
        /// </summary>
        public static DeploymentProviderDefinition Definition { get; } = new DeploymentProviderDefinition
        {
            Id = "Syvivel.Providers.DeploymentTasks.NetScaler",
            Title = "Deploy to NetScaler ADC",
            ProviderCategoryId = "load-balancers",
            Icon = "load-balancer",
            IsExperimental = false,
            UsageType = DeploymentProviderUsage.Deployment,
            SupportedContexts = DeploymentContextType.CertificateManager,
            ExternalCredentialType = "Syvivel.StandardChallenges.Generic",
            RequiresManagementHub = true,
            Description = "Add or update a named certificate-key pair on a NetScaler ADC (Citrix ADC) using the NITRO API. Virtual servers bound to it pick up the new certificate automatically.",
            ProviderParameters = new List<ProviderParameter> {
				new ProviderParameter {
					Key = "ns_address",
					Name = "NetScaler Address",
					IsRequired = true,
					IsCredential = false,
					Type = OptionType.String,
					Description ="Management address (NSIP), e.g. https://192.168.1.10"
				},
                new ProviderParameter {
					Key = "certkey_name",
					Name = "Certificate-Key Pair Name",
					IsRequired = true,
					IsCredential = false,
					Type = OptionType.String,
					Description ="Name of the certificate-key pair on the NetScaler, e.g. www_example_com. An existing pair with this name is updated."
				},
				new ProviderParameter {
					Key = "save_config",
					Name = "Save Configuration",
					IsRequired = false,
					IsCredential = false,
					Type = OptionType.Boolean,
					Value = "true",
					Description= "Save the running configuration afterwards, so the change survives a restart. This also saves any other unsaved changes."
				},
                new ProviderParameter {
					Key = "allow_invalid_tls",
					Name = "Allow Untrusted NetScaler Certificate",
					IsRequired = false,
					IsCredential = false,
					Type = OptionType.Boolean,
					Value = "false",
					Description = "Connect even if the NetScaler management certificate is not trusted (e.g. the default self-signed certificate)."
				}
			}
        };

        /// <summary>
        /// Returns the caller's definition when one is supplied, so any stored customisation takes
        /// precedence over the static one.
        /// </summary>
        public DeploymentProviderDefinition GetDefinition(DeploymentProviderDefinition currentDefinition = null)
        {
            return currentDefinition ?? Definition;
        }

        /// <summary>
        /// Validation runs before any change, so a missing credential or bad name never reaches the
        /// device; a preview returns the validation results, which already include the dry-run
        /// report.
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
        /// One leading letter, digit or underscore plus 0 to 62 further characters gives at most
        /// 63; for example "www_example_com" matches, while "-site" fails on its first character.
        /// </summary>
        private static readonly Regex ValidCertKeyName = new Regex(@"^[A-Za-z0-9_][A-Za-z0-9_#. :@=-]{0,62}$", RegexOptions.Compiled);

        /// <summary>
        /// Checks settings locally first and, only in preview mode with no failures, appends the
        /// dry-run output of Deploy, which does contact the device.
        /// </summary>
        public async Task<List<ActionResult>> Validate(DeploymentTaskExecutionParams execParams)
        {
            var results = new List<ActionResult>();

            // Only the raw address and pair name matter here; the parsed address is checked by
            // ValidateAddress from the raw string.
            var (rawAddress, _, certKeyName, _, _) = GetSettings(execParams);

            NetworkDevice.ValidateAddress(rawAddress, "NetScaler Address", results);

            if (string.IsNullOrWhiteSpace(certKeyName))
            {
                results.Add(new ActionResult("Certificate-Key Pair Name is required.", false));
            }
            else if (!ValidCertKeyName.IsMatch(certKeyName))
            {
                results.Add(new ActionResult("Certificate-Key Pair Name must start with a letter, number or underscore, and may only contain letters, numbers, spaces and _ # . : @ = - (up to 63 characters).", false));
            }

            // GetCredentials returns null when either value is missing or blank, so this one check
            // covers both the username and the password.
            if (GetCredentials(execParams) == null)
            {
                results.Add(new ActionResult("A NetScaler username and password credential is required.", false));
            }

            // The device is contacted only when every local check passed, so an invalid address is
            // never used for a connection attempt.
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
        /// Runs the whole device conversation; with apply false it stops after reading the pair
        /// list, and with apply true it makes changes in a fixed order: intermediates, new files,
        /// pair upsert, links, save, and then removal of the previous files.
        /// </summary>
        private static async Task<List<ActionResult>> Deploy(DeploymentTaskExecutionParams execParams, bool apply)
        {
            var results = new List<ActionResult>();

            var settings = GetSettings(execParams);
            var log = execParams.Log;
            var cancellationToken = execParams.CancellationToken;

            // A failure to load the certificate ends the run before any connection is made.
            var certResult = await NetworkDevice.LoadCertificate(execParams);
            if (!certResult.IsSuccess)
            {
                results.Add(new ActionResult(certResult.Message, false));
                return results;
            }

            var cert = certResult.Result;

            log?.Debug(
                "{Prefix}: {Mode:l} to {Address:l}, certificate-key pair '{CertKeyName:l}', save config: {SaveConfig}, allow untrusted device certificate: {AllowInvalidTls}",
                LogPrefix, apply ? "deploying" : "previewing", settings.Address, settings.CertKeyName, settings.SaveConfig, settings.AllowInvalidTls);

            NetworkDevice.LogCertificate(log, LogPrefix, cert);

            // A preview may continue without a certificate so that it can still report whether the
            // pair exists; a real run cannot.
            if (cert == null && apply)
            {
                results.Add(new ActionResult("No certificate to deploy.", false));
                return results;
            }

            // Execute only reaches here after Validate found credentials, so the nullable tuple
            // has a value on this path.
            var (username, password) = GetCredentials(execParams).Value;

            // The client sends the credentials as headers on every request, so the first request,
            // ListCertKeys, is also the sign-in check; a 401 or 403 surfaces as NitroApiException.
            using (var client = new NitroClient(settings.Address, username, password, settings.AllowInvalidTls, log))
            {
                try
                {
                    log?.Debug("{Prefix}: authenticating as '{Username:l}'", LogPrefix, username);

                    // the certificate's intermediates are installed as certificate-key pairs of their own and chained to it
                    var certKeys = await client.ListCertKeys(cancellationToken);
                    // existing stays null when no pair has this name, and that null decides
                    // between add and update throughout the rest of the method.
                    certKeys.TryGetValue(settings.CertKeyName, out var existing);
                    // Each intermediate gets a fixed name derived from its thumbprint, so later
                    // runs find the same pair and do not add it again.
                    var chain = (cert?.Intermediates ?? new List<DeviceCaCertificate>())
                        .Select(i => (Name: "syvivel-ca-" + i.Thumbprint.Substring(0, 16), i.Subject, i.Pem))
                        .ToList();
                    // Only missing intermediates are uploaded; those already on the device are
                    // still part of chain and still get linked.
                    var chainToAdd = chain.Where(i => !certKeys.ContainsKey(i.Name)).ToList();

                    log?.Debug(
                        "{Prefix}: found {Count} certificate-key pairs; '{CertKeyName:l}' {Existing:l}",
                        LogPrefix, certKeys.Count, settings.CertKeyName,
                        existing == null ? "does not exist, so will be added" : $"exists (cert {existing.CertFile ?? "none"}, key {existing.KeyFile ?? "none"}, linked to {existing.LinkedTo ?? "nothing"}), so will be updated");
                    log?.Debug(
                        "{Prefix}: intermediate pairs: {Chain:l}",
                        LogPrefix, chain.Count == 0 ? "none" : string.Join(", ", chain.Select(i => $"'{i.Name}' for '{i.Subject}' ({(certKeys.ContainsKey(i.Name) ? "exists" : "missing")})")));

                    // The preview report is built from the same listing a real run uses, but
                    // nothing is uploaded or changed.
                    if (!apply)
                    {
                        var msg = new StringBuilder($"Signed in to NetScaler {settings.Address} as '{username}'. ");

                        if (cert == null)
                        {
                            msg.Append($"No certificate has been issued yet; certificate-key pair '{settings.CertKeyName}' {(existing != null ? "exists and would be updated" : "would be added")}.");
                        }
                        else
                        {
                            msg.Append((existing != null ? "Would update certificate-key pair '" + settings.CertKeyName + "'" : "Would add new certificate-key pair '" + settings.CertKeyName + "'"));

                            if (chainToAdd.Any())
                            {
                                msg.Append($", add {chainToAdd.Count} intermediate certificate(s): {string.Join(", ", chainToAdd.Select(i => i.Subject))}");
                            }

                            msg.Append(settings.SaveConfig ? " and save the configuration." : ". The configuration would not be saved.");
                        }

                        results.Add(new ActionResult(msg.ToString(), true));
                        return results;
                    }

                    // intermediates first, so that the pair can be linked to them
                    foreach (var intermediate in chainToAdd)
                    {
                        log?.Information($"{LogPrefix}: adding intermediate certificate {intermediate.Subject} as '{intermediate.Name}'");

                        // The intermediate's file name matches its pair name and carries no
                        // timestamp, so a file left by an earlier failed add produces
                        // AlreadyExists instead of a second copy.
                        var file = intermediate.Name + ".crt";

                        var upload = await client.UploadFile(file, intermediate.Pem, cancellationToken);
                        // An existing file still allows the pair to be added; if the upload failed
                        // for another reason, add is the upload result itself, which the log below
                        // reports as skipped through ReferenceEquals.
                        var add = upload.IsSuccess || upload.AlreadyExists
                          ? await client.Post("sslcertkey", null, new JsonObject { ["certkey"] = intermediate.Name, ["cert"] = file, ["inform"] = "PEM" }, cancellationToken)
                          : upload;

                        log?.Debug(
                            "{Prefix}: intermediate '{Name:l}': upload {Upload:l}, add {Add:l}",
                            LogPrefix, intermediate.Name,
                            upload.IsSuccess ? "succeeded" : upload.AlreadyExists ? "file already exists" : "failed: " + upload.Message,
                            ReferenceEquals(add, upload) ? "skipped" : add.IsSuccess ? "succeeded" : add.AlreadyExists ? "pair already exists" : "failed: " + add.Message);

                        // Recording the intermediate in certKeys makes it count as present for the
                        // linking loop, so it can be linked; a pair that already existed counts
                        // the same way.
                        if (add.IsSuccess || add.AlreadyExists)
                        {
                            certKeys[intermediate.Name] = new CertKey(intermediate.Name, file, null, null);
                        }
                        else
                        {
                            var warning = "NetScaler: could not add intermediate certificate " + intermediate.Subject + ": " + add.Message;
                            log?.Warning(warning);
                            // A missing intermediate is only a warning: the main pair can still be
                            // installed, and the linking loop later skips this issuer.
                            results.Add(new ActionResult(warning, true) { IsWarning = true });
                        }
                    }

                    // For example the name "www example.com" becomes "www_example.com", because
                    // the space is replaced with an underscore.
                    var fileBase = GetFileBase(settings.CertKeyName);

                    // timestamped, so the files never collide with the files uploaded on a previous run
                    var runId = DateTime.UtcNow.ToString("yyyyMMdd-HHmmssfff");

                    // For example "www_example_com-20240101-120000123.crt": 8 date digits and 9
                    // time digits, which is the shape IsUploadedFile later recognises.
                    var certFile = fileBase + "-" + runId + ".crt";
                    var keyFile = fileBase + "-" + runId + ".key";

                    // Tracks only the files this run has already placed, so a failure partway
                    // through removes just those and never the files the pair still uses.
                    var uploaded = new List<string>();

                    // The certificate goes first, so if the key upload fails the certificate file
                    // is in uploaded and gets deleted.
                    foreach (var (file, content) in new[] { (certFile, cert.CertPem), (keyFile, cert.KeyPem) })
                    {
                        log?.Debug("{Prefix}: uploading {File:l} to {Folder:l}", LogPrefix, file, SslFolder);

                        var upload = await client.UploadFile(file, content, cancellationToken);

                        if (!upload.IsSuccess)
                        {
                            log?.Debug("{Prefix}: upload of {File:l} failed: {Error:l}", LogPrefix, file, upload.Message);

                            results.Add(new ActionResult($"NetScaler: failed to upload {file} to {SslFolder}: {upload.Message}", false));

                            // A failed upload leaves no partial pair behind, because nothing has
                            // been added or updated yet.
                            await DeleteFiles(client, uploaded, log, cancellationToken);
                            return results;
                        }

                        uploaded.Add(file);
                    }

                    log?.Information($"{LogPrefix}: {(existing != null ? "updating" : "adding")} certificate-key pair '{settings.CertKeyName}' on {settings.Address}");

                    // cert and key are bare file names; the device resolves them inside the SSL
                    // folder where they were uploaded.
                    var properties = new JsonObject
                    {
                        ["certkey"] = settings.CertKeyName,
                        ["cert"] = certFile,
                        ["key"] = keyFile,
                        ["inform"] = "PEM"
                    };

                    // This property is sent only with the update action, never when adding a new
                    // pair.
                    if (existing != null)
                    {
                        properties["nodomaincheck"] = true;
                    }

                    // existing pair is updated in place, so the name, and any virtual server bindings, are kept
                    var upsert = await client.Post("sslcertkey", existing != null ? "update" : null, properties, cancellationToken);

                    log?.Debug(
                        "{Prefix}: {Action:l} of '{CertKeyName:l}' with {CertFile:l} and {KeyFile:l} {Outcome:l}",
                        LogPrefix, existing != null ? "update" : "add", settings.CertKeyName, certFile, keyFile,
                        upsert.IsSuccess ? "succeeded" : "failed: " + upsert.Message);

                    // A failed upsert leaves the device on its previous files, so only this run's
                    // uploads are removed.
                    if (!upsert.IsSuccess)
                    {
                        results.Add(new ActionResult($"NetScaler: failed to {(existing != null ? "update" : "add")} certificate-key pair '{settings.CertKeyName}': {upsert.Message}", false));

                        // the pair still points at the previous files, and does not reference the new ones while it fails
                        await DeleteFiles(client, uploaded, log, cancellationToken);

                        return results;
                    }

                    // the pair is linked to the first intermediate, and each intermediate to the next one up
                    var names = new[] { settings.CertKeyName }.Concat(chain.Select(i => i.Name)).ToArray();
                    // Issuers are the chain names without the leaf, so zipping them with names
                    // pairs each entry with the next one up; a chain of ca1 and ca2 gives pair→ca1
                    // and ca1→ca2.
                    var issuers = chain.Select(i => i.Name).ToArray();

                    // A link failure is recorded as a failed result but does not stop the save or
                    // the cleanup; it only suppresses the final success message.
                    var linkFailed = false;

                    // With no intermediates, issuers is empty and the loop runs zero times, so the
                    // pair is left with whatever link it had.
                    foreach (var (from, to) in names.Zip(issuers))
                    {
                        // Skips any link whose issuer, or whose intermediate source, is absent
                        // because its add failed; the leaf pair itself exists after a successful
                        // upsert, so it is exempt from the second check.
                        if (!certKeys.ContainsKey(to) || (from != settings.CertKeyName && !certKeys.ContainsKey(from)))
                        {
                            log?.Debug("{Prefix}: not linking '{From:l}' to '{To:l}', as one of them could not be added", LogPrefix, from, to);
                            continue;
                        }

                        // For pairs added in this run the recorded LinkedTo is null, so they go
                        // straight to linking without an unlink.
                        var current = certKeys.GetValueOrDefault(from)?.LinkedTo;

                        // Leaves an already correct link untouched, so re-running with the same
                        // chain makes no link calls.
                        if (current == to)
                        {
                            log?.Debug("{Prefix}: '{From:l}' is already linked to '{To:l}'", LogPrefix, from, to);
                            continue;
                        }

                        // already-linked pairs have to be unlinked before they can be re-linked, as do pairs that are
                        // linked to something that has since left the chain
                        if (!string.IsNullOrEmpty(current))
                        {
                            var unlink = await client.Post("sslcertkey", "unlink", new JsonObject { ["certkey"] = from }, cancellationToken);

                            log?.Debug("{Prefix}: unlinking '{From:l}' from '{Current:l}' {Outcome:l}", LogPrefix, from, current, unlink.IsSuccess ? "succeeded" : "failed: " + unlink.Message);
                        }

                        // The unlink result is only logged; if it failed, this link call reports
                        // the failure instead.
                        var link = await client.Post(
                            "sslcertkey", "link",
                            new JsonObject { ["certkey"] = from, ["linkcertkeyname"] = to },
                            cancellationToken);

                        log?.Debug("{Prefix}: linking '{From:l}' to '{To:l}' {Outcome:l}", LogPrefix, from, to, link.IsSuccess ? "succeeded" : "failed: " + link.Message);

                        // Keeps going after a failed link so that the remaining links in the chain
                        // are still attempted.
                        if (!link.IsSuccess)
                        {
                            linkFailed = true;

                            results.Add(new ActionResult($"NetScaler: certificate-key pair '{settings.CertKeyName}' was {(existing != null ? "updated" : "added")}, but '{from}' could not be linked to its issuer '{to}', so clients may not receive the full certificate chain: {link.Message}", false));
                        }
                    }

                    // Saving also persists any other unsaved changes on the device, not just this
                    // task's.
                    if (settings.SaveConfig)
                    {
                        var save = await client.Post("nsconfig", "save", new JsonObject(), cancellationToken);

                        log?.Debug(
                            "{Prefix}: saving the configuration {Outcome:l}",
                            LogPrefix, save.IsSuccess ? "succeeded" : "failed: " + save.Message);

                        // Returning here skips deletion of the previous files, which the saved
                        // configuration may still reference.
                        if (!save.IsSuccess)
                        {
                            results.Add(new ActionResult("NetScaler: the certificate is in use, but saving the configuration failed, so the change will be lost when the NetScaler restarts: " + save.Message, false));

                            return results;
                        }
                    }

                    // the previous files have been replaced, but are only removed once the configuration has been saved
                    if (existing != null)
                    {
                        // Only files whose names match this task's timestamped pattern are
                        // candidates, so a manually uploaded file or the file just installed is
                        // never removed.
                        var previousFiles = new[] { existing.CertFile, existing.KeyFile }
                          .Where(f => f != null && f != certFile && f != keyFile && IsUploadedFile(fileBase, f))
                          .ToList();

                        log?.Debug("{Prefix}: previous files uploaded by this task: {Files:l}", LogPrefix, previousFiles.Count == 0 ? "none" : string.Join(", ", previousFiles));

                        // Without a save, the saved configuration may still name the old files, so
                        // they are kept and reported as a successful informational result instead.
                        if (!settings.SaveConfig && previousFiles.Any())
                        {
                            var message = $"NetScaler: left the previous files ({string.Join(", ", previousFiles)}) in {SslFolder}, as this task does not save the configuration and the saved configuration may still use them. Remove them once the configuration has been saved.";

                            log?.Information(message);
                            results.Add(new ActionResult(message, true));
                            previousFiles.Clear();
                        }

                        // The list is empty here when nothing matched or when the save was
                        // skipped.
                        foreach (var file in previousFiles)
                        {
                            var delete = await client.DeleteFile(file, cancellationToken);

                            log?.Debug(
                                "{Prefix}: removing previous file {File:l} {Outcome:l}", LogPrefix, file,
                                delete.IsSuccess ? "succeeded" : "failed: " + delete.Message);

                            // A failed delete does not undo the deployment; it is reported as a
                            // warning only.
                            if (!delete.IsSuccess)
                            {
                                results.Add(new ActionResult($"NetScaler: could not remove previous file {SslFolder}/{file}: {delete.Message}", true) { IsWarning = true });
                            }
                        }
                    }

                    // When any link failed, the error results already describe the outcome, so no
                    // success message is added.
                    if (!linkFailed)
                    {
                        // Trim drops the trailing space that the empty second part leaves for an
                        // updated pair.
                        results.Add(new ActionResult($"NetScaler: certificate-key pair '{settings.CertKeyName}' {(existing != null ? "updated" : "added")}{(settings.SaveConfig ? " and configuration saved" : "")}. {(existing != null ? "" : "Bind it to the required virtual servers on the NetScaler.")}".Trim(), true));
                    }
                }
                catch (NitroApiException ex)
                {
                    log?.Debug("{Prefix}: {Error:l}", LogPrefix, ex.Message);
                    results.Add(new ActionResult("NetScaler: " + ex.Message, false));
                }
                catch (HttpRequestException ex)
                {
                    // The hint depends on whether untrusted device certificates are allowed,
                    // pointing to that option when a TLS failure is a likely cause.
                    log?.Debug("{Prefix}: could not connect to {Address:l}: {Error:l}", LogPrefix, settings.Address, DebugLog.Describe(ex));
                    results.Add(new ActionResult($"NetScaler: could not connect to {settings.Address}: {ex.Message}" + NetworkDevice.ConnectionFailureHint(settings.AllowInvalidTls, "Allow Untrusted NetScaler Certificate"), false));
                }
                catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested)
                {
                    // the HttpClient timed out (not the deployment task being cancelled)
                    log?.Debug("{Prefix}: request to {Address:l} timed out", LogPrefix, settings.Address);
                    results.Add(new ActionResult($"NetScaler: request to {settings.Address} timed out.", false));
                }
            }

            return results;
        }

        /// <summary>
        /// Best-effort rollback: each delete result is logged and otherwise ignored, so a failed
        /// delete never hides the original error.
        /// </summary>
        private static async Task DeleteFiles(NitroClient client, IEnumerable<string> files, ILog log, CancellationToken cancellationToken)
        {
            foreach (var file in files)
            {
                var delete = await client.DeleteFile(file, cancellationToken);

                log?.Debug(
                    "{Prefix}: removing uploaded file {File:l} {Outcome:l}", LogPrefix, file,
                    delete.IsSuccess ? "succeeded" : "failed: " + delete.Message);
            }
        }

        /// <summary>
        /// Reduces the pair name to a base of letters, numbers and _.- (up to 40 characters) for the timestamped
        /// file names uploaded on each run.
        /// </summary>
        private static string GetFileBase(string certKeyName)
        {
            // Anything outside letters, digits, underscore, dot and hyphen becomes an underscore,
            // so the length stays the same before the truncation below.
            var safe = Regex.Replace(certKeyName, @"[^A-Za-z0-9_.-]", "_");

            // Truncation keeps the first 40 characters, so two pair names that differ only after
            // the 40th character share the same file base.
            return safe.Length <= MaxFileBaseLength ? safe : safe.Substring(0, MaxFileBaseLength);
        }

        private static bool IsUploadedFile(string fileBase, string file)
        {
            // The base is escaped because it may contain dots; for example
            // "www_example_com-20240101-120000123.key" matches for base "www_example_com", while
            // "www_example_com.key" does not.
            return Regex.IsMatch(file, "^" + Regex.Escape(fileBase) + @"-\d{8}-\d{9}\.(crt|key)$");
        }

        /// <summary>
        /// Reads all settings in one place so that Validate and Deploy see the same trimmed values.
        /// </summary>
        private static (string RawAddress, Uri Address, string CertKeyName, bool SaveConfig, bool AllowInvalidTls) GetSettings(DeploymentTaskExecutionParams execParams)
        {
            var parameters = execParams.Settings.Parameters;

            // Both text values are trimmed and are null when the parameter is missing.
            var address = parameters.FirstOrDefault(c => c.Key == "ns_address")?.Value?.Trim();
            var certKeyName = parameters.FirstOrDefault(c => c.Key == "certkey_name")?.Value?.Trim();

            // Defaults to true: a missing or unparsable value makes TryParse fail, and the
            // negation turns that into true; only a parsed "false" disables saving.
            var saveConfig = !bool.TryParse(parameters.FirstOrDefault(c => c.Key == "save_config")?.Value, out var parsedSaveConfig) || parsedSaveConfig;
            // TryParse leaves false on failure, so an untrusted device certificate is accepted
            // only when "true" is given explicitly.
            _ = bool.TryParse(parameters.FirstOrDefault(c => c.Key == "allow_invalid_tls")?.Value, out var allowInvalidTls);

            // The parsed Uri is what the client connects to, while the raw string is kept for
            // validation messages.
            return (address, NetworkDevice.ParseAddress(address), certKeyName, saveConfig, allowInvalidTls);
        }

        /// <summary>
        /// Username and password for the NITRO API, taken from the task's credentials.
        /// </summary>
        private static (string Username, string Password)? GetCredentials(DeploymentTaskExecutionParams execParams)
        {
            // The username must contain a non-whitespace character and is trimmed; the password
            // only has to be non-empty and is passed through unchanged.
            if (execParams.Credentials != null
              && execParams.Credentials.TryGetValue("username", out var username) && !string.IsNullOrWhiteSpace(username)
              && execParams.Credentials.TryGetValue("password", out var password) && !string.IsNullOrEmpty(password))
            {
                return (username.Trim(), password);
            }

            return null;
        }

        /// <summary>
        /// Marks failures that should end the deployment with a message, such as access denial or a
        /// non-NITRO reply; Deploy catches it and reports the message.
        /// </summary>
        private sealed class NitroApiException : Exception
        {
            public NitroApiException(string message) : base(message)
            {
            }
        }

        /// <summary>
        /// NITRO API client, see https://developer-docs.netscaler.com/en-us/adc-nitro-api
        ///
        /// Uses /nitro/v1/config/sslcertkey to add or update a certificate-key pair, and
        /// /nitro/v1/config/systemfile to upload the certificate and key to /nsconfig/ssl.
        /// </summary>
        private sealed class NitroClient : IDisposable
        {
            /// <summary>
            /// One HttpClient per deployment, disposed through Dispose when Deploy's using block
            /// ends.
            /// </summary>
            private readonly HttpClient _http;

            /// <summary>
            /// GetLeftPart keeps only the scheme, host and port, so any path the user typed after
            /// the address is discarded.
            /// </summary>
            public NitroClient(Uri address, string username, string password, bool allowInvalidTls, ILog log)
            {
                // NITRO resources are served from /nitro/v1/config under the management address
                _http = NetworkDevice.CreateHttpClient(
                    new Uri(address.GetLeftPart(UriPartial.Authority) + "/nitro/v1/config/"),
                    allowInvalidTls, null, log, LogPrefix);

                // Credentials travel as headers on every request rather than through a login
                // session, so there is no session to open or close.
                _http.DefaultRequestHeaders.TryAddWithoutValidation("X-NITRO-USER", username);
                _http.DefaultRequestHeaders.TryAddWithoutValidation("X-NITRO-PASS", password);
            }

            /// <summary>
            /// Returns the certificate-key pairs configured on the device, keyed by name.
            /// </summary>
            public async Task<Dictionary<string, CertKey>> ListCertKeys(CancellationToken cancellationToken)
            {
                // A failed listing throws instead of returning, because both the preview and the
                // upsert depend on knowing whether the pair exists.
                using var response = await _http.GetAsync("sslcertkey", cancellationToken);

                var result = await ReadResult("sslcertkey", response);

                if (!result.IsSuccess)
                {
                    throw new NitroApiException("could not list certificate-key pairs: " + result.Message);
                }

                // A device with no pairs may omit the array entirely; this falls back to an empty
                // list, giving an empty dictionary.
                var pairs = result.Body?["sslcertkey"] as JsonArray ?? new JsonArray();

                // Entries without a name are skipped; ordinal comparison means names differing
                // only in case are separate keys, and a duplicate name would make ToDictionary
                // throw.
                return pairs
                  .Where(c => c?["certkey"] != null)
                  .Select(c => new CertKey(c["certkey"].GetValue<string>(), FileName(c["cert"]), FileName(c["key"]), c["linkcertkeyname"]?.GetValue<string>()))
                  .ToDictionary(c => c.Name, StringComparer.Ordinal);
            }

            /// <summary>
            /// Uploads text content as a file under /nsconfig/ssl.
            /// </summary>
            public async Task<NitroResult> UploadFile(string fileName, string content, CancellationToken cancellationToken)
            {
                // Content is encoded as ASCII and then Base64, which suits PEM text; any non-ASCII
                // character would become a question mark.
                var payload = new JsonObject
                {
                    ["filename"] = fileName,
                    ["filelocation"] = SslFolder,
                    ["filecontent"] = Convert.ToBase64String(Encoding.ASCII.GetBytes(content)),
                    ["fileencoding"] = "BASE64"
                };

                return await Post("systemfile", null, payload, cancellationToken);
            }

            public async Task<NitroResult> DeleteFile(string fileName, CancellationToken cancellationToken)
            {
                // The file name and folder are escaped separately, because the folder travels in
                // the args query value rather than in the path.
                using var response = await _http.DeleteAsync($"systemfile/{Uri.EscapeDataString(fileName)}?args=filelocation:{Uri.EscapeDataString(SslFolder)}", cancellationToken);

                return await ReadResult("systemfile", response);
            }

            /// <summary>
            /// POST e.g. /nitro/v1/config/sslcertkey?action=update, with a JSON object body keyed by the resource name.
            /// </summary>
            public async Task<NitroResult> Post(string resource, string action, JsonObject properties, CancellationToken cancellationToken)
            {
                // NITRO expects the properties wrapped in an object named after the resource, for
                // example {"sslcertkey":{...}}.
                var body = new JsonObject { [resource] = properties };

                using var content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json");

                // A null action posts to the bare resource, which is how new pairs and files are
                // added.
                using var response = await _http.PostAsync(action == null ? resource : resource + "?action=" + action, content, cancellationToken);

                return await ReadResult(resource, response);
            }

            /// <summary>
            /// Decides between throwing, success and failure; for example an HTTP 200 with an empty
            /// body parses to null, passes the non-JSON check because raw is blank, and counts as
            /// success with errorcode 0.
            /// </summary>
            private static async Task<NitroResult> ReadResult(string resource, HttpResponseMessage response)
            {
                var raw = await response.Content.ReadAsStringAsync();

                JsonNode body = null;

                try
                {
                    // Malformed JSON leaves body null, which the non-object check below turns into
                    // an exception.
                    body = string.IsNullOrWhiteSpace(raw) ? null : JsonNode.Parse(raw);
                }
                catch (System.Text.Json.JsonException)
                {
                    // not a NITRO response, handled below
                }

                // Both values come from the NITRO error object; a missing errorcode counts as 0.
                var message = body?["message"]?.GetValue<string>()?.Trim();
                var errorCode = body?["errorcode"]?.GetValue<int>() ?? 0;

                // Access problems throw rather than return, because no later call could succeed
                // with the same credentials.
                if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized || response.StatusCode == System.Net.HttpStatusCode.Forbidden)
                {
                    throw new NitroApiException($"access denied ({(int)response.StatusCode}{(string.IsNullOrEmpty(message) ? "" : ": " + message)}). Check the username and password, and that the user's command policy allows managing SSL certificates and files.");
                }

                // An HTML page or other non-object reply usually means the address is not the
                // NITRO endpoint, so the run stops with an address hint.
                if (body is not JsonObject && (!response.IsSuccessStatusCode || !string.IsNullOrWhiteSpace(raw)))
                {
                    throw new NitroApiException($"unexpected response to '{resource}' (HTTP {(int)response.StatusCode}). Check the NetScaler Address is the management address (NSIP).");
                }

                // Success needs both a 2xx status and a zero error code, since NITRO can report an
                // error inside a successful HTTP response.
                if (response.IsSuccessStatusCode && errorCode == 0)
                {
                    return new NitroResult(true, false, message, body);
                }

                // For example, a 409 whose body has a message and errorcode 1 gives detail
                // "<message> (errorcode 1)", with AlreadyExists set below.
                var detail = string.IsNullOrEmpty(message) ? $"HTTP {(int)response.StatusCode}" : $"{message} (errorcode {errorCode})";

                // an already existing resource is recognised by the HTTP status rather than the message text
                return new NitroResult(false, response.StatusCode == System.Net.HttpStatusCode.Conflict, detail, body);
            }

            /// <summary>
            /// Returns the file name without any path prefix.
            /// </summary>
            internal static string FileName(JsonNode path)
            {
                // A missing or JSON-null field gives null, so pairs without a key file have a null
                // KeyFile.
                var value = path?.GetValue<string>();

                // Strips any folder, so "/nsconfig/ssl/a.crt" becomes "a.crt", which can be
                // compared directly with the names this task uploads.
                return string.IsNullOrEmpty(value) ? null : value.Substring(value.LastIndexOf('/') + 1);
            }

            public void Dispose() => _http.Dispose();
        }

        /// <summary>
        /// A snapshot of one pair as listed, with bare file names and the name of the pair it is
        /// linked to, or null when it has none.
        /// </summary>
        private sealed record CertKey(string Name, string CertFile, string KeyFile, string LinkedTo);

        /// <summary>
        /// AlreadyExists is set only on HTTP 409 failures, and lets callers treat an existing file
        /// or pair as usable.
        /// </summary>
        private sealed record NitroResult(bool IsSuccess, bool AlreadyExists, string Message, JsonNode Body);
    }
}
