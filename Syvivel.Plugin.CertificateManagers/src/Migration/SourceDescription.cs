using System;
using System.Collections.Generic;
using Syvivel.Models.Config.Migration;

namespace Syvivel.Plugin.CertificateManagers.Migration
{
    /// <summary>
    /// One secret the source holds, recorded once per key by MigrationSecrets.Add.
    /// </summary>
    public class SourceSecret
    {
        /// <summary>
        /// The key a requirement refers to and that Resolve looks up.
        /// </summary>
        public string Key { get; set; } = string.Empty;

        /// <summary>
        /// Where the secret sits in the source's own setup, in the source's terms so it can be found again to confirm.
        /// </summary>
        public string Location { get; set; } = string.Empty;

        /// <summary>
        /// True when the check returned null at recording. Otherwise Reason holds the check's
        /// message.
        /// </summary>
        public bool IsReadable { get; set; }
        public string Reason { get; set; }

        /// <summary>
        /// True where more than one item uses the same secret.
        /// </summary>
        public bool IsShared { get; set; }

        /// <summary>
        /// True where the secret was recorded as generated.
        /// </summary>
        public bool IsGenerated { get; set; }
    }

    /// <summary>
    /// One validation the source performs, in its own terms. Where a DNS plugin handles it the provider and its
    /// settings are recorded here; otherwise a script may perform it.
    /// </summary>
    public class SourceValidation
    {
        /// <summary>
        /// Where the requirement comes from; "renewal" unless set otherwise.
        /// </summary>
        public string Origin { get; set; } = "renewal";
        /// <summary>
        /// MigrationDns.Describe sets "dns". Otherwise it stays "unknown".
        /// </summary>
        public string Kind { get; set; } = SourceValidationKinds.Unknown;

        /// <summary>The source's own wording for it, as it appears in the description.</summary>
        public string SourceName { get; set; } = string.Empty;

        /// <summary>The identifiers the validation is performed for.</summary>
        public List<string> Identifiers { get; set; }

        /// <summary>The DNS plugin's own name for the provider, where the validation is a DNS challenge.</summary>
        public string DnsProvider { get; set; }

        /// <summary>The script to perform the validation, where no DNS plugin handles it.</summary>
        public string ScriptPlugin { get; set; }

        /// <summary>The provider's own switch telling it to find its credentials itself.</summary>
        public string AmbientAuthentication { get; set; }

        /// <summary>Settings mapped onto the provider's parameters.</summary>
        public Dictionary<string, string> Parameters { get; set; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Secret settings, keyed by the mapped parameter and holding the key of the recorded secret.</summary>
        public Dictionary<string, string> SecretParameters { get; set; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Options the source recorded that have no mapping for the provider.</summary>
        public List<string> UnmappedOptions { get; set; } = new List<string>();

        /// <summary>
        /// Includes the value assumed when an option's value was not recognised.
        /// </summary>
        public List<string> Notes { get; set; } = new List<string>();
    }

    /// <summary>
    /// One place the issued certificate goes after the renewal.
    /// </summary>
    public class SourceOutput
    {
        public string Kind { get; set; } = SourceOutputKinds.Unknown;

        /// <summary>The source's own wording for its deployment, as it appears in the description.</summary>
        public string SourceName { get; set; } = string.Empty;

        /// <summary>The plugin's own setting names mapped from the source's.</summary>
        public Dictionary<string, string> Settings { get; set; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public Dictionary<string, string> SecretSettings { get; set; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Settings holding several values, keyed by the plugin's setting.</summary>
        public Dictionary<string, List<string>> ListSettings { get; set; } = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);

        /// <summary>How the deployment finds its own credentials, where it does.</summary>
        public string AmbientAuthentication { get; set; }

        public List<string> Notes { get; set; } = new List<string>();
    }

    /// <summary>
    /// A deployment's own setup, with a kind from <see cref="SourceInstallationKinds"/>.
    /// </summary>
    public class SourceInstallation
    {
        public string Kind { get; set; } = SourceInstallationKinds.Unknown;

        /// <summary>The source's own wording for it, as it appears in the description.</summary>
        public string SourceName { get; set; } = string.Empty;

        /// <summary>The plugin's own setting names mapped from the source's.</summary>
        public Dictionary<string, string> Settings { get; set; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public Dictionary<string, string> SecretSettings { get; set; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public List<string> Notes { get; set; } = new List<string>();
    }

    /// <summary>
    /// Something found in the source, under a category.
    /// </summary>
    public class SourceUnrecognised
    {
        public string Category { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
        public bool IsBlocker { get; set; }
    }

    /// <summary>
    /// What was found of one tool's renewal before anything is migrated, so the description can say what will and
    /// what will not carry over.
    /// </summary>
    public class SourceRenewalDescription
    {
        public string ProviderId { get; set; } = string.Empty;
        public string ProviderTitle { get; set; } = string.Empty;

        public string ItemId { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public string SourcePath { get; set; } = string.Empty;

        /// <summary>SHA-256 of the source's file, as hex.</summary>
        public string FileHash { get; set; } = string.Empty;

        public List<string> CaEndpoints { get; set; } = new List<string>();
        public List<string> Identifiers { get; set; } = new List<string>();

        /// <summary>Where the list of names came from; "renewal" unless set otherwise.</summary>
        public string IdentifierSource { get; set; } = "renewal";

        public List<string> UnmappedSettings { get; set; } = new List<string>();

        /// <summary>Each deployment the issued certificate goes to, in its own terms rather than Syvivel's.</summary>
        public List<SourceOutput> Outputs { get; set; } = new List<SourceOutput>();

        /// <summary>Each deployment's own setup.</summary>
        public List<SourceInstallation> Installations { get; set; } = new List<SourceInstallation>();

        /// <summary>
        /// True where the names a renewal issues for follow the bindings its deployments serve.
        /// </summary>
        public bool IdentifiersFollowServerBindings { get; set; }

        public List<SourceValidation> Validations { get; set; } = new List<SourceValidation>();
        public string ServerSiteId { get; set; }
        public string CustomCsr { get; set; }

        public string CustomPrivateKeySecret { get; set; }

        public bool CsrFromScript { get; set; }

        /// <summary>The key algorithm a certificate will be requested with - "rsa" or "ec", or null where none was recorded.</summary>
        public string KeyType { get; set; }
        /// <summary>
        /// DescribeKeyFromCertificate sets only the field matching the key type and leaves the
        /// other as it was.
        /// </summary>
        public int? RsaKeyBits { get; set; }
        public string EcCurve { get; set; }

        public string IssuedKeyAlgorithm { get; set; }

        public bool ReusePrivateKey { get; set; }
        public bool OcspMustStaple { get; set; }
        public string PreferredIssuer { get; set; }
        public string CertificateProfile { get; set; }

        public int? ValidDays { get; set; }
        public int? RenewalDays { get; set; }
        public int? RenewBeforeExpiryDays { get; set; }
        public string OrderName { get; set; }

        /// <summary>True where a field above is one of the source's documented defaults rather than a recorded answer to the question.</summary>
        public bool SettingsAssumed { get; set; }
        public bool AccountReadable { get; set; }
        public string AccountDescription { get; set; }

        public string AccountName { get; set; }
        /// <summary>
        /// Filled by MigrationSecrets.Add, one entry per key.
        /// </summary>
        public System.Collections.Generic.List<SourceSecret> Secrets { get; set; } = new System.Collections.Generic.List<SourceSecret>();
        /// <summary>
        /// LoadPemCertificate sets this and the expiry only after the thumbprint check passes. The
        /// expiry is taken from NotAfter.
        /// </summary>
        public string CurrentCertificateThumbprint { get; set; }
        public System.DateTimeOffset? CurrentCertificateExpiry { get; set; }

        public System.Collections.Generic.List<SourceUnrecognised> Unrecognised { get; set; } = new System.Collections.Generic.List<SourceUnrecognised>();
        public System.Collections.Generic.List<string> SettingsNotes { get; set; } = new System.Collections.Generic.List<string>();
        /// <summary>
        /// Set true by LoadPemCertificate only once the certificate and key are read and match. Its
        /// failures come back as a note instead.
        /// </summary>
        public bool CurrentCertificateReadable { get; set; }
        public string CurrentCertificateNote { get; set; }
        public string RenewalId { get; set; }
        public List<string> LastRunErrors { get; set; } = new List<string>();
        public List<string> RelatedItemIds { get; set; } = new List<string>();
    }

    /// <summary>
    /// The values stored in SourceInstallation.Kind.
    /// </summary>
    public static class SourceInstallationKinds
    {
        public const string Iis = "IIS";
        public const string IisFtp = "IISFTP";
        public const string Script = "Script";
        public const string None = "None";
        public const string Unknown = "Unknown";
    }
}
