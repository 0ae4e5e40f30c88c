using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Syvivel.Plugin.CertificateManagers.WinAcme
{
    /// <summary>
    /// Options section of a WinAcme certificate renewal configuration. Plugin specific
    /// options are stored directly on the object and retrieved via helper methods.
    /// </summary>
    public class PluginOptions
    {
        public string Plugin { get; set; }

        [JsonExtensionData]
        public Dictionary<string, System.Text.Json.JsonElement> Options { get; set; }

        /// <summary>
        /// Returns a plugin option by key formatted as a string, or null if not present
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        public string GetString(string name)
        {
            if (Options == null || !Options.TryGetValue(name, out var element) || element.ValueKind != System.Text.Json.JsonValueKind.String)
            {
                return null;
            }

            return element.GetString();
        }

        /// <summary>
        /// Returns a plugin option by key formatted as an array, or null if not present
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        public List<string> GetStringList(string name)
        {
            if (Options == null || !Options.TryGetValue(name, out var element) || element.ValueKind != System.Text.Json.JsonValueKind.Array)
            {
                return null;
            }

            var values = new List<string>();
            foreach (var item in element.EnumerateArray())
            {
                if (item.ValueKind == System.Text.Json.JsonValueKind.String)
                {
                    values.Add(item.GetString());
                }
                else if (item.ValueKind == System.Text.Json.JsonValueKind.Number)
                {
                    values.Add(item.GetRawText());
                }
            }

            return values;
        }
    }

    /// <summary>
    /// Target section of a WinAcme certificate renewal configuration.
    /// Plugin specific options are stored directly on the object and retrieved via helper methods.
    /// In v2.1+ this is no longer used for validation
    /// </summary>
    public class TargetPluginOptions : PluginOptions
    {
        public string CommonName { get; set; }
        public List<string> AlternativeNames { get; set; }
    }

    /// <summary>
    /// Renewal history contains info about when the last certificate was issued
    /// </summary>
    public class HistoryItem
    {
        public DateTime? Date { get; set; }
        public bool? Success { get; set; }

        /// <summary>
        /// Per-order result list. Each result carries the thumbprint/expiry of one
        /// issued cert (or a marker when the order failed).
        /// </summary>
        public List<HistoryResult> OrderResults { get; set; }

        /// <summary>
        /// Legacy single-cert form, used when no per-order results are present.
        /// </summary>
        public List<string> Thumbprints { get; set; }

        public DateTime? ExpireDate { get; set; }

        public List<string> ErrorMessages { get; set; }

        /// <summary>
        /// Normalised per-order results. Falls back to the legacy <see cref="Thumbprints"/> when
        /// no per-order results are present.
        /// </summary>
        public List<HistoryResult> GetOrderResults()
        {
            if (OrderResults != null)
            {
                return OrderResults;
            }

            var list = new List<HistoryResult>();
            if (Thumbprints?.Count > 0)
            {
                foreach (var tp in Thumbprints)
                {
                    // No cert name in the legacy form - backfill the first as 'main'.
                    list.Add(new HistoryResult
                    {
                        Name = list.Count == 0 ? WinAcmeRenewal.MainOrderName : "legacy",
                        Thumbprint = tp,
                        ExpireDate = ExpireDate,
                        Success = Success
                    });
                }
            }
            else
            {
                list.Add(new HistoryResult
                {
                    Name = WinAcmeRenewal.MainOrderName,
                    ExpireDate = ExpireDate,
                    Success = Success,
                    ErrorMessages = ErrorMessages
                });
            }

            return list;
        }
    }

    public class HistoryResult
    {
        public string Name { get; set; }
        public DateTime? ExpireDate { get; set; }
        public bool? Success { get; set; }
        public bool? Missing { get; set; }
        public bool? Revoked { get; set; }
        public string Thumbprint { get; set; }
        public List<string> ErrorMessages { get; set; }
    }

    /// <summary>
    /// Mirrors WinAcme's renewal configuration (v1.9 and v2.1+).
    /// </summary>
    public class WinAcmeRenewal
    {
        /// <summary>
        /// Reserved name of the primary i.e. non-subordinated cert order.
        /// </summary>
        public const string MainOrderName = "main";

        public string Id { get; set; }

        public string EndPoint { get; set; }

        public string FriendlyName { get; set; }

        public string LastFriendlyName { get; set; }

        public string PfxPasswordProtected { get; set; }

        public string Account { get; set; }

        public System.Text.Json.JsonElement? Settings { get; set; }

        /// <summary>
        /// Legacy  target options for v1.9 and earlier
        /// </summary>
        public TargetPluginOptions TargetPluginOptions { get; set; }

        /// <summary>
        /// Target properties are now split into the plugins that implement each function. 
        /// Each plugin can provide its own options.
        /// </summary>
        public PluginOptions ValidationPluginOptions { get; set; }

        public PluginOptions CsrPluginOptions { get; set; }

        public PluginOptions OrderPluginOptions { get; set; }
        public List<PluginOptions> StorePluginOptions { get; set; }

        public List<PluginOptions> InstallationPluginOptions { get; set; }

        public List<HistoryItem> History { get; set; }

        [JsonExtensionData]
        public Dictionary<string, System.Text.Json.JsonElement> OtherFields { get; set; }
    }
}
