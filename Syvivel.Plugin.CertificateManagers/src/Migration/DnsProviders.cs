using System;
using System.Collections.Generic;

namespace Syvivel.Plugin.CertificateManagers.Migration
{
    /// <summary>
    /// A DNS provider known to the migration, by the key the aliases use. Without a ProviderId
    /// there is no provider here to migrate to.
    /// </summary>
    public class DnsProviderEntry
    {
        public string Key { get; set; }
        public string Title { get; set; }
        public string ProviderId { get; set; }

        /// <summary>Something the user should know about the migrated validation.</summary>
        public string Note { get; set; }
    }

    /// <summary>
    /// How one source plugin's options map onto a DNS provider's parameters.
    /// </summary>
    public class DnsProviderAlias
    {
        /// <summary>The source's own id for its plugin.</summary>
        public string SourcePluginId { get; set; }

        /// <summary>The DnsProviderEntry key.</summary>
        public string Key { get; set; }

        /// <summary>Source option -> provider parameter ("" for an option the provider does not read).</summary>
        public Dictionary<string, string> Options { get; set; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Provider parameter -> source value -> the provider's value.</summary>
        public Dictionary<string, Dictionary<string, string>> ValueMaps { get; set; } = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Source options telling the provider to find its own credentials.</summary>
        public IList<string> AmbientAuthOptions { get; set; } = new List<string>();

        /// <summary>Source options naming a file whose content is the provider parameter's value.</summary>
        public Dictionary<string, string> FileOptions { get; set; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    }
}
