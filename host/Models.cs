namespace Syvivel.Models
{
    public enum ManagedCertificateType
    {
        SSL_ExternallyManaged
    }

    public enum RequestState
    {
        Success,
        Error
    }

    /// <summary>Narrows the certificates a certificate manager lists; the host passes none.</summary>
    public class ManagedCertificateFilter
    {
    }

    /// <summary>A certificate the host manages or monitors.</summary>
    public class ManagedCertificate
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public ManagedCertificateType ItemType { get; set; }
        public string SourceId { get; set; }
        public string SourceName { get; set; }
        public bool IsChanged { get; set; }

        /// <summary>The PFX (or, for a monitored item, the PEM) file of the current certificate.</summary>
        public string CertificatePath { get; set; }

        /// <summary>The password the PFX was saved with, or null when it has none.</summary>
        public string CertificatePfxPassword { get; set; }

        public string CertificateThumbprintHash { get; set; }
        public DateTimeOffset? DateExpiry { get; set; }

        /// <summary>The domain names of the certificate, primary first.</summary>
        public List<string> Domains { get; set; } = new List<string>();

        /// <summary>The ACME server the item renews with.</summary>
        public string CertificateAuthorityId { get; set; }

        public RequestState? LastRenewalStatus { get; set; }
        public string RenewalFailureMessage { get; set; }
        public int RenewalFailureCount { get; set; }

        public List<string> GetCertificateDomains() => Domains.Distinct(StringComparer.OrdinalIgnoreCase).ToList();

        public static ManagedCertificate GetManagedCertificate(object subject) => subject as ManagedCertificate;
    }

    /// <summary>What the host shows of a provider.</summary>
    public class ProviderDefinition
    {
        public string Id { get; set; }
        public string Title { get; set; }
        public string Description { get; set; }
        public string HelpUrl { get; set; }
        public bool IsEnabled { get; set; }
    }

    /// <summary>Where a certificate manager's settings and logs are, when the user has said so.</summary>
    public class CertificateManagerPreference
    {
        public string ConfigPath { get; set; }
        public string LogPath { get; set; }
    }

    public static class EnvironmentUtil
    {
        /// <summary>
        /// The program's data folder (or a folder within it), under the user's local application data.
        /// </summary>
        public static string EnsuredAppDataPath(string subFolder, bool create)
        {
            var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Syvivel", subFolder ?? "");
            if (create)
            {
                Directory.CreateDirectory(path);
            }

            return path;
        }
    }
}
