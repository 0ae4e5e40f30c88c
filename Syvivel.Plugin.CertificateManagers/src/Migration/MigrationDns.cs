using System;
using System.Collections.Generic;
using System.Linq;

namespace Syvivel.Plugin.CertificateManagers.Migration
{
    internal static class MigrationDns
    {
        private static readonly HashSet<string> FalseValues = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "", "false", "0", "no", "off" };

        /// <summary>
        /// Describes how a DNS provider is driven, from the options the source recorded for it: each option either
        /// maps to a setting, goes in as a file or as a secret to read back later, or says how the provider
        /// finds its own credentials.
        /// </summary>
        public static void Describe(SourceValidation validation, DnsProviderAlias alias,
            IEnumerable<KeyValuePair<string, string>> options,
            Func<string, string> addSecret,
            Func<string, string> addFileSecret,
            Func<string, string> describeAmbient)
        {
            validation.Kind = SourceValidationKinds.Dns;
            validation.DnsProvider = alias.Key;
            validation.SourceName = MigrationCatalogue.GetDnsProvider(alias.Key)?.Title ?? alias.Key;
            foreach ((string option, string text) in options)
            {
                // Blank options are skipped entirely, neither mapped nor listed as unmapped.
                if (string.IsNullOrWhiteSpace(text))
                {
                    continue;
                }
                // Ambient options are checked before file and mapped options, so an option listed
                // in both is treated as ambient. A false-like value sets nothing, and a later true
                // one overwrites an earlier one.
                if (alias.AmbientAuthOptions.Contains(option, StringComparer.OrdinalIgnoreCase))
                {
                    // the provider finds its own credentials when asked, so only the switch that tells it to is carried over
                    if (!FalseValues.Contains(text.Trim()))
                    {
                        validation.AmbientAuthentication = describeAmbient(option);
                    }
                    continue;
                }
                // The file secret is given the option's text, whereas addSecret is given the
                // option's name.
                if (alias.FileOptions.TryGetValue(option, out string fileKey))
                {
                    // a file option, carried as a secret of its own
                    validation.SecretParameters[fileKey] = addFileSecret(text);
                    continue;
                }
                // Options with no mapping are listed for the description rather than dropped
                // silently.
                if (!alias.Options.TryGetValue(option, out string key))
                {
                    validation.UnmappedOptions.Add(option);
                    continue;
                }
                // An empty mapping marks an option deliberately ignored.
                if (key.Length == 0)
                {
                    // an option the plugin does not read is skipped
                    continue;
                }
                // The trimmed text is looked up in the value map. An unknown value falls back to
                // the map's first value and adds a note. An empty map would throw at First.
                if (alias.ValueMaps.TryGetValue(key, out Dictionary<string, string> values))
                {
                    if (values.TryGetValue(text.Trim(), out string internalName))
                    {
                        validation.Parameters[key] = internalName;
                    }
                    else
                    {
                        validation.Notes.Add($"{option} {text} is not recognised, so {values.Values.First()} is assumed.");
                        validation.Parameters[key] = values.Values.First();
                    }
                }
                else
                {
                    // A mapped option without a value map is carried as a secret, registered under
                    // the option's name.
                    validation.SecretParameters[key] = addSecret(option);
                }
            }
        }
    }
}
