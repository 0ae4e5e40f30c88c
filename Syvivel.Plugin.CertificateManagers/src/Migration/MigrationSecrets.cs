using System;
using System.Collections.Generic;
using Syvivel.Models.Config.Migration;

namespace Syvivel.Plugin.CertificateManagers.Migration
{
    /// <summary>
    /// Records each of the source's secrets and where it sits, and reads each one when a plugin's credentials are resolved.
    /// </summary>
    internal sealed class MigrationSecrets
    {
        private readonly SourceRenewalDescription _description;
        private readonly Dictionary<string, (Func<string> check, Func<string> read)> _values =
            new Dictionary<string, (Func<string> check, Func<string> read)>();

        public MigrationSecrets(SourceRenewalDescription description) => _description = description;

        /// <summary>
        /// Records one secret and the place it sits in the source, returning its key for the requirement.
        /// </summary>
        public string Add(string key, string location, bool isShared, Func<(string value, string reason)> read,
                        bool isGenerated = false, Func<string> check = null)
        {
            // Only the first Add for a key is recorded. A later Add with the same key keeps the
            // first location and reader, and still returns the key.
            if (!_values.ContainsKey(key))
            {
                // The reader handed to Resolve throws when no value comes back, naming the
                // location and the reader's reason.
                Func<string> carry = () =>
                {
                    var (value, reason) = read();
                    return value ?? throw new InvalidOperationException($"{location} could not be read: {reason}");
                };
                // Without a check, readability is tested by calling read once now and keeping its
                // reason. Read then runs both here and again at Resolve.
                _values[key] = (check ?? (() => read().reason), carry);
                // A null note means the secret counts as readable.
                string note = _values[key].check();
                _description.Secrets.Add(new SourceSecret
                {
                    Key = key,
                    Location = location,
                    IsReadable = note == null,
                    Reason = note,
                    IsShared = isShared,
                    IsGenerated = isGenerated
                });
            }
            return key;
        }

        /// <summary>
        /// Supplies each parameter of one plugin's credentials with a literal value or the source's value for it.
        /// </summary>
        public Dictionary<string, string> Resolve(ExternalMigrationCredentialDraft draft)
        {
            var values = new Dictionary<string, string>();
            foreach (var (parameter, source) in draft.Values)
            {
                // A "value:" prefix marks a literal. For example, "value:abc" supplies "abc".
                if (source.StartsWith("value:", StringComparison.Ordinal))
                {
                    values[parameter] = source["value:".Length..];
                    continue;
                }
                // Any other source must be a key registered through Add. An unknown key throws
                // rather than supplying nothing.
                if (!_values.TryGetValue(source, out var secret))
                {
                    throw new InvalidOperationException($"{draft.Title} refers to a setting the source no longer has.");
                }
                // The secret is read only now, so a value that has become unreadable throws here.
                values[parameter] = secret.read();
            }
            return values;
        }
    }
}
