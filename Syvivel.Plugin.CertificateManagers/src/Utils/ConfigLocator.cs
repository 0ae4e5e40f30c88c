using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Extensions.Logging;

namespace Syvivel.Plugin.CertificateManagers.Utils
{
    /// <summary>
    /// Centralised locator for on-host config files, shared by the certificate-manager plugins.
    /// </summary>
    public static class ConfigLocator
    {
        /// <summary>
        /// Expands a leading <c>~</c> in the given path to the user's home directory.
        /// Paths that do not begin with <c>~</c> are returned unchanged.
        /// </summary>
        /// <param name="path">Path to expand.</param>
        /// <returns>Absolute path on the current host.</returns>
        public static string ExpandHome(string path)
        {
            if (path == "~" || path.StartsWith("~/", StringComparison.Ordinal) || path.StartsWith(@"~\", StringComparison.Ordinal))
            {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), path.Length > 2 ? path.Substring(2) : string.Empty);
            }
            return path;
        }

        /// <summary>
        /// Enumerates the home folder of each local user, using x:\Users or /home per OS. On
        /// non-Windows systems /root is also included.
        /// </summary>
        public static IEnumerable<string> GetUserHomeFolders()
        {
            var roots = new List<string>();

            if (OperatingSystem.IsWindows())
            {
                // x:\ drive root derived from the Windows system directory
                var sysRoot = Path.GetPathRoot(Environment.SystemDirectory);
                if (!string.IsNullOrEmpty(sysRoot))
                {
                    roots.Add(Path.Combine(sysRoot, "Users"));
                }
            }
            else
            {
                roots.Add("/home");
            }

            var homes = new List<string>();
            foreach (var root in roots)
            {
                try
                {
                    if (Directory.Exists(root))
                    {
                        homes.AddRange(Directory.GetDirectories(root));
                    }
                }
                catch (Exception)
                {
                    // ignore whatever is not accessible
                }
            }

            // /root as the home of the root user
            if (!OperatingSystem.IsWindows())
            {
                homes.Add("/root");
            }

            return homes;
        }

        /// <summary>
        /// Looks for one of the given relative paths inside each user's home folder. Returns the
        /// single match, null when there is none, and null (with a warning) when the tool is
        /// configured for more than one user - in that case the path must be set in the plugin
        /// options instead.
        /// </summary>
        /// <param name="logger">Logger, may be null</param>
        /// <param name="toolTitle">Tool name for messages, for example IIS</param>
        /// <param name="relativePaths">Paths to look for, for example nginx/conf</param>
        /// <returns>Matching folder or null</returns>
        public static string FindSingleInUserHomes(ILogger logger, string toolTitle, params string[] relativePaths)
        {
            var matches = new List<string>();
            foreach (var home in GetUserHomeFolders())
            {
                foreach (var relative in relativePaths)
                {
                    var candidate = Path.Combine(home, relative);
                    try
                    {
                        if (Directory.Exists(candidate))
                        {
                            matches.Add(candidate);
                            break;
                        }
                    }
                    catch (Exception)
                    {
                        // ignore whatever is not accessible
                    }
                }
            }

            if (matches.Count == 1)
            {
                return matches[0];
            }

            if (matches.Count > 1 && logger != null)
            {
                logger.LogWarning("{tool} config was found for more than one user ({paths}). Configure the path to monitor in the certificate manager settings.", toolTitle, string.Join(", ", matches));
            }

            return null;
        }

        /// <summary>
        /// Returns the first path that exists, otherwise null.
        /// </summary>
        public static string FirstExisting(IEnumerable<string> candidates)
        {
            return candidates.FirstOrDefault(c => !string.IsNullOrWhiteSpace(c) && Directory.Exists(c));
        }
    }
}
