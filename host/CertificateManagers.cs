/*
 * Declares what the host asks of an outside certificate tool (listing, presence, logs) and of a
 * tool whose items can be migrated, plus a base class with helpers that fill a ManagedCertificate.
 * The helpers keep no state of their own; each one writes only to the ManagedCertificate it is
 * given.
 */
using System.Security.Cryptography.X509Certificates;
using Microsoft.Extensions.Logging;
using Syvivel.Models;
using Syvivel.Models.Config.Migration;

namespace Syvivel.Providers.CertificateManagers
{
    /// <summary>Another ACME tool whose certificates the host monitors.</summary>
    public interface ICertificateManager
    {
        void Init(ILogger logger, CertificateManagerPreference prefs);
        ProviderDefinition GetProviderDefinition();
        Task<List<ManagedCertificate>> GetManagedCertificates(ManagedCertificateFilter filter = null);
        Task<string> ResolveLogPath();
        Task<bool> IsPresent();
    }

    /// <summary>A certificate manager whose items the host can take over.</summary>
    public interface ICertificateManagerMigrationSource
    {
        MigrationSourceCapabilities GetMigrationCapabilities();
        Task<ExternalMigrationPlan?> PrepareMigrationPlan(string itemId, ExternalMigrationContext context, IDictionary<string, string> inputs);
        Task<Dictionary<string, string>?> ResolveCredentialValues(string itemId, ExternalMigrationCredentialDraft draft);
        Task<SourceCertificateMaterial?> GetCurrentCertificate(string itemId);
        Task<SourceAccountMaterial?> GetAccount(string itemId);
        Task<SourceChangeResult> DisableSourceItem(string itemId);
        Task<SourceChangeResult> RestoreSourceItem(string itemId);
        Task<SourceRemovalManifest> PlanSourceRemoval(string itemId);
        /// <summary>
        /// Takes a manifest of the kind PlanSourceRemoval returns for an item, so that plan comes
        /// first.
        /// </summary>
        Task<SourceChangeResult> RemoveSourceItem(string itemId, SourceRemovalManifest manifest);
    }

    public abstract class CertificateManagerBase : ICertificateManager
    {
        public abstract void Init(ILogger logger, CertificateManagerPreference prefs);
        public abstract ProviderDefinition GetProviderDefinition();
        public abstract Task<List<ManagedCertificate>> GetManagedCertificates(ManagedCertificateFilter filter = null);
        public abstract Task<string> ResolveLogPath();
        public abstract Task<bool> IsPresent();

        /// <summary>Records the PEM certificate's path, thumbprint, expiry and domain names on the item.</summary>
        protected void PopulateManagedCertificateFromFile(ILogger logger, ManagedCertificate managedCert, FileInfo certFile)
        {
            // A file holding no PEM certificate makes this throw; because nothing on the item is
            // assigned before this line, the item is left untouched in that case.
            using var cert = X509Certificate2.CreateFromPem(File.ReadAllText(certFile.FullName));

            managedCert.CertificatePath = certFile.FullName;
            managedCert.CertificateThumbprintHash = cert.Thumbprint;
            // NotAfter comes back in local time, so it is converted first and the offset is zero:
            // a certificate ending 10:00 UTC is stored as 10:00 +00:00 on any machine.
            managedCert.DateExpiry = new DateTimeOffset(cert.NotAfter.ToUniversalTime());

            // The simple name (usually the subject's common name) goes first so that it stays the
            // primary domain; GetNameInfo may give an empty string, which the filter below drops.
            var domains = new List<string> { cert.GetNameInfo(X509NameType.SimpleName, false) };
            domains.AddRange(cert.Extensions.OfType<X509SubjectAlternativeNameExtension>().SelectMany(s => s.EnumerateDnsNames()));
            managedCert.Domains = domains.Where(d => !string.IsNullOrEmpty(d)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }

        /// <summary>Marks the item as failed, as its certificate file can't be read.</summary>
        protected void SetCertificateUnreadable(ILogger logger, ManagedCertificate managedCert, string path)
        {
            // The logger may be null, in which case only the item is updated.
            logger?.LogWarning("The certificate file {Path} of {Name} could not be read", path, managedCert.Name);
            // The status and message are overwritten, but RenewalFailureCount is not changed here.
            managedCert.LastRenewalStatus = RequestState.Error;
            managedCert.RenewalFailureMessage = $"The certificate file {path} could not be read.";
        }

        /// <summary>Records the ACME server the item renews with.</summary>
        protected void SetCertificateAuthority(ManagedCertificate managedCert, string[] caEndpoints)
        {
            managedCert.CertificateAuthorityId = caEndpoints.FirstOrDefault(e => !string.IsNullOrWhiteSpace(e));
        }
    }
}
