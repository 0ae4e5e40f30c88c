namespace Syvivel.Models.Config.Migration
{
    /// <summary>How a migration source takes an item out of its own renewal.</summary>
    public class MigrationSourceCapabilities
    {
        public string DisableMethod { get; set; }
        public bool DisabledItemHiddenFromMonitoring { get; set; }
        public bool CanDisableSingleItem { get; set; }
        public bool RequiresIdleTool { get; set; }
    }

    /// <summary>What the host knows of its own setup when a plan is made; the sources read nothing of it yet.</summary>
    public class ExternalMigrationContext
    {
    }

    /// <summary>A credential the host would create: parameter -> "value:&lt;literal&gt;" or the key of a source secret.</summary>
    public class ExternalMigrationCredentialDraft
    {
        public string Title { get; set; }
        public string CredentialType { get; set; }
        public Dictionary<string, string> Values { get; set; } = new Dictionary<string, string>();
    }

    public class ExternalMigrationChallenge
    {
        public string ChallengeType { get; set; }
        public string ChallengeProvider { get; set; }

        /// <summary>The identifiers it validates, or null for all.</summary>
        public List<string> Identifiers { get; set; }

        public Dictionary<string, string> Parameters { get; set; } = new Dictionary<string, string>();
        public ExternalMigrationCredentialDraft Credential { get; set; }
    }

    public class ExternalMigrationDeploymentTask
    {
        public string TaskTypeId { get; set; }
        public string Title { get; set; }
        public Dictionary<string, string> Parameters { get; set; } = new Dictionary<string, string>();
        public ExternalMigrationCredentialDraft Credential { get; set; }
    }

    /// <summary>The managed certificate the host would create from a source's item.</summary>
    public class ExternalMigrationPlan
    {
        public string SourceItemId { get; set; }
        public string Name { get; set; }
        public List<string> Identifiers { get; set; } = new List<string>();
        public string CertificateAuthority { get; set; }
        public string KeyType { get; set; }
        public bool ReusePrivateKey { get; set; }
        public bool OcspMustStaple { get; set; }
        public string PreferredChain { get; set; }
        public string CertificateProfile { get; set; }
        public int? ValidDays { get; set; }
        public int? RenewalDays { get; set; }
        public List<ExternalMigrationChallenge> Challenges { get; set; } = new List<ExternalMigrationChallenge>();
        public List<ExternalMigrationDeploymentTask> DeploymentTasks { get; set; } = new List<ExternalMigrationDeploymentTask>();

        /// <summary>What stops the migration.</summary>
        public List<string> Blockers { get; set; } = new List<string>();

        public List<string> Notes { get; set; } = new List<string>();
    }

    public class SourceCertificateMaterial
    {
        public byte[] PfxData { get; set; }
        public string PfxPassword { get; set; }
        public string Thumbprint { get; set; }
        public string SourcePath { get; set; }
    }

    public class SourceAccountMaterial
    {
        public string AccountUri { get; set; }
        public string AccountKeyPem { get; set; }
        public string EmailAddress { get; set; }
    }

    public record SourceChangeResult(bool IsSuccess, string Message);

    /// <summary>What removing a source's item would delete and keep.</summary>
    public class SourceRemovalManifest
    {
        public string SourceItemId { get; set; }

        /// <summary>Why the item can't be removed now, or null.</summary>
        public string BlockedReason { get; set; }

        public List<string> FilesToDelete { get; set; } = new List<string>();
        public List<string> Kept { get; set; } = new List<string>();
    }
}
