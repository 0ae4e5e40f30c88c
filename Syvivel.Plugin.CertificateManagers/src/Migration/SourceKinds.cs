/*
 * Groups fixed string names for migration into three static classes: kinds of certificate output,
 * setting keys and validation kinds. Every value is a compile-time const, so code in another
 * assembly that references one keeps the value it was built with.
 */
namespace Syvivel.Plugin.CertificateManagers.Migration
{
  public static class SourceOutputKinds
  {
    public const string CertificateStore = "CertificateStore";
    public const string PemFiles = "PemFiles";
    public const string PfxFile = "PfxFile";
    public const string CentralSsl = "CentralSsl";
    public const string KeyVault = "KeyVault";
    public const string UserStore = "UserStore";
    public const string P7bFile = "P7bFile";
    public const string Files = "Files";
    /// <summary>
    /// None and Unknown here differ in case from the same-named members of SourceValidationKinds,
    /// so an ordinal comparison never treats the two sets' values as equal.
    /// </summary>
    public const string None = "None";
    public const string Unknown = "Unknown";
  }

  /// <summary>
  /// Each key's value is identical to its member name.
  /// </summary>
  public static class SourceSettingNames
  {
    public const string StoreName = "StoreName";
    public const string Path = "Path";
    public const string FileName = "FileName";
    public const string Password = "Password";
    public const string AclFullControl = "AclFullControl";
    public const string AclRead = "AclRead";
    public const string KeepExisting = "KeepExisting";
    public const string VaultName = "VaultName";
    public const string CertificateName = "CertificateName";
    public const string AzureService = "AzureService";
    public const string TenantId = "TenantId";
    public const string ClientId = "ClientId";
    public const string ClientSecret = "ClientSecret";
    public const string SiteId = "SiteId";
    public const string BindingIp = "BindingIp";
    public const string BindingPort = "BindingPort";
    public const string ScriptWrapper = "ScriptWrapper";
    public const string Script = "Script";
    public const string Description = "Description";
  }

  public static class SourceValidationKinds
  {
    /// <summary>
    /// These values are lowercase and hyphenated, unlike the other two classes, whose values equal
    /// their PascalCase member names.
    /// </summary>
    public const string Dns = "dns";
    public const string DnsScript = "dns-script";
    public const string HttpFileSystem = "http-filesystem";
    public const string HttpSelfHosting = "http-selfhosting";
    public const string HttpUnsupported = "http-unsupported";
    public const string TlsAlpn = "tls-alpn";
    public const string Manual = "manual";
    public const string None = "none";
    public const string Unknown = "unknown";
  }
}
