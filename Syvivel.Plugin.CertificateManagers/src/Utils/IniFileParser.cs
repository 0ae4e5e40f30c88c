/*
 * Parses INI text into a dictionary of section names, each mapping to its own key/value
 * dictionary. It walks the text line by line and tracks the current section as it goes. A line
 * that throws is logged and skipped, and parsing goes on.
 */
using System;
using System.Collections.Generic;
using Microsoft.Extensions.Logging;

namespace Syvivel.Plugin.CertificateManagers.Utils
{
    /// <summary>
    /// Minimal INI parser shared by the certificate-manager provider plugins.
    /// </summary>
    public static class IniFileParser
    {
        /// <summary>
        /// Parses a simple INI document into sections of name/value pairs; entries before any
        /// section header are stored under the <c>_global</c> section.
        /// </summary>
        public static Dictionary<string, Dictionary<string, string>> Parse(string ini, ILogger logger)
        {
            // Null or empty input returns this empty dictionary, never null.
            var iniData = new Dictionary<string, Dictionary<string, string>>();

            if (!string.IsNullOrEmpty(ini))
            {
                string categoryName = "_global";
                // Splitting on '\n' alone leaves a trailing '\r' on CRLF lines; the Trim calls
                // below strip it from names and values.
                var lines = ini.Split('\n');
                foreach (var l in lines)
                {
                    try
                    {
                        if (l.StartsWith("["))
                        {
                            // Every bracket is removed, so "[web]" gives "web". A repeated header
                            // merges into the existing section.
                            categoryName = l.Replace("[", "").Replace("]", "").Trim();
                        }
                        else
                        {
                            // Blank lines, comment lines and lines without '=' are skipped.
                            if (!string.IsNullOrEmpty(l) && l.Contains("="))
                            {
                                // A limit of two parts keeps later '=' in the value: "key=a=b"
                                // gives key "key" and value "a=b".
                                var parts = l.Split(['='], 2);
                                iniData.TryGetValue(categoryName, out var categoryItems);
                                if (categoryItems == null)
                                {
                                    categoryItems = new Dictionary<string, string>();
                                }

                                // A repeated key in a section overwrites the earlier value, so the
                                // last one wins.
                                categoryItems[parts[0].Trim()] = parts[1].Trim();
                                iniData[categoryName] = categoryItems;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        logger.LogError($"Error parsing config: {ex}");
                    }
                }
            }

            return iniData;
        }
    }
}
