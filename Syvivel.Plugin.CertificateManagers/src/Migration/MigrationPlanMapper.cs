/*
 * Builds the plan for one renewal from what the source described of it. Map copies the renewal's
 * names, identifiers and options, gives the key to MapKey and each validation to MapValidation,
 * and turns file outputs and script installations into deployment tasks through Task. Whatever
 * cannot be carried over is recorded as text: in Blockers when the migration cannot go ahead, in
 * Notes otherwise. Secrets travel in credential drafts built by Draft, which returns null when
 * there are none, and Map later checks unreadable secrets against those drafts. The answers in
 * inputs are applied last, so they win over the source's own parameters.
 */
using System.Collections.Generic;
using System.Linq;
using Syvivel.Models.Config.Migration;

namespace Syvivel.Plugin.CertificateManagers.Migration
{
    /// <summary>
    /// Turns what a source describes of one renewal into the plan the host would create a managed
    /// certificate from, with what stops the migration as blockers and what the user should know as notes.
    /// </summary>
    public static class MigrationPlanMapper
    {
        /// <summary>
        /// Only the first CA endpoint is kept; with no endpoints the certificate authority is null.
        /// The order of the steps matters: challenges and tasks must all exist before the
        /// unreadable-secret check reads their drafts, and inputs must come after the challenges
        /// are built.
        /// </summary>
        public static ExternalMigrationPlan Map(SourceRenewalDescription description, ExternalMigrationContext context, IDictionary<string, string> inputs)
        {
            var plan = new ExternalMigrationPlan
            {
                SourceItemId = description.ItemId,
                Name = description.Name,
                Identifiers = description.Identifiers.ToList(),
                CertificateAuthority = description.CaEndpoints.FirstOrDefault(),
                ReusePrivateKey = description.ReusePrivateKey,
                OcspMustStaple = description.OcspMustStaple,
                PreferredChain = description.PreferredIssuer,
                CertificateProfile = description.CertificateProfile,
                ValidDays = description.ValidDays,
                RenewalDays = description.RenewalDays
            };

            MapKey(description, plan);

            foreach (var validation in description.Validations)
            {
                MapValidation(description, validation, plan);
            }

            foreach (var output in description.Outputs)
            {
                // Only file outputs become certificate export tasks. Any other kind blocks the
                // migration, but its notes are still added below.
                if (output.Kind == SourceOutputKinds.Files)
                {
                    // an output with no files to write becomes no task; the source notes why
                    if (output.Settings.Count > 0)
                    {
                        plan.DeploymentTasks.Add(Task(description, MigrationCatalogue.TaskCertificateExport, output.SourceName, output.Settings, output.SecretSettings));
                    }
                }
                else
                {
                    plan.Blockers.Add($"{output.SourceName} ({output.Kind}) is not migrated.");
                }

                plan.Notes.AddRange(output.Notes);
            }

            foreach (var installation in description.Installations)
            {
                // Script installations become PowerShell tasks; every other kind is a blocker. As
                // with outputs, the installation's notes are kept in both cases.
                if (installation.Kind == SourceInstallationKinds.Script)
                {
                    plan.DeploymentTasks.Add(Task(description, MigrationCatalogue.TaskPowerShell, installation.SourceName, installation.Settings, installation.SecretSettings));
                }
                else
                {
                    plan.Blockers.Add($"{installation.SourceName} ({installation.Kind}) is not migrated.");
                }

                plan.Notes.AddRange(installation.Notes);
            }

            // Each unrecognised item goes to exactly one list, chosen by its own IsBlocker flag.
            foreach (var unrecognised in description.Unrecognised)
            {
                (unrecognised.IsBlocker ? plan.Blockers : plan.Notes).Add($"{unrecognised.Category}: {unrecognised.Description}");
            }

            plan.Notes.AddRange(description.UnmappedSettings);
            plan.Notes.AddRange(description.SettingsNotes);
            plan.Notes.AddRange(description.LastRunErrors.Select(e => "The last renewal failed: " + e));

            // secrets a draft needs are blockers where they can't be read, the others are notes
            var drafted = plan.Challenges.Select(c => c.Credential).Concat(plan.DeploymentTasks.Select(t => t.Credential))
                .Where(d => d != null).SelectMany(d => d.Values.Values).ToHashSet();
            // The drafts' values are secret keys, so a match means a draft depends on a secret
            // that cannot be read. For example, if a challenge draft holds Values {"token":
            // "KEY_A"}, an unreadable secret with key KEY_A becomes a blocker, while one with key
            // KEY_B that no draft uses becomes only a note.
            foreach (var secret in description.Secrets.Where(s => !s.IsReadable))
            {
                (drafted.Contains(secret.Key) ? plan.Blockers : plan.Notes).Add($"{secret.Location} can't be read: {secret.Reason}");
            }

            if (!description.AccountReadable)
            {
                plan.Notes.Add("The ACME account is not migrated: " + description.AccountDescription);
            }

            if (!description.CurrentCertificateReadable)
            {
                plan.Notes.Add("The current certificate is not migrated: " + description.CurrentCertificateNote);
            }

            // an answer given for a parameter the source lacks replaces or adds it on the challenges
            foreach (var (key, value) in inputs ?? new Dictionary<string, string>())
            {
                // Only challenges with a provider are changed, which covers dns-01 and manual DNS
                // but not http-01 or tls-alpn-01. Each answer is written to every such challenge
                // and overwrites any existing value. For example, inputs {"zone": "Z1"} set
                // Parameters["zone"] to Z1 on all DNS challenges.
                foreach (var challenge in plan.Challenges.Where(c => c.ChallengeProvider != null))
                {
                    challenge.Parameters[key] = value;
                }
            }

            return plan;
        }

        /// <summary>
        /// Key types other than "ec" and "rsa", including null, leave plan.KeyType unset and add
        /// neither a blocker nor a note.
        /// </summary>
        private static void MapKey(SourceRenewalDescription description, ExternalMigrationPlan plan)
        {
            if (description.KeyType == "ec")
            {
                plan.KeyType = MigrationCatalogue.GetEcKeyType(description.EcCurve);
                if (plan.KeyType == null)
                {
                    plan.Blockers.Add($"The EC curve {description.EcCurve} is not supported.");
                }
            }
            else if (description.KeyType == "rsa")
            {
                // The catalogue returns a key type even when the source's bit count has no exact
                // match. In that case the migration continues with the returned type, and a note
                // names both the original size and the replacement.
                var (keyType, exact) = MigrationCatalogue.GetRsaKeyType(description.RsaKeyBits);
                plan.KeyType = keyType;
                if (!exact)
                {
                    plan.Notes.Add($"The {description.RsaKeyBits} bit RSA key is not a size offered here, so {keyType} is used.");
                }
            }
        }

        /// <summary>
        /// Parameters are copied so that answers written later in Map change the plan and not the
        /// source description.
        /// </summary>
        private static void MapValidation(SourceRenewalDescription description, SourceValidation validation, ExternalMigrationPlan plan)
        {
            var challenge = new ExternalMigrationChallenge
            {
                Identifiers = validation.Identifiers,
                Parameters = new Dictionary<string, string>(validation.Parameters)
            };

            switch (validation.Kind)
            {
                case SourceValidationKinds.Dns:
                    var entry = MigrationCatalogue.GetDnsProvider(validation.DnsProvider);
                    // This covers both an unknown provider key and a known entry that has no
                    // ProviderId. The early return means no challenge is added, and the
                    // validation's notes and unmapped options are dropped, leaving only this
                    // blocker.
                    if (entry?.ProviderId == null)
                    {
                        plan.Blockers.Add($"The DNS provider {validation.SourceName} has no equivalent here.");
                        return;
                    }

                    challenge.ChallengeType = "dns-01";
                    challenge.ChallengeProvider = entry.ProviderId;
                    // The draft is null when the validation has no secret parameters. Its title
                    // combines the provider's title with the renewal name, so drafts from
                    // different renewals can be told apart.
                    challenge.Credential = Draft($"{entry.Title} ({description.Name})", entry.ProviderId, validation.SecretParameters);

                    if (validation.AmbientAuthentication != null)
                    {
                        plan.Notes.Add($"{entry.Title} authenticated {validation.AmbientAuthentication}.");
                    }

                    if (entry.Note != null)
                    {
                        plan.Notes.Add(entry.Note);
                    }

                    break;
                // Manual validation is still a dns-01 challenge, with the manual provider. Because
                // it has a provider, Map's inputs also apply to it.
                case SourceValidationKinds.Manual:
                    challenge.ChallengeType = "dns-01";
                    challenge.ChallengeProvider = MigrationCatalogue.ManualDnsProviderId;
                    break;
                // Both HTTP kinds map to the same http-01 challenge and set no provider.
                case SourceValidationKinds.HttpFileSystem:
                case SourceValidationKinds.HttpSelfHosting:
                    challenge.ChallengeType = "http-01";
                    break;
                case SourceValidationKinds.TlsAlpn:
                    challenge.ChallengeType = "tls-alpn-01";
                    break;
                // Unknown kinds return before anything is added, in the same way as a DNS provider
                // with no equivalent.
                default:
                    plan.Blockers.Add($"The validation {validation.SourceName} is not migrated.");
                    return;
            }

            plan.Challenges.Add(challenge);
            plan.Notes.AddRange(validation.Notes);
            plan.Notes.AddRange(validation.UnmappedOptions.Select(o => $"{validation.SourceName}'s option {o} is not migrated."));
        }

        /// <summary>
        /// Settings are copied into the task, and secret settings go into a password-type draft.
        /// When there are no secret settings, the credential is null.
        /// </summary>
        private static ExternalMigrationDeploymentTask Task(SourceRenewalDescription description, string taskTypeId, string title,
            Dictionary<string, string> settings, Dictionary<string, string> secretSettings) => new()
        {
            TaskTypeId = taskTypeId,
            Title = title,
            Parameters = new Dictionary<string, string>(settings),
            Credential = Draft($"{title} ({description.Name})", MigrationCatalogue.PasswordCredentialType, secretSettings)
        };

        /// <summary>
        /// An empty secrets dictionary gives no draft at all. Otherwise the values are copied, so
        /// the draft does not share the caller's dictionary.
        /// </summary>
        private static ExternalMigrationCredentialDraft Draft(string title, string credentialType, Dictionary<string, string> secrets) =>
            secrets.Count == 0 ? null : new ExternalMigrationCredentialDraft { Title = title, CredentialType = credentialType, Values = new Dictionary<string, string>(secrets) };
    }
}
