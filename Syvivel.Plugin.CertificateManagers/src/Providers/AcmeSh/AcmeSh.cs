/*
 * Reads acme.sh's working folder to report the certificates it renews, and to describe, disable,
 * restore and remove a domain's setup when it is migrated. GetManagedCertificates uses IsPresent
 * to locate the folder. It parses every domain conf it finds, loads the .cer beside each one, and
 * then folds in the latest renewal outcome parsed from recent log files. The migration members all
 * go through FindDomain, which matches an item ID by recomputing ItemIdFor for each conf.
 * GetReader wraps that match in a DomainReader, whose Describe fills a SourceRenewalDescription
 * and registers secrets that are read only when resolved. File changes run through WhenAcmeShIdle,
 * and every path is built from _settingsPath, which Init sets and IsPresent may replace with a
 * discovered folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Syvivel.Models;
using Syvivel.Models.Config;
using Syvivel.Models.Config.Migration;
using Syvivel.Plugin.CertificateManagers.Migration;
using Syvivel.Plugin.CertificateManagers.Utils;
using Syvivel.Providers.CertificateManagers;
using Microsoft.Extensions.Logging;

using ConfigDictionary = System.Collections.Generic.Dictionary<string, string>;

namespace Syvivel.Plugin.CertificateManagers.Providers.AcmeSh
{
    /// <summary>
    /// Acts both as a monitoring source and as a migration source. Every instance keeps its own
    /// settings and log paths, so Init has to run before the other members use them.
    /// </summary>
    public class AcmeSh : CertificateManagerBase, ICertificateManager, ICertificateManagerMigrationSource
    {
        /// <summary>
        /// The acme.sh home folder. It stays empty until Init supplies a configured path, and
        /// IsPresent overwrites it with whatever folder it locates, so later calls reuse that
        /// folder.
        /// </summary>
        private string _settingsPath = string.Empty;
        /// <summary>
        /// When this is blank, log files are searched for under the settings folder instead;
        /// ResolveLogPath fills it in with that folder once acme.sh is found.
        /// </summary>
        private string _logPath = string.Empty;
        private ILogger? _logger;

        /// <summary>
        /// Used only when IsPresent falls back to scanning user home folders on non-Windows
        /// systems.
        /// </summary>
        private const string HomeFolderName = ".acme.sh";
        private const string WinSettingsPath = "C:\\acme.sh";
        private const string ScriptFileName = "acme.sh";
        private const string ConfigFilePattern = "*.conf";

        /// <summary>
        /// Appended to a domain conf to take it out of renewal. FindDomain accepts such files when
        /// asked for disabled items, and ItemIdFor checks for it on a sibling RSA conf.
        /// </summary>
        internal const string DisabledSuffix = ".removed";

        private const string AccountConfFile = "account.conf";
        /// <summary>
        /// Fallback CA endpoint used by DomainReader.Server when neither the domain conf's Le_API
        /// nor account.conf's DEFAULT_ACME_SERVER gives one.
        /// </summary>
        private const string DefaultServer = "https://acme.zerossl.com/v2/DV90";
        /// <summary>
        /// DecodeValue removes these markers and base64-decodes the text between them.
        /// </summary>
        private const string Base64Start = "__ACME_BASE64__START_";
        private const string Base64End = "__ACME_BASE64__END_";

        /// <summary>
        /// A new instance is built on each access. Id and Title are both the script file name, so
        /// SourceId, SourceName prefixes and the migration wrapper paths all derive from it.
        /// </summary>
        public static ProviderDefinition Definition => new ProviderDefinition
        {
            Id = ScriptFileName,
            Title = ScriptFileName,
            Description = "Queries local config for certificates managed by acme.sh",
            HelpUrl = "https://acme.sh",
            IsEnabled = true
        };

        /// <summary>
        /// A null prefs leaves both paths empty, so IsPresent has to discover the folder itself.
        /// </summary>
        public override void Init(ILogger logger, CertificateManagerPreference prefs)
        {
            _logger = logger;
            _settingsPath = prefs?.ConfigPath ?? "";
            _logPath = prefs?.LogPath ?? "";
        }

        public override ProviderDefinition GetProviderDefinition() => Definition;

        /// <summary>
        /// Each domain conf becomes one externally managed item. Its certificate details come from
        /// {domain}.cer in the same folder, and its renewal state comes from the log entries of the
        /// last day.
        /// </summary>
        public override async Task<List<ManagedCertificate>> GetManagedCertificates(ManagedCertificateFilter filter = null)
        {
            var managedCertificates = new List<ManagedCertificate>();
            // IsPresent may set _settingsPath here, so the folder below is the discovered one when
            // none was configured.
            if (!await IsPresent()) return managedCertificates;

            var settingsFolder = new DirectoryInfo(_settingsPath);
            if (!settingsFolder.Exists) return managedCertificates;

            // The version is taken from the script's third line when that line reads VER=x, giving
            // x; otherwise the item's SourceName ends in unknown.
            var version = "unknown";

            var scriptPath = Path.Combine(_settingsPath, ScriptFileName);
            if (File.Exists(scriptPath))
            {
                var lines = File.ReadAllLines(scriptPath);
                if (lines.Length > 2 && lines[2].StartsWith("VER=")) version = lines[2].Replace("VER=", string.Empty).Trim();
            }

            // IDs whose .cer was missing. A later success entry in the log must not mark these as
            // successfully renewed, because their certificate could not be read.
            var cannotRead = new HashSet<string>();

            try
            {
                // The search covers every subfolder, so it also finds confs that are not domain
                // confs. These are dropped by the Le_Domain check below.
                var configFiles = settingsFolder.GetFiles(ConfigFilePattern, SearchOption.AllDirectories);

                foreach (var conf in configFiles)
                {
                    try
                    {
                        var parsed = IniFileParser.Parse(File.ReadAllText(conf.FullName), _logger);
                        if (!parsed.ContainsKey("_global") || !parsed["_global"].ContainsKey("Le_Domain"))
                        {
                            _logger?.LogDebug("Skipping conf file {name}", conf.FullName);
                            continue;
                        }

                        // Quotes and spaces are trimmed, so a saved value of 'example.com' becomes
                        // example.com.
                        var domain = parsed["_global"]["Le_Domain"].Trim('\'', ' ');
                        var basePath = Path.GetDirectoryName(conf.FullName);
                        // GetDirectoryName gives null only for a root path, and no certificate can
                        // sit beside such a conf.
                        if (basePath == null) continue;

                        // The Id comes from ItemIdFor with the conf's folder, so FindDomain can
                        // later match it by recomputing the same value.
                        var managedCert = new ManagedCertificate
                        {
                            Id = ItemIdFor(domain, conf.Directory),
                            Name = domain,
                            ItemType = ManagedCertificateType.SSL_ExternallyManaged,
                            SourceId = Definition.Id,
                            SourceName = Definition.Title + "-" + version
                        };

                        // The item was just built from disk, so nothing about it counts as pending
                        // change.
                        managedCert.IsChanged = false;

                        // acme.sh keeps the certificate beside the conf as {domain}.cer, so a conf
                        // in example.com_ecc is read with example.com.cer from that folder.
                        var certPath = new FileInfo(Path.Combine(basePath, domain + ".cer"));
                        if (certPath.Exists)
                        {
                            PopulateManagedCertificateFromFile(_logger, managedCert, certPath);
                        }
                        else
                        {
                            SetCertificateUnreadable(_logger, managedCert, certPath.FullName);
                            // Recorded so that the log pass below leaves LastRenewalStatus unset
                            // for this item even if its renewal was logged as a success.
                            cannotRead.Add(managedCert.Id);
                        }

                        // Le_API is the CA endpoint this domain renews against.
                        if (parsed["_global"].TryGetValue("Le_API", out var api))
                        {
                            SetCertificateAuthority(managedCert, new[] { api.Trim('\'', ' ') });
                        }

                        managedCertificates.Add(managedCert);
                    }
                    catch (Exception ex)
                    {
                        // A conf that fails to parse is logged and skipped, and the other confs
                        // still load.
                        _logger?.LogError($"Failed to parse config: [{conf.FullName}] {ex}");
                    }
                }

                // Log results are searched by domain name and limited to the last day. They are
                // sorted newest first, so FirstOrDefault below picks each domain's latest result.
                // Because matching is by Name, RSA and ECC items for the same domain share that
                // result.
                var latestLogs = ParseLatestLogs(DateTimeOffset.UtcNow.AddDays(-1), managedCertificates.Select(l => l.Name ?? "<none>").ToList())
                    .OrderByDescending(l => l.StatusDate).ToList();

                foreach (var item in managedCertificates)
                {
                    var itemStatus = latestLogs.FirstOrDefault(l => l.ItemId == item.Name);

                    if (itemStatus != null)
                    {
                        // A success is applied only when the certificate was readable. Otherwise
                        // the status stays as PopulateManagedCertificateFromFile or
                        // SetCertificateUnreadable left it.
                        if (itemStatus.Status == "Success")
                        {
                            if (!cannotRead.Contains(item.Id))
                            {
                                item.LastRenewalStatus = RequestState.Success;
                            }
                        }
                        else
                        {
                            item.LastRenewalStatus = RequestState.Error;
                            item.RenewalFailureMessage = itemStatus.Message;
                            // The failure count is the number of Error results for the domain
                            // within the one-day window, so three failed runs in that day give 3.
                            item.RenewalFailureCount = latestLogs.Count(l => l.ItemId == item.Name && l.Status == "Error");
                        }
                    }
                }

            }
            catch (Exception exp) when (exp is IOException or UnauthorizedAccessException)
            {
                // Per-file errors are caught inside the loop, so this mainly covers listing the
                // folder. The items collected before the failure are still returned.
                _logger?.LogError("Monitoring Agent for acme.sh: failed to read one or more files from {settingsPath} - process may not have the required permissions: {exp}", _settingsPath, exp);
            }

            return managedCertificates;
        }

        /// <summary>
        /// Once acme.sh is found, a blank log path falls back to its settings folder and is stored,
        /// so later calls return it directly.
        /// </summary>
        public override async Task<string> ResolveLogPath()
        {
            if (string.IsNullOrWhiteSpace(_logPath) && await IsPresent())
            {
                _logPath = _settingsPath;
            }

            return _logPath;
        }

        /// <summary>
        /// A configured folder that exists wins. Otherwise well-known locations are tried, and the
        /// first hit is stored in _settingsPath.
        /// </summary>
        public override async Task<bool> IsPresent()
        {
            if (!string.IsNullOrEmpty(_settingsPath) && Directory.Exists(_settingsPath)) return true;

            // On Windows, C:\acme.sh is tried first, then acme.sh under the common application
            // data folder. On other systems, LE_WORKING_DIR is tried first, then ~/.acme.sh, and
            // only when both are missing a single .acme.sh folder under the user homes. Because ??
            // binds tighter than ?:, that last fallback belongs to the non-Windows branch alone.
            var located = RuntimeInformation.IsOSPlatform(OSPlatform.Windows)
                ? ConfigLocator.FirstExisting([WinSettingsPath,
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), ScriptFileName)])
                : ConfigLocator.FirstExisting([
                    Environment.GetEnvironmentVariable("LE_WORKING_DIR"),
                    ConfigLocator.ExpandHome("~/.acme.sh")])
                  ?? ConfigLocator.FindSingleInUserHomes(_logger, Definition.Title, [HomeFolderName]);

            if (located != null)
            {
                // Storing the located folder makes the next call return at the first check without
                // searching again.
                _settingsPath = located;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Collects (domain, status, date) results from recent logs and returns those dated at or
        /// after searchStart. Each file builds one result at a time and emits it once a domain, a
        /// status and a date are all known.
        /// </summary>
        private List<StatusLogResult> ParseLatestLogs(DateTimeOffset searchStart, List<string> searchIds)
        {
            // Same fallback as ResolveLogPath, but without storing the value.
            var logPath = string.IsNullOrWhiteSpace(_logPath) ? _settingsPath : _logPath;
            var statuses = new List<StatusLogResult>();
            var logsFolder = new DirectoryInfo(logPath);
            if (!logsFolder.Exists) return statuses;

            try
            {
                // The pattern matches any name containing .log, so rotated copies such as
                // acme.sh.log.1 are included.
                var logFiles = logsFolder.GetFiles("*.log*", SearchOption.AllDirectories);

                // only the most recently written logs are read
                foreach (var logFile in logFiles.OrderByDescending(f => f.LastWriteTime).Take(10))
                {
                    // Lines are split on \n only. A trailing \r remains, but the checks below use
                    // Contains and a regex anchored at the start, so they are unaffected.
                    var lines = File.ReadAllText(logFile.FullName).Split('\n');

                    // The current result carries over between lines until it is emitted, so a
                    // status, a domain and a date found on different lines combine into one
                    // result.
                    var result = new StatusLogResult();

                    foreach (var l in lines)
                    {
                        try
                        {
                            // Lines without the bracketed date prefix are ignored completely,
                            // including their text.
                            var dt = ParseLogLineDate(l);
                            if (dt != null)
                            {
                                //always use the latest matching dates in file
                                result.StatusDate = dt;

                                // This text marks a finished issue or renewal.
                                if (l.Contains(@"Your cert is in:"))
                                {
                                    result.Status = "Success";
                                }
                                else
                                {
                                    if (l.Contains("stopped retrying"))
                                    {
                                        result.Status = "Error";
                                        // The message is whatever follows the first ']', which
                                        // closes the date prefix, so "[date] reason" gives
                                        // "reason".
                                        result.Message = l.Split(']')[1].Trim();
                                    }
                                }

                                // The domain is set once per result, from the first line naming
                                // one. When several search IDs match the same line, the last one
                                // in searchIds wins.
                                if (result.ItemId == null)
                                {
                                    //check if log line contains domain
                                    foreach (var id in searchIds)
                                    {
                                        if (l.Contains($@"Renewing: '{id}'"))
                                        {
                                            result.ItemId = id;
                                        }
                                    }
                                }

                                if (result.ItemId != null)
                                {
                                    if (!string.IsNullOrWhiteSpace(result.Status))
                                    {
                                        if (result.StatusDate != null)
                                        {
                                            // StatusDate holds the date of the line being
                                            // processed, so an emitted result is dated by the line
                                            // that completed it.
                                            statuses.Add(result);
                                            //start a new result
                                            result = new StatusLogResult();
                                        }
                                    }
                                }
                            }
                        }
                        catch (Exception exp)
                        {
                            // A line that throws, for example one with no ']' after a failure
                            // marker, is logged and skipped, and the rest of the file is still
                            // read.
                            _logger?.LogError($"acme.sh: Error parsing log line: {l} {exp}");
                            continue;
                        }
                    }
                }
            }
            catch (Exception exp)
            {
                // Results gathered before the failure are still filtered and returned below.
                _logger?.LogError($"acme.sh: Error reading log files: {exp}");
            }

            // A result whose StatusDate is null would compare as false here, but results are only
            // added once a date is set.
            return statuses.Where(l => l.StatusDate >= searchStart).ToList();
        }

        /// <summary>
        /// Matches a prefix of the form [Www Mmm dd HH:mm:ss ZONE yyyy]. The day may be
        /// space-padded, and the zone is any token without whitespace.
        /// </summary>
        private static readonly Regex LogLineDate = new(@"^\[\w{3} (?<date>\w{3} +\d{1,2} \d{2}:\d{2}:\d{2}) (?<zone>\S+) (?<year>\d{4})\]", RegexOptions.Compiled);

        // acme.sh starts each log line with the date as `date` prints it, e.g.
        // [Thu Dec 18 12:00:00 UTC 2026], in the zone of the machine it runs on
        internal static DateTimeOffset? ParseLogLineDate(string line)
        {
            // A null line is treated as empty and so yields null.
            var match = LogLineDate.Match(line ?? "");
            // Runs of spaces are collapsed so that a space-padded single-digit day parses with the
            // one-digit d format, and the year is appended after the time to fit the exact format.
            if (!match.Success ||
                !DateTime.TryParseExact(Regex.Replace(match.Groups["date"].Value, " +", " ") + " " + match.Groups["year"].Value, "MMM d HH:mm:ss yyyy",
                    System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var date))
            {
                return null;
            }

            // Only UTC and GMT are read as offset zero. Any other zone name is taken to be this
            // machine's local zone, using its offset at that date so daylight saving applies. The
            // parsed DateTime has an unspecified Kind, which is why any offset is accepted by the
            // constructor.
            var offset = match.Groups["zone"].Value is "UTC" or "GMT" ? TimeSpan.Zero : TimeZoneInfo.Local.GetUtcOffset(date);
            return new DateTimeOffset(date, offset);
        }

        // an ECC certificate sits in a {domain}_ecc folder; when the RSA one for the same
        // domain sits beside it in its own {domain} folder, the ID has to tell the two apart
        internal static string ItemIdFor(string domain, DirectoryInfo? folder)
        {
            // The ID stays keyed by the bare domain unless an RSA setup for the same domain exists
            // beside the ECC one.
            var renewalId = domain;

            // Only a folder whose name ends in _ecc, and that has a parent, is checked for a twin.
            if (folder?.Parent != null && folder.Name.EndsWith("_ecc", StringComparison.Ordinal))
            {
                // The RSA twin is expected at {parent}/{domain}/{domain}.conf, and a removed one
                // counts too, so the ID does not change when the RSA conf is disabled.
                var other = Path.Combine(folder.Parent.FullName, domain, domain + ".conf");
                // With example.com_ecc beside example.com, the ECC item is keyed by
                // example.com_ecc. An ECC folder on its own keeps example.com, so its ID matches
                // the one an RSA-only setup would get.
                if (File.Exists(other) || File.Exists(other + DisabledSuffix)) renewalId = domain + "_ecc";
            }

            // The prefix marks this source, and the URL-safe base64 form keeps the domain usable
            // inside an ID.
            return "ext-acme.sh-" + Syvivel.Management.Util.ToUrlSafeBase64String(renewalId);
        }

        /// <summary>
        /// Describes how DisableSourceItem works. Because the renamed conf no longer matches
        /// *.conf, GetManagedCertificates stops listing the item, which is why it counts as hidden
        /// from monitoring.
        /// </summary>
        public MigrationSourceCapabilities GetMigrationCapabilities() => new()
        {
            DisableMethod = "Renames the domain's conf to .conf.removed, as acme.sh --remove does, so acme.sh no longer renews it",
            DisabledItemHiddenFromMonitoring = true,
            CanDisableSingleItem = true,
            RequiresIdleTool = true
        };

        /// <summary>
        /// Only active confs are planned, so a domain already taken out of renewal gives null.
        /// </summary>
        public async Task<ExternalMigrationPlan?> PrepareMigrationPlan(string itemId, ExternalMigrationContext context, IDictionary<string, string> inputs)
        {
            var read = await GetReader(itemId, includeDisabled: false);
            return read == null ? null : MigrationPlanMapper.Map(read.Description, context, inputs);
        }

        /// <summary>
        /// Unlike the plan, a missing active conf is an error here rather than null.
        /// </summary>
        public async Task<ConfigDictionary?> ResolveCredentialValues(string itemId, ExternalMigrationCredentialDraft draft)
        {
            var read = await GetReader(itemId, includeDisabled: false)
                       ?? throw new InvalidOperationException("The acme.sh certificate could not be found.");
            return read.Secrets.Resolve(draft);
        }

        /// <summary>
        /// Disabled confs are included, so the certificate can still be read after cut over.
        /// keepData true asks the loader to keep the material rather than only describe it.
        /// </summary>
        public async Task<SourceCertificateMaterial?> GetCurrentCertificate(string itemId)
        {
            var read = await GetReader(itemId, includeDisabled: true);
            return read?.ReadCertificate(true, out _);
        }

        /// <summary>
        /// Like GetCurrentCertificate, this still reads the account after the conf has been
        /// disabled.
        /// </summary>
        public async Task<SourceAccountMaterial?> GetAccount(string itemId) => (await GetReader(itemId, includeDisabled: true))?.ReadAccount(out _);

        /// <summary>
        /// Renames the domain's conf so acme.sh skips it. Finding it already renamed counts as
        /// success, and nothing is touched.
        /// </summary>
        public async Task<SourceChangeResult> DisableSourceItem(string itemId)
        {
            var entry = await FindDomain(itemId, includeDisabled: true);
            if (entry == null) return new SourceChangeResult(false, "The acme.sh certificate could not be found.");
            if (entry.IsDisabled) return new SourceChangeResult(true, "The acme.sh certificate is already removed from renewal.");

            return WhenAcmeShIdle(() =>
            {
                // appending .removed to the end is exactly the rename acme.sh --remove does
                var disabledPath = entry.File.FullName + DisabledSuffix;
                // An existing .removed file is left alone rather than overwritten, and the rename
                // is refused.
                if (File.Exists(disabledPath)) return new SourceChangeResult(false, disabledPath + " already exists.");

                // example.com.conf becomes example.com.conf.removed, which FindDomain then reports
                // as disabled.
                File.Move(entry.File.FullName, disabledPath);
                return new SourceChangeResult(true, $"Renamed {entry.File.Name} to {Path.GetFileName(disabledPath)}, as acme.sh --remove does, so acme.sh no longer renews it.");
            });
        }

        /// <summary>
        /// Reverses DisableSourceItem. An active conf counts as already restored.
        /// </summary>
        public async Task<SourceChangeResult> RestoreSourceItem(string itemId)
        {
            var entry = await FindDomain(itemId, includeDisabled: true);
            if (entry == null) return new SourceChangeResult(false, "The acme.sh certificate could not be found.");
            if (!entry.IsDisabled) return new SourceChangeResult(true, "The acme.sh certificate is already renewed by acme.sh.");

            return WhenAcmeShIdle(() =>
            {
                // The suffix is cut from the end, so example.com.conf.removed becomes
                // example.com.conf.
                var restoredPath = entry.File.FullName[..^DisabledSuffix.Length];
                // When an active conf has reappeared in the meantime, the removed one is kept so
                // that neither is lost.
                if (File.Exists(restoredPath)) return new SourceChangeResult(false, restoredPath + " already exists, so the removed certificate was left as it is.");

                File.Move(entry.File.FullName, restoredPath);
                return new SourceChangeResult(true, "Renamed the conf back to " + Path.GetFileName(restoredPath) + ", so acme.sh renews it again.");
            });
        }

        /// <summary>
        /// Builds the list of files RemoveSourceItem may delete. It stays blocked while acme.sh
        /// still renews the domain, but the file list is filled either way so a preview can show
        /// it.
        /// </summary>
        public async Task<SourceRemovalManifest> PlanSourceRemoval(string itemId)
        {
            var manifest = new SourceRemovalManifest { SourceItemId = itemId };

            var entry = await FindDomain(itemId, includeDisabled: true);
            if (entry == null)
            {
                manifest.BlockedReason = "The acme.sh certificate could not be found.";
                return manifest;
            }

            // Deletion requires the conf to be disabled first, so removal follows a cut over that
            // took the domain out of renewal.
            if (!entry.IsDisabled) manifest.BlockedReason = "The certificate is renewed by acme.sh again, so it is not removed. Cut over again first.";

            // files installed with --install-cert are left, as the migrated item now writes them
            var installed = RealPaths(entry).Values.Select(Path.GetFullPath).ToHashSet(StringComparer.OrdinalIgnoreCase);

            // Every file under the domain folder is listed except those installed elsewhere
            // through its --install-cert paths. The list is sorted so that two plans of the same
            // folder compare equal.
            manifest.FilesToDelete.AddRange(Directory.GetFiles(entry.Folder.FullName, "*", SearchOption.AllDirectories)
                .Where(f => !installed.Contains(Path.GetFullPath(f)))
                .OrderBy(f => f));

            // the account and its DNS settings, the cron job and the folders of other
            // certificates must all be left alone
            manifest.Kept.Add("acme.sh's account.conf and ca folder, which hold the account and DNS API settings other certificates may use");
            // Only the domain folder is deleted; these shared parts of acme.sh stay.
            manifest.Kept.Add("acme.sh's cron job, which renews any other certificates");

            // Only installed paths that were actually set are listed, as given by RealPaths.
            if (installed.Any()) manifest.Kept.Add("The installed files " + string.Join(", ", installed) + ", which the migrated item now writes");

            return manifest;
        }

        /// <summary>
        /// Deletes the previewed files, provided a fresh plan agrees with the manifest the caller
        /// saw.
        /// </summary>
        public async Task<SourceChangeResult> RemoveSourceItem(string itemId, SourceRemovalManifest manifest)
        {
            // plan again, so only the files that were previewed are deleted
            var fresh = await PlanSourceRemoval(itemId);
            // The item may have been restored or removed since the preview, and the fresh plan's
            // reason is returned as is.
            if (fresh.BlockedReason != null) return new SourceChangeResult(false, fresh.BlockedReason);

            // The comparison ignores order and case but needs exactly the same set of paths, so a
            // file added to or removed from the folder since the preview stops the deletion.
            if (!fresh.FilesToDelete.ToHashSet(StringComparer.OrdinalIgnoreCase)
                .SetEquals(manifest.FilesToDelete))
            {
                return new SourceChangeResult(false, "The files to delete have changed since the removal was previewed. Preview it again.");
            }

            // Looked up again to reach the domain folder once its files are gone.
            var entry = await FindDomain(itemId, includeDisabled: true);

            return WhenAcmeShIdle(() =>
            {
                // The manifest's files equal the fresh plan's at this point, so only previewed
                // files are deleted, and files already gone are skipped.
                foreach (var f in manifest.FilesToDelete)
                {
                    if (File.Exists(f)) File.Delete(f);
                }

                // empty subfolders would be left behind, so take the whole folder down, but
                // only when no file was left in it
                if (entry != null && entry.Folder.Exists &&
                    !entry.Folder.EnumerateFileSystemInfos("*", SearchOption.AllDirectories).Any(f => f is FileInfo))
                {
                    // When an installed file lies inside the folder, a file remains and the folder
                    // is kept, with its remaining subfolders.
                    entry.Folder.Delete(true);
                }

                // The noun follows the count, so 1 gives "1 file" and 3 gives "3 files".
                return new SourceChangeResult(true, $"Deleted the acme.sh domain folder's {manifest.FilesToDelete.Count} file{(manifest.FilesToDelete.Count == 1 ? "" : "s")}.");
            });
        }

        /// <summary>
        /// Runs a change to acme.sh's files only while no acme.sh process is running, so a renewal
        /// in progress does not see half-moved files. Any exception the action throws becomes a
        /// failed result carrying its message.
        /// </summary>
        private static SourceChangeResult WhenAcmeShIdle(Func<SourceChangeResult> action)
        {
            if (MigrationFiles.IsProcessRunning([ScriptFileName])) return new SourceChangeResult(false, "acme.sh is running. Try again when it has finished.");
            try { return action(); }
            catch (Exception exp) { return new SourceChangeResult(false, exp.Message); }
        }

        // acme.sh keys item IDs off the domain the certificate is for, so that is how the item
        // passed to export, import and the source actions is found too
        internal async Task<DomainEntry?> FindDomain(string itemId, bool includeDisabled)
        {
            // IsPresent also fills _settingsPath when it was not configured.
            if (!await IsPresent()) return null;

            // Only names ending in .conf, or in .conf.removed when disabled ones are wanted,
            // survive the filter. Active confs are ordered first because false sorts before true,
            // so an active conf wins over a removed one with the same ID.
            var files = new DirectoryInfo(_settingsPath).GetFiles("*.conf*", SearchOption.AllDirectories)
                .Where(f => f.Name.EndsWith(".conf", StringComparison.Ordinal)
                            || (includeDisabled && f.Name.EndsWith(".conf" + DisabledSuffix, StringComparison.Ordinal)))
                .OrderBy(f => f.Name.EndsWith(DisabledSuffix, StringComparison.Ordinal));

            foreach (var file in files)
            {
                try
                {
                    // The bytes are read once and used for both parsing and the hash, so the hash
                    // matches exactly the text that was parsed.
                    var bytes = await File.ReadAllBytesAsync(file.FullName);
                    var values = ParseConf(System.Text.Encoding.UTF8.GetString(bytes));

                    // Confs without a domain, such as account.conf or a CA's ca.conf, are skipped.
                    if (!values.TryGetValue("Le_Domain", out var domain) || string.IsNullOrWhiteSpace(domain)) continue;
                    // The ID is recomputed the same way GetManagedCertificates builds it,
                    // including the _ecc twin check.
                    if (ItemIdFor(domain, file.Directory) != itemId) continue;

                    return new DomainEntry
                    {
                        File = file,
                        Domain = domain,
                        IsDisabled = !file.Name.EndsWith(".conf", StringComparison.Ordinal),
                        Hash = MigrationFiles.FileHash(bytes),
                        Values = values
                    };
                }
                catch (Exception exp)
                {
                    // An unreadable conf is logged, and the search moves on to the next file.
                    _logger?.LogWarning("acme.sh: could not read {file}: {error}", file.FullName, exp.Message);
                }
            }

            return null;
        }

        /// <summary>
        /// Finds the domain and builds a fully described reader. For an active conf it also runs a
        /// full monitoring scan to pick up the item's last renewal error and certificate
        /// thumbprint.
        /// </summary>
        private async Task<DomainReader?> GetReader(string itemId, bool includeDisabled)
        {
            var entry = await FindDomain(itemId, includeDisabled);
            if (entry == null) return null;

            // the monitored item gives the last renewal error and the thumbprint of the
            // current certificate; a disabled one is no longer monitored
            var managed = entry.IsDisabled
                ? null
                : (await GetManagedCertificates()).FirstOrDefault(i => i.Id == itemId);

            // Describe has to run before Description or Secrets are used, because it fills both.
            var reader = new DomainReader(this, entry, managed);
            reader.Describe();
            return reader;
        }

        /// <summary>
        /// Parses shell-style KEY=value lines. Blank lines and lines starting with # are skipped,
        /// and a leading export is dropped. A later duplicate key replaces an earlier one, and keys
        /// are compared case-sensitively. For example, export Le_Domain='example.com' gives
        /// Le_Domain = example.com.
        /// </summary>
        internal static ConfigDictionary ParseConf(string text)
        {
            var values = new ConfigDictionary(StringComparer.Ordinal);

            foreach (var line in text.Split('\n'))
            {
                var l = line.Trim();
                if (l.Length == 0 || l.StartsWith('#')) continue;

                if (l.StartsWith("export ", StringComparison.Ordinal)) l = l["export ".Length..].TrimStart();

                var i = l.IndexOf('=');
                // Lines with no '=' or with nothing before it are skipped.
                if (i <= 0) continue;

                // The split is at the first '=', so a value may itself contain '=' signs.
                values[l[..i].Trim()] = DecodeValue(l[(i + 1)..].Trim());
            }

            return values;
        }

        /// <summary>
        /// One pair of matching outer quotes is removed, single or double. A marked base64 value is
        /// then decoded, and if it is not valid base64 the value is returned with its markers still
        /// on.
        /// </summary>
        private static string DecodeValue(string value)
        {
            if (value.Length >= 2 && ((value[0] == '\'' && value[^1] == '\'') || (value[0] == '"' && value[^1] == '"')))
                value = value[1..^1];

            // acme.sh saves some values base64 encoded between these markers
            if (value.StartsWith(Base64Start, StringComparison.Ordinal) && value.EndsWith(Base64End, StringComparison.Ordinal))
            {
                try
                {
                    return System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(
                        value[Base64Start.Length..^Base64End.Length]));
                }
                catch (FormatException) { }
            }

            return value;
        }

        /// <summary>
        /// Maps the names of the output files to the paths set with --install-cert. Blank settings
        /// are left out, so a conf with only Le_RealCertPath and Le_RealKeyPath gives pemcrt and
        /// pemkey alone.
        /// </summary>
        private static Dictionary<string, string> RealPaths(DomainEntry entry)
        {
            // only the paths --install-cert was given
            return new Dictionary<string, string>
            {
                { "pemcrt", "Le_RealCertPath" },
                { "pemintermediates", "Le_RealCACertPath" },
                { "pemkey", "Le_RealKeyPath" },
                { "pemcrtpartialchain", "Le_RealFullChainPath" }
            }.Where(p => entry.Get(p.Value) != null).ToDictionary(p => p.Key, p => entry.Get(p.Value)!);
        }

        /// <summary>
        /// One domain conf as found by FindDomain, with its parsed values and the hash of its raw
        /// bytes.
        /// </summary>
        internal sealed class DomainEntry
        {
            public FileInfo File { get; init; } = null!;
            /// <summary>
            /// The conf's own folder, which also holds the domain's .cer, .key and ca.cer files.
            /// </summary>
            public DirectoryInfo Folder => File.Directory!;
            public string Domain { get; init; } = string.Empty;
            public bool IsDisabled { get; init; }
            public string Hash { get; init; } = string.Empty;
            public Dictionary<string, string> Values { get; init; } = new();

            /// <summary>
            /// A blank value counts as missing, so callers only ever see null or text.
            /// </summary>
            public string? Get(string name) => Values.TryGetValue(name, out var value) && !string.IsNullOrWhiteSpace(value) ? value : null;
        }

        /// <summary>
        /// Turns one domain's conf, plus account.conf and the CA account folder, into a
        /// SourceRenewalDescription. It registers secrets whose values are read from disk only when
        /// they are resolved.
        /// </summary>
        internal sealed class DomainReader
        {
            private readonly AcmeSh _tool;
            private readonly DomainEntry _entry;
            private readonly ManagedCertificate? _item;
            private readonly ConfigDictionary _account;
            private readonly string _accountConfPath;

            public SourceRenewalDescription Description { get; } = new();
            public MigrationSecrets Secrets { get; }

            public DomainReader(AcmeSh tool, DomainEntry entry, ManagedCertificate? item)
            {
                _tool = tool;
                _entry = entry;
                _item = item;
                // account.conf sits at the top of the settings folder. When it is missing,
                // settings fall back to the domain conf and the built-in defaults.
                _accountConfPath = Path.Combine(tool._settingsPath, AccountConfFile);
                _account = File.Exists(_accountConfPath) ? ParseConf(File.ReadAllText(_accountConfPath)) : new();
                // Secrets are attached to the same Description that Describe fills.
                Secrets = new MigrationSecrets(Description);
            }

            private static string Tool => Definition.Title;

            /// <summary>
            /// Also treats a literal "no" as unset, so checks such as Get("Le_ReloadCmd") != null
            /// skip options saved as no.
            /// </summary>
            private string? Get(string name)
            {
                var value = _entry.Get(name);
                return value == null || value == "no" ? null : value;
            }

            private string Domain => _entry.Domain;

            private string FolderFile(string name) => Path.Combine(_entry.Folder.FullName, name);

            /// <summary>
            /// The domain's own Le_API wins, then account.conf's DEFAULT_ACME_SERVER, then
            /// DefaultServer.
            /// </summary>
            private string Server => Get("Le_API") ?? _account.GetValueOrDefault("DEFAULT_ACME_SERVER") ?? DefaultServer;

            /// <summary>
            /// Identifiers are filled before DescribeValidations, which maps validation methods to
            /// identifiers by position. The account and certificate are read here only for their
            /// notes, with keepData false for the certificate.
            /// </summary>
            public void Describe()
            {
                Description.ProviderId = Definition.Id;
                Description.ProviderTitle = Tool;
                Description.ItemId = ItemIdFor(Domain, _entry.Folder);
                Description.Name = Domain;
                // The folder name tells an ECC setup from an RSA one, for example example.com_ecc
                // against example.com.
                Description.RenewalId = _entry.Folder.Name;
                Description.SourcePath = _entry.File.FullName;
                Description.FileHash = _entry.Hash;

                Description.CaEndpoints = new List<string> { Server };
                // The domain comes first and then Le_Alt's comma-separated names, with duplicates
                // dropped and order kept. Le_Domain a with Le_Alt "b, a" gives [a, b].
                Description.Identifiers = new[] { Domain }
                    .Concat((Get("Le_Alt") ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                    .Distinct().ToList();

                DescribeRequest();
                DescribeValidations();
                DescribeOutputs();
                DescribeInstallations();

                // the monitored item carries the last renewal error read from acme.sh's log
                if (_item?.LastRenewalStatus == RequestState.Error && !string.IsNullOrWhiteSpace(_item.RenewalFailureMessage))
                {
                    // Only an error that the log pass attached to the monitored item is carried
                    // over. A disabled conf has no item, so it adds none.
                    Description.LastRunErrors.Add(_item.RenewalFailureMessage);
                }

                // ReadAccount also sets AccountReadable when it succeeds.
                ReadAccount(out var accountNote);
                Description.AccountDescription = accountNote;

                ReadCertificate(false, out var certificateNote);
                Description.CurrentCertificateNote = certificateNote;
            }

            private void DescribeRequest()
            {
                // Without a saved length, the folder decides: an _ecc folder is taken as ec-256
                // and any other as RSA 2048.
                var length = Get("Le_Keylength")
                             ?? (_entry.Folder.Name.EndsWith("_ecc", StringComparison.Ordinal) ? "ec-256" : "2048");

                // ec-384 gives key type ec with curve secp384r1. A size not in the table is passed
                // on unchanged as the curve name.
                if (length.StartsWith("ec-", StringComparison.OrdinalIgnoreCase))
                {
                    Description.KeyType = "ec";

                    // acme.sh names the curve by its size
                    Description.EcCurve = length[3..] switch { "256" => "secp256r1", "384" => "secp384r1", "521" => "secp521r1", var curve => curve };
                }
                else
                {
                    Description.KeyType = "rsa";
                    // "4096" gives 4096 bits, and a value that is not a number gives 2048.
                    Description.RsaKeyBits = int.TryParse(length, out var bits) ? bits : 2048;
                }

                // The key is reused unless Le_ForceNewDomainKey is exactly 1.
                Description.ReusePrivateKey = Get("Le_ForceNewDomainKey") != "1";
                Description.OcspMustStaple = Get("Le_OCSP_Staple") == "1";
                Description.PreferredIssuer = Get("Le_Preferred_Chain");
                Description.CertificateProfile = Get("Le_Certificate_Profile");

                // "+(n)d" is a relative validity, which maps to the item's validity days;
                // a fixed end date does not
                if (Get("Le_Valid_To") is { } validTo)
                {
                    // "+90d" gives 90 validity days. Any other form, such as a fixed end, is only
                    // reported as not migrated.
                    if (Regex.Match(validTo, @"^\+(\d+)d$") is { Success: true } relative) Description.ValidDays = int.Parse(relative.Groups[1].Value);
                    else Description.UnmappedSettings.Add($"The requested validity end {validTo} is not migrated.");
                }

                // Only a positive whole number is taken; anything else leaves RenewalDays as it
                // was.
                if (int.TryParse(Get("Le_RenewalDays"), out var renewalDays) && renewalDays > 0) Description.RenewalDays = renewalDays;

                // the alias modes point validation at another domain's zone, which is not migrated
                foreach (var setting in new[] { "Le_ChallengeAlias", "Le_DomainAlias" })
                {
                    // Alias values are comma-separated, one for each identifier. The setting
                    // blocks migration when any entry is neither empty nor "no".
                    if (Get(setting) is { } alias && alias.Split(',', StringSplitOptions.None).Any(v => v.Length > 0 && v != "no"))
                    {
                        Description.Unrecognised.Add(new SourceUnrecognised
                        {
                            Category = "Validation",
                            Description = $"{Tool} validates through DNS alias mode ({setting} {alias}), which is not migrated. Set up a challenge delegation on the item instead.",
                            IsBlocker = true
                        });
                    }
                }
            }

            /// <summary>
            /// Reads Le_Webroot with _entry.Get rather than Get, so the value no, which means
            /// standalone mode, reaches DescribeValidation instead of being dropped.
            /// </summary>
            private void DescribeValidations()
            {
                // An empty Le_Webroot splits into one empty method, which DescribeValidation
                // reports as kind Unknown named none.
                var methods = (_entry.Get("Le_Webroot") ?? "").Split(',', StringSplitOptions.TrimEntries);

                // a single method applies to every identifier; otherwise they go by position,
                // with the last one doing for any identifiers beyond them
                var mapped = Description.Identifiers.Select((identifier, i) => new
                {
                    Identifier = identifier,
                    Method = methods.Length == 1 ? methods[0] : i < methods.Length ? methods[i] : methods.LastOrDefault() ?? ""
                }).GroupBy(i => i.Method).ToList();

                // With identifiers a, b, c and methods "dns_a,/var/www", a is mapped to dns_a and
                // both b and c to /var/www, giving two groups. Each group then gets its own scope.
                foreach (var group in mapped)
                {
                    // When all identifiers share one method, the scope is null, so the single
                    // validation applies to the whole item.
                    DescribeValidation(group.Key, mapped.Count > 1 ? group.Select(i => i.Identifier).ToList() : null,
                        group.Select(i => i.Identifier).ToList());
                }
            }

            /// <summary>
            /// Turns one acme.sh validation method into a SourceValidation. The acme-dns case adds
            /// its own per-identifier validations and returns early.
            /// </summary>
            private void DescribeValidation(string method, List<string>? scope, List<string> identifiers)
            {
                // nginx:<conf file> names the config the challenge is answered from; only the
                // server matters here
                if (method.StartsWith("nginx:", StringComparison.Ordinal)) method = "nginx";

                // Identifiers may be null here, meaning the validation covers every identifier.
                var validation = new SourceValidation { Identifiers = scope!, SourceName = method };

                switch (method)
                {
                    // "no" is acme.sh's standalone mode, which serves the challenge itself, on
                    // Le_HTTPPort or port 80 when that is unset.
                    case "no":
                        validation.Kind = SourceValidationKinds.HttpSelfHosting;
                        validation.SourceName = "Standalone";
                        validation.Parameters["Port"] = Get("Le_HTTPPort") ?? "80";
                        break;
                    // Plain "dns" is acme.sh's manual DNS mode, where the TXT records are added by
                    // hand.
                    case "dns":
                        validation.Kind = SourceValidationKinds.Manual;
                        validation.SourceName = "Manual DNS";
                        break;
                    case "nginx":
                    case "apache":
                        validation.Kind = SourceValidationKinds.HttpSelfHosting;
                        validation.Notes.Add($"{Tool} answered http-01 challenges through {method}'s own configuration. The http challenge server here needs port 80, which {method} holds, so change the migrated item to a challenge folder {method} serves at /.well-known/acme-challenge/, or to DNS validation, before cut over.");
                        break;
                    case "stateless":
                        // the web server answers from the account thumbprint, which has no equivalent here
                        validation.Kind = SourceValidationKinds.Unknown;
                        validation.SourceName = "Stateless mode (the web server answers from the account thumbprint)";
                        break;
                    // "tls" and "alpn" both stand for the tls-alpn-01 challenge.
                    case "tls" or "alpn":
                        validation.Kind = SourceValidationKinds.TlsAlpn;
                        break;
                    case "dns_acmedns":
                        // acme-dns needs one registration per identifier, so the validation built
                        // above is dropped and not added.
                        DescribeAcmeDns(scope, identifiers);
                        return;
                    case "dns_nsupdate":
                        DescribeNsUpdate(validation);
                        break;
                    case "dns_gcloud":
                        // No options are read for gcloud; it signs in through the gcloud tool's
                        // own account, noted as ambient authentication.
                        MigrationDns.Describe(validation, MigrationCatalogue.GetAlias(MigrationCatalogue.AcmeShDnsAliases, method)!, Array.Empty<KeyValuePair<string, string>>(), v => v, v => v, v => v);
                        validation.AmbientAuthentication = "with the gcloud command line tool's signed in account";
                        break;
                    // Other dns_ hooks known to the alias catalogue are described with their saved
                    // options. Unknown ones become a plain DNS validation with no provider set.
                    case var _ when method.StartsWith("dns_", StringComparison.Ordinal):
                        if (MigrationCatalogue.GetAlias(MigrationCatalogue.AcmeShDnsAliases, method) is { } alias) DescribeDns(validation, alias);
                        else validation.Kind = SourceValidationKinds.Dns;
                        break;
                    default:
                        // anything else is the webroot folder the challenge files were written to
                        if (method != "")
                        {
                            validation.Kind = SourceValidationKinds.HttpFileSystem;
                            validation.SourceName = "Webroot";
                            validation.Parameters["Path"] = method;
                        }
                        else
                        {
                            validation.Kind = SourceValidationKinds.Unknown;
                            validation.SourceName = "none";
                        }
                        break;
                }

                // Added for every method except acme-dns, which returned above.
                Description.Validations.Add(validation);
            }

            /// <summary>
            /// Finds a saved DNS API setting and where it came from. The domain conf is checked
            /// first under SAVED_name and then under name, followed by account.conf in the same
            /// order. The account lookup skips blank values but not the value no.
            /// </summary>
            private (string? Value, string Location) Saved(string name)
            {
                // the domain's conf first, then account.conf
                foreach (var key in new[] { "SAVED_" + name, name })
                {
                    if (_entry.Get(key) is { } inDomain) return (inDomain, _entry.File.FullName);
                }

                foreach (var key in new[] { "SAVED_" + name, name })
                {
                    if (_account.TryGetValue(key, out var inAccount) && !string.IsNullOrWhiteSpace(inAccount)) return (inAccount, _accountConfPath);
                }

                return (null, "");
            }

            /// <summary>
            /// Registers a secret keyed by its location and name. Its value is looked up again when
            /// resolved, so the value used is the one saved at that moment.
            /// </summary>
            private string AddSavedSecret(string name)
            {
                var (_, source) = Saved(name);
                return Secrets.Add($"{source}:{name}", name + " (" + source + ")",
                    source == _accountConfPath,
                    () =>
                    {
                        var (value, _) = Saved(name);
                        // When the setting has been removed since it was described, resolving
                        // reports that instead of returning a value.
                        return value == null ? (null, name + " is no longer saved") : (value, null);
                    },
                    false, null);
            }

            /// <summary>
            /// The file is read only when the secret is resolved, and a read failure is returned as
            /// the error message.
            /// </summary>
            private string AddFileSecret(string path) => Secrets.Add("file:" + path, path,
                true,
                () => { try { return (File.ReadAllText(path), null); } catch (Exception exp) { return (null, exp.Message); } },
                false, null);

            /// <summary>
            /// Collects every option the provider alias knows, including ambient-authentication and
            /// file options, that has a non-blank saved value, and hands them to MigrationDns with
            /// the two secret factories.
            /// </summary>
            private void DescribeDns(SourceValidation validation, DnsProviderAlias alias)
            {
                // saved in the domain's conf or in account.conf
                var options = alias.Options.Keys.Concat(alias.AmbientAuthOptions).Concat(alias.FileOptions.Keys)
                    .Select(n => new KeyValuePair<string, string>(n, Saved(n).Value ?? ""))
                    .Where(o => o.Value.Length > 0)
                    .ToList();

                // Options that stand for ambient authentication are described as using a managed
                // identity.
                MigrationDns.Describe(validation, alias, options,
                    AddSavedSecret, AddFileSecret,
                    _ => "with a managed identity");

                // A route53 hook with no saved access key relied on the environment's AWS
                // credentials, so that is recorded as its ambient authentication.
                if (alias.Key == "route53" && !options.Any(o => o.Key == "AWS_ACCESS_KEY_ID"))
                {
                    validation.AmbientAuthentication = "with the AWS credentials of its environment or the machine's IAM role";
                }

                if (alias.Key == "azure")
                {
                    validation.Notes.Add("The Azure DNS provider here needs the resource group of the zone, which acme.sh finds itself. Set it on the migrated item.");
                }
            }

            /// <summary>
            /// Maps acme.sh's nsupdate hook to the RFC 2136 provider.
            /// </summary>
            private void DescribeNsUpdate(SourceValidation validation)
            {
                validation.Kind = SourceValidationKinds.Dns;
                validation.DnsProvider = "rfc2136";
                validation.SourceName = MigrationCatalogue.GetDnsProvider("rfc2136")!.Title;

                // The server, port and zone settings copy across under the provider's own option
                // names when they are saved.
                foreach (var (acmeName, option) in new[] { ("NSUPDATE_SERVER", "DDNSNameserver"), ("NSUPDATE_SERVER_PORT", "DDNSPort"), ("NSUPDATE_ZONE", "DDNSZone") })
                {
                    if (Saved(acmeName).Value is { } value) validation.Parameters[option] = value;
                }

                // NSUPDATE_KEY names a BIND key file rather than holding the secret, so the
                // name, algorithm and base64 secret all have to be read out of it
                if (Saved("NSUPDATE_KEY").Value is not { } keyFile) return;

                // The key name and algorithm are copied as plain parameters, with the algorithm
                // lowercased, so HMAC-SHA256 becomes hmac-sha256. They are skipped when the file
                // cannot be read now.
                if (ReadKeyFile(keyFile).Match is { } key)
                {
                    validation.Parameters["DDNSKeyName"] = key.Groups["name"].Value;
                    validation.Parameters["DDNSKeyType"] = key.Groups["algorithm"].Value.ToLowerInvariant();
                }

                // The secret is registered even when the key file is unreadable now. It is read
                // from the file when resolved, and an error is returned if the file is still
                // unusable.
                validation.SecretParameters["DDNSKeyValueInsecure"] = Secrets.Add(
                    "file:" + keyFile + ":secret", "TSIG key (" + keyFile + ")", true,
                    () => { var (match, error) = ReadKeyFile(keyFile); return match == null ? (null, error) : (match.Groups["secret"].Value, null); },
                    false, null);
            }

            /// <summary>
            /// Finds a block of the form key "name" { algorithm x; secret "..."; }, which may span
            /// lines. The algorithm has to come before the secret inside the block.
            /// </summary>
            private static (Match? Match, string? Error) ReadKeyFile(string path)
            {
                try
                {
                    // The match also fails when the algorithm follows the secret, and that case is
                    // reported as not being a TSIG key file.
                    var match = Regex.Match(File.ReadAllText(path), @"key\s+""?(?<name>[^""\s{]+)""?\s*\{[^}]*?algorithm\s+(?<algorithm>[\w-]+)\s*;[^}]*?secret\s+""(?<secret>[^""]+)""", RegexOptions.Singleline);
                    return match.Success ? (match, null) : (null, "it is not a TSIG key file");
                }
                catch (Exception exp)
                {
                    return (null, exp.Message);
                }
            }

            /// <summary>
            /// Builds a separate acme-dns validation for each identifier. Each identifier's
            /// username, password and subdomain are picked by its position among all identifiers.
            /// </summary>
            private void DescribeAcmeDns(List<string>? scope, List<string> identifiers)
            {
                // one registration per identifier, space separated in the order they are issued
                // in, the last doing for the rest when there are fewer; ACMEDNS_BASE_URL is singular
                var baseUrl = Saved("ACMEDNS_BASE_URL").Value;

                foreach (var identifier in identifiers)
                {
                    // The position is taken in the full identifier list, not in this group, so the
                    // registrations line up with acme.sh's order.
                    var index = Description.Identifiers.IndexOf(identifier);

                    string? Registration(string name)
                    {
                        var rest = (Saved(name).Value ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries);
                        if (rest.Length == 0) return null;
                        // With usernames "u1 u2" and three identifiers, the third identifier's
                        // index of 2 is past the end, so it takes u2.
                        return index < rest.Length ? rest[index] : rest[^1];
                    }

                    // Each validation covers one identifier, so a missing registration affects
                    // that identifier alone.
                    var validation = new SourceValidation { Kind = SourceValidationKinds.Dns, DnsProvider = "acme-dns", SourceName = "acme-dns", Identifiers = new() { identifier } };
                    if (baseUrl != null) validation.Parameters["api"] = baseUrl;

                    validation.SecretParameters["credentials_json"] = Secrets.Add(
                        "acme-dns:" + identifier, $"acme-dns registration for {identifier} ({_accountConfPath})", true,
                        () =>
                        {
                            var username = Registration("ACMEDNS_USERNAME");
                            var password = Registration("ACMEDNS_PASSWORD");
                            var subDomain = Registration("ACMEDNS_SUBDOMAIN");

                            if (username == null || password == null || subDomain == null)
                                return (null, "the acme-dns registration is not saved");

                            // The full domain is built from the base URL's host. A missing or
                            // invalid URL leaves the host empty, so fulldomain ends in a dot.
                            var host = Uri.TryCreate(baseUrl, UriKind.Absolute, out var uri) ? uri.Host : "";
                            return (JsonSerializer.Serialize(new { username, password, subdomain = subDomain, fulldomain = subDomain + "." + host }), null);
                        },
                        false, null);

                    Description.Validations.Add(validation);
                }
            }

            /// <summary>
            /// Describes the files output: the paths --install-cert set, plus planned copies for
            /// any missing file that a reload command or renew hook is handed.
            /// </summary>
            private void DescribeOutputs()
            {
                var output = new SourceOutput { Kind = SourceOutputKinds.Files, SourceName = "Installed files" };

                // the paths --install-cert was given
                foreach (var (file, path) in RealPaths(_entry))
                {
                    output.Settings[file] = path;
                }

                if (!output.Settings.Any())
                {
                    // without installing, acme.sh leaves the files it renewed inside its own folder
                    Description.Unrecognised.Add(new SourceUnrecognised
                    {
                        Category = "Store",
                        Description = $"The certificate is not installed anywhere by {Tool} (acme.sh --install-cert). Anything reading {Tool}'s own copies in {_entry.Folder.FullName} needs a deployment task writing the files it reads, as those copies are no longer updated."
                    });
                }

                // a command is handed a path for every file, so those not installed are written too
                if (Get("Le_ReloadCmd") != null || Get("Le_RenewHook") != null)
                {
                    // Files that were not installed are given the planned paths from
                    // CommandFilePaths, so each command still finds all four files.
                    foreach (var (destination, setting) in CommandFilePaths().Where(p => !output.Settings.ContainsKey(p.Key)))
                        output.Settings[destination] = setting;
                }

                Description.Outputs.Add(output);
            }

            /// <summary>
            /// The counter gives each wrapper a distinct secret key and file name, install0,
            /// install1 and so on, in the order of the checks below.
            /// </summary>
            private void DescribeInstallations()
            {
                int index = 0;

                if (Get("Le_ReloadCmd") is { } reloadCmd)
                {
                    AddCommand(index++, "Reload command", reloadCmd, $"\"{reloadCmd}\" runs after each renewal, given CERT_PATH and the other paths as {Tool} does.", withPaths: true);
                }

                if (Get("Le_RenewHook") is { } renewHook)
                {
                    AddCommand(index++, "Renew hook", renewHook, "\"" + renewHook + "\" runs after each renewal.", withPaths: true);
                }

                if (Get("Le_PostHook") is { } postHook)
                {
                    AddCommand(index++, "Post hook", postHook, "\"" + postHook + "\" runs after each renewal.", withPaths: false);
                }

                if (Get("Le_PreHook") is { } preHook)
                {
                    // A pre hook cannot be run before renewal here, so it is only reported.
                    Description.UnmappedSettings.Add($"The pre hook \"{preHook}\" ran before {Tool} renewed, e.g. to free port 80. It is not migrated.");
                }

                // Le_DeployHook can list several hooks separated by commas, and each one is
                // reported separately.
                foreach (var hook in (Get("Le_DeployHook") ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                {
                    Description.Unrecognised.Add(new SourceUnrecognised
                    {
                        Category = "Installation",
                        Description = $"The {Tool} deploy hook {hook} is not migrated. Add a deployment task doing the same to the item before cut over."
                    });
                }
            }

            /// <summary>
            /// Gives each of the four output files an installed path where --install-cert set one.
            /// Otherwise it gives the path planned for a copy, named cert, key, ca or fullchain
            /// with a .pem extension under this provider and folder.
            /// </summary>
            private Dictionary<string, string> CommandFilePaths()
            {
                var real = RealPaths(_entry);

                return new Dictionary<string, string>
                {
                    { "pemcrt", "cert" },
                    { "pemkey", "key" },
                    { "pemintermediates", "ca" },
                    { "pemcrtpartialchain", "fullchain" }
                }.ToDictionary(f => f.Key, f => real.GetValueOrDefault(f.Key) ?? MigrationScripts.PlannedPath(Definition.Id, _entry.Folder.Name, f.Value, ".pem"));
            }

            private void AddCommand(int index, string title, string command, string description, bool withPaths)
            {
                // Quotes a value as a single-quoted literal by doubling embedded quotes, so a'b
                // becomes 'a''b'. This suits the .ps1 wrapper written below.
                static string Literal(string value) => "'" + value.Replace("'", "''") + "'";

                var installation = new SourceInstallation { Kind = SourceInstallationKinds.Script, SourceName = title };
                installation.Settings[SourceSettingNames.Script] = command;
                installation.Settings[SourceSettingNames.Description] = description;

                // --install-cert copies the files to the configured paths before running the
                // reload command, so the environment variables those commands read are set for it
                var real = RealPaths(_entry);
                var paths = CommandFilePaths();

                // Only reload commands and renew hooks are given the file paths and the domain. A
                // post hook runs with an empty environment list.
                var environment = withPaths ? new[]
                {
                    ("CERT_PATH", Literal(paths["pemcrt"])),
                    ("CERT_KEY_PATH", Literal(paths["pemkey"])),
                    ("CA_CERT_PATH", Literal(paths["pemintermediates"])),
                    ("CERT_FULLCHAIN_PATH", Literal(paths["pemcrtpartialchain"])),
                    ("Le_Domain", Literal(Domain))
                } : Array.Empty<(string, string)>();

                // When fewer than four files are installed, the note names the planned copies that
                // stand in for the rest.
                if (withPaths && real.Count < 4)
                {
                    installation.Notes.Add($"Paths {Tool} did not install the certificate to are given as copies this instance writes before the command runs ({string.Join(", ", paths.Where(f => !real.ContainsKey(f.Key)).Select(f => f.Value))}), as {Tool}'s own copies are no longer updated.");
                }

                // The wrapper script is written only when this secret is resolved. It runs the
                // same command with the environment built above.
                installation.SecretSettings[SourceSettingNames.ScriptWrapper] = Secrets.Add($"{_entry.Folder.Name}:install{index}",
                    "wrapper for " + command, false,
                    () => (MigrationScripts.WriteCommandTask(
                        MigrationScripts.WrapperPath(Definition.Id, _entry.Folder.Name, "install" + index, ".ps1"),
                        $"Created by Syvivel The Web from acme.sh certificate {_entry.Folder.Name}. Runs \"{command}\" as acme.sh did after renewing.",
                        command, environment), null),
                    true, () => null);

                Description.Installations.Add(installation);
            }

            // the account for the CA is kept under ca/{host}/{path}, or else ca/{host}
            private string? CaFolder()
            {
                if (!Uri.TryCreate(Server, UriKind.Absolute, out var uri)) return null;

                var parent = Path.Combine(_tool._settingsPath, "ca", uri.Host);
                var folder = Path.Combine(parent, uri.AbsolutePath.Trim('/').Replace('/', Path.DirectorySeparatorChar));

                if (Directory.Exists(folder)) return folder;
                return Directory.Exists(parent) ? parent : null;
            }

            /// <summary>
            /// Reads the account URL from ca.conf and the key from account.key in the CA folder.
            /// The email comes from ca.conf's CA_EMAIL, or else from account.conf's ACCOUNT_EMAIL.
            /// </summary>
            public SourceAccountMaterial? ReadAccount(out string description)
            {
                try
                {
                    if (CaFolder() is not { } folder)
                    {
                        description = "no account for " + Server + " was found in " + Path.Combine(_tool._settingsPath, "ca");
                        return null;
                    }

                    var keyPath = Path.Combine(folder, "account.key");
                    // A missing ca.conf throws a file error, which the catch below turns into a
                    // note.
                    var conf = ParseConf(File.ReadAllText(Path.Combine(folder, "ca.conf")));

                    if (!conf.TryGetValue("ACCOUNT_URL", out var accountUri) || string.IsNullOrWhiteSpace(accountUri))
                    {
                        description = folder + "/ca.conf does not include the account URL";
                        return null;
                    }

                    // The key is read only after the account URL is known, so a folder without a
                    // URL never has its key loaded.
                    var accountKey = MigrationFiles.NormalizeKeyPem(File.ReadAllText(keyPath));

                    // Set only on success, so a failed read leaves the description marked as
                    // unreadable.
                    Description.AccountReadable = true;
                    description = accountUri;

                    return new SourceAccountMaterial
                    {
                        AccountUri = accountUri,
                        AccountKeyPem = accountKey,
                        EmailAddress = conf.GetValueOrDefault("CA_EMAIL") ?? _account.GetValueOrDefault("ACCOUNT_EMAIL")
                    };
                }
                catch (Exception exp) when (exp is IOException or UnauthorizedAccessException or System.Security.Cryptography.CryptographicException or ArgumentException)
                {
                    // Only file, permission, crypto and argument errors become a note; any other
                    // exception reaches the caller.
                    description = "the account files could not be read: " + exp.Message;
                    return null;
                }
            }

            /// <summary>
            /// Loads {domain}.cer, {domain}.key and ca.cer from the domain folder. The monitored
            /// item's thumbprint is passed in when there is one, which is never the case for a
            /// disabled conf.
            /// </summary>
            public SourceCertificateMaterial? ReadCertificate(bool keepData, out string note) => MigrationFiles.LoadPemCertificate(
                Description, Tool, FolderFile(Domain + ".cer"), FolderFile(Domain + ".key"), FolderFile("ca.cer"),
                _item?.CertificateThumbprintHash, keepData, out note);
        }
    }
}
