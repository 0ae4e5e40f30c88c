/*
 * Holds static lookup tables and small helpers that translate certificate settings from other ACME
 * clients (win-acme, certbot, acme.sh and Posh-ACME) into Syvivel DNS provider ids, option names
 * and key types. A caller finds a DnsProviderAlias in one tool's alias list by its source plugin
 * id through GetAlias, then passes the alias Key to GetDnsProvider to reach the DnsProviderEntry
 * and its ProviderId. Every alias Key in the four lists names an entry in DnsProviders, though
 * some of those entries leave ProviderId unset. The alias Options and FileOptions rename source
 * fields to target fields, and ValueMaps, keyed by target field name, translate values. Every
 * option table is built by Map and ignores case, as do both id lookups, while GetRsaKeyType and
 * GetEcKeyType stand apart and need no table.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Syvivel.Plugin.CertificateManagers.Migration
{
    /// <summary>
    /// Tables connecting third-party source elements to Syvivel's own providers.
    /// The entries are data structures, so adding a provider or a credential field
    /// is a table change rather than new plumbing.
    /// </summary>
    public static class MigrationCatalogue
    {
        // -- plugin and provider ids -----------------------------------------

        /// <summary>
        /// Prefix shared by the ids of DNS providers backed by Posh-ACME.
        /// </summary>
        public const string PoshAcmePrefix = "DNS01.API.PoshACME.";

        /// <summary>Script DNS provider.</summary>
        public const string ScriptDnsProviderId = "DNS01.Scripting";

        /// <summary>Manual DNS provider.</summary>
        public const string ManualDnsProviderId = "DNS01.Manual";

        /// <summary>acme-dns DNS provider.</summary>
        public const string AcmeDnsProviderId = "DNS01.API.AcmeDns";

        // -- target task and credential types ----------------------------------

        /// <summary>Certificate export task.</summary>
        public const string TaskCertificateExport = "Syvivel.Providers.DeploymentTasks.CertificateExport";

        /// <summary>Centralized certificate store task.</summary>
        public const string TaskCcs = "Syvivel.Providers.DeploymentTasks.CCS";

        /// <summary>Azure Key Vault export task.</summary>
        public const string TaskKeyVault = "Syvivel.Providers.DeploymentTasks.AzureKeyVault";

        /// <summary>Certificate key permissions task.</summary>
        public const string TaskKeyPermissions = "Syvivel.Providers.DeploymentTasks.SetCertificateKeyPermissions";

        /// <summary>PowerShell task.</summary>
        public const string TaskPowerShell = "Syvivel.Providers.DeploymentTasks.Powershell";

        /// <summary>Password credential type.</summary>
        public const string PasswordCredentialType = "Syvivel.StandardChallenges.Password";

        /// <summary>Azure client secret credential type.</summary>
        public const string AzureClientSecretCredentialType = "ExternalAuth.Azure.ClientSecret";

        /// <summary>
        /// Builds each option table from (source name, target name) pairs into a dictionary whose
        /// keys compare ordinally and case-insensitively, so a source field spelled "apitoken" or
        /// "ApiToken" finds the same entry. ToDictionary throws on a duplicate source name under
        /// that comparison, for instance "ApiKey" and "APIKey" in one call. Map runs inside static
        /// field initializers, so such a duplicate would surface as a TypeInitializationException
        /// on first use of the class. Repeated target names are allowed: in the Posh-ACME
        /// Cloudflare alias, CFToken and CFTokenInsecure both map to apitoken.
        /// </summary>
        private static Dictionary<string, string> Map(params (string From, string To)[] pairs) =>
            pairs.ToDictionary(p => p.From, p => p.To, StringComparer.OrdinalIgnoreCase);

        /// <summary>Look up a DNS provider entry by its source key.</summary>
        public static DnsProviderEntry GetDnsProvider(string key) =>
            key == null ? null : DnsProviders.FirstOrDefault(p => string.Equals(p.Key, key, StringComparison.OrdinalIgnoreCase));

        /// <summary>Look up the win-acme alias for a source plugin id.</summary>
        public static DnsProviderAlias GetWinAcmeDnsAlias(string pluginId)
        {
            // Fixes the list to WinAcmeDnsAliases, whose SourcePluginId values are GUID strings.
            // Because the match ignores case, an upper-case GUID finds the same entry. A null id,
            // or one not in the list, returns null. The aliases that set only Key, such as arsys
            // or webnames, point at DnsProviders entries that have no ProviderId, so a caller gets
            // a title from GetDnsProvider but no target provider.
            return GetAlias(WinAcmeDnsAliases, pluginId);
        }

        /// <summary>
        /// Look up an alias by source plugin id.
        /// </summary>
        public static DnsProviderAlias GetAlias(IEnumerable<DnsProviderAlias> aliases, string pluginId)
        {
            // The guard does more than save work. string.Equals returns true when both arguments
            // are null, so without it a null id would match the first alias in the list whose
            // SourcePluginId was left unset.
            if (pluginId == null)
            {
                // Null here is the same result as an id that no alias carries, so a caller cannot
                // tell the two apart. It must check for null before reading Key, Options or
                // ValueMaps.
                return null;
            }

            // Does a linear scan that returns the first alias whose SourcePluginId equals the id
            // under ordinal, case-insensitive comparison; if two entries in one list share an id,
            // only the earlier one is ever returned. Ids from different tools live in separate
            // lists, so "dns_ovh" is found only when the acme.sh list is passed. A null aliases
            // sequence makes FirstOrDefault throw ArgumentNullException instead of returning null.
            return aliases.FirstOrDefault(a => string.Equals(a.SourcePluginId, pluginId, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// The Syvivel key type for an RSA key length, and whether the length
        /// matched a supported size exactly.
        /// </summary>
        public static (string KeyType, bool Padded) GetRsaKeyType(int? bits)
        {
            // Maps an optional RSA key length onto one of three Syvivel key types. The boolean is
            // true for the exact sizes 2048, 3072 and 4096, and also when no length is given. It
            // is false whenever the requested length had to be moved to a neighbouring supported
            // size, so callers can report the change.
            switch (bits)
            {
                // With no length given, the 3072-bit type is chosen rather than the smallest one,
                // and the flag is still true.
                case null: return ("RS256_3072", true);
                // Each of the three exact sizes returns its own type with the flag set; 3072 gives
                // the same type as the null case.
                case 2048: return ("RS256", true);
                case 3072: return ("RS256_3072", true);
                case 4096: return ("RS256_4096", true);
                // Here bits is known to be non-null, so the comparisons are ordinary integer
                // tests. Lengths below 3072 become RS256: 1024 goes up to it and 2500 goes down to
                // it. Lengths from 3073 to 4095, such as 3500, become RS256_3072, and anything
                // above 4096, such as 8192, becomes RS256_4096. Zero and negative values take the
                // first branch and yield ("RS256", false). Each of these results carries false.
                default: return bits < 3072 ? ("RS256", false) : (bits < 4096 ? ("RS256_3072", false) : ("RS256_4096", false));
            }
        }

        /// <summary>The Syvivel key type for an EC curve name, or null if unrecognised.</summary>
        public static string GetEcKeyType(string curve)
        {
            // A null curve defaults to secp384r1 and so yields ECDSA384, matching the P-384
            // default. Trim and ToLowerInvariant make the match ignore surrounding spaces and
            // case, so " P-256 " becomes "p-256" and yields ECDSA256. Every case label is written
            // in lower case for that reason; a label with capitals would never match.
            switch ((curve ?? "secp384r1").Trim().ToLowerInvariant())
            {
                // Each curve size accepts several spellings of the same curve, so names taken from
                // different source tools need no normalising beyond trimming and lower-casing.
                case "secp256r1": case "prime256v1": case "nistp256": case "p-256": return "ECDSA256";
                case "secp384r1": case "nistp384": case "p-384": return "ECDSA384";
                // The 521-bit curve maps to ECDSA521. Its labels keep the 521 spelling rather than
                // 512, so "p-512" falls through to null.
                case "secp521r1": case "nistp521": case "p-521": return "ECDSA521";
                // Any other name, including whitespace-only input, returns null instead of a
                // default, so an unknown curve reaches the caller rather than silently becoming
                // another key type.
                default: return null;
            }
        }

        // -- DNS providers ---------------------------------------------------

        /// <summary>
        /// DNS providers known to the migration, by source key.
        /// </summary>
        public static readonly IReadOnlyList<DnsProviderEntry> DnsProviders = new[]
        {
            new DnsProviderEntry { Key = "azure", Title = "Azure DNS", ProviderId = "DNS01.API.Azure" },
            new DnsProviderEntry { Key = "cloudflare", Title = "Cloudflare", ProviderId = "DNS01.API.Cloudflare" },
            new DnsProviderEntry { Key = "digitalocean", Title = "DigitalOcean", ProviderId = "DNS01.API.PoshACME.DigitalOcean" },
            new DnsProviderEntry { Key = "dnsexit", Title = "DNSExit", ProviderId = "DNS01.API.PoshACME.DNSExit" },
            new DnsProviderEntry { Key = "dnsmadeeasy", Title = "DNS Made Easy", ProviderId = "DNS01.API.DnsMadeEasy" },
            new DnsProviderEntry { Key = "domeneshop", Title = "Domeneshop", ProviderId = "DNS01.API.PoshACME.Domeneshop" },
            new DnsProviderEntry { Key = "dreamhost", Title = "DreamHost", ProviderId = "DNS01.API.PoshACME.Dreamhost" },
            new DnsProviderEntry { Key = "godaddy", Title = "GoDaddy", ProviderId = "DNS01.API.GoDaddy" },
            new DnsProviderEntry {
                Key = "googlecloud", Title = "Google Cloud DNS", ProviderId = "DNS01.API.PoshACME.GCloud",
                Note = "The service account key file stays where it is and is read from that path at each renewal.",
            },
            new DnsProviderEntry { Key = "hetzner", Title = "Hetzner DNS", ProviderId = "DNS01.API.PoshACME.Hetzner" },
            new DnsProviderEntry { Key = "hetznercloud", Title = "Hetzner Cloud DNS", ProviderId = "DNS01.API.PoshACME.HetznerCloud" },
            new DnsProviderEntry { Key = "infomaniak", Title = "Infomaniak", ProviderId = "DNS01.API.PoshACME.InfomaniakV2" },
            new DnsProviderEntry { Key = "linode", Title = "Linode", ProviderId = "DNS01.API.PoshACME.Linode" },
            new DnsProviderEntry { Key = "luadns", Title = "LuaDNS", ProviderId = "DNS01.API.PoshACME.LuaDns" },
            new DnsProviderEntry { Key = "ns1", Title = "NS1", ProviderId = "DNS01.API.PoshACME.NS1" },
            new DnsProviderEntry {
                Key = "rfc2136", Title = "RFC2136 (dynamic DNS update)", ProviderId = "DNS01.API.PoshACME.RFC2136",
                Note = "Updates are sent with nsupdate, which must be installed on this machine. Set its path on the item if it is not on the PATH.",
            },
            new DnsProviderEntry { Key = "route53", Title = "Amazon Route 53", ProviderId = "DNS01.API.Route53" },
            new DnsProviderEntry { Key = "simply", Title = "Simply.com", ProviderId = "DNS01.API.PoshACME.Simply" },
            new DnsProviderEntry { Key = "tencent", Title = "Tencent Cloud DNS", ProviderId = "DNS01.API.PoshACME.TencentDNS" },
            new DnsProviderEntry { Key = "transip", Title = "TransIP", ProviderId = "DNS01.API.TransIP" },
            new DnsProviderEntry { Key = "aliyun", Title = "Alibaba Cloud DNS", ProviderId = "DNS01.API.Aliyun" },
            new DnsProviderEntry { Key = "bunny", Title = "Bunny DNS", ProviderId = "DNS01.API.PoshACME.Bunny" },
            new DnsProviderEntry { Key = "acme-dns", Title = "acme-dns", ProviderId = "DNS01.API.AcmeDns" },
            new DnsProviderEntry {
                Key = "script", Title = "Script", ProviderId = "DNS01.Scripting",
                Note = "The source's script runs through a wrapper script, which passes it the arguments it was configured with. The script must work when run by this instance's service account."
            },
            new DnsProviderEntry { Key = "ovh", Title = "OVH", ProviderId = "DNS01.API.Ovh" },
            new DnsProviderEntry { Key = "ionos", Title = "IONOS", ProviderId = "DNS01.API.IONOS" },
            new DnsProviderEntry { Key = "dnsimple", Title = "DNSimple", ProviderId = "DNS01.API.PoshACME.DNSimple" },
            new DnsProviderEntry { Key = "desec", Title = "deSEC", ProviderId = "DNS01.API.PoshACME.DeSEC" },
            new DnsProviderEntry { Key = "porkbun", Title = "Porkbun", ProviderId = "DNS01.API.PoshACME.Porkbun" },
            new DnsProviderEntry { Key = "hurricaneelectric", Title = "Hurricane Electric", ProviderId = "DNS01.API.PoshACME.HurricaneElectric" },
            new DnsProviderEntry { Key = "dynu", Title = "Dynu", ProviderId = "DNS01.API.PoshACME.Dynu" },
            new DnsProviderEntry { Key = "inwx", Title = "INWX", ProviderId = "DNS01.API.PoshACME.INWX" },
            new DnsProviderEntry { Key = "gandi", Title = "Gandi", ProviderId = "DNS01.API.PoshACME.Gandi" },
            new DnsProviderEntry { Key = "namesilo", Title = "NameSilo", ProviderId = "DNS01.API.PoshACME.NameSilo" },
            new DnsProviderEntry { Key = "namecheap", Title = "Namecheap", ProviderId = "DNS01.API.PoshACME.NameCheap" },
            new DnsProviderEntry { Key = "namecom", Title = "Name.com", ProviderId = "DNS01.API.PoshACME.NameCom" },
            new DnsProviderEntry { Key = "gehirn", Title = "Gehirn DNS" },
            new DnsProviderEntry { Key = "sakuracloud", Title = "Sakura Cloud DNS" },
            new DnsProviderEntry { Key = "arsys", Title = "Arsys" },
            new DnsProviderEntry { Key = "czechia", Title = "Czechia" },
            new DnsProviderEntry { Key = "dnsmint", Title = "DnsMint" },
            new DnsProviderEntry { Key = "huaweicloud", Title = "Huawei Cloud DNS" },
            new DnsProviderEntry { Key = "ipprojects", Title = "IP-Projects" },
            new DnsProviderEntry { Key = "level27", Title = "Level27" },
            new DnsProviderEntry { Key = "webnames", Title = "Webnames" },
        };

        /// <summary>
        /// Translates Azure environment names into the values written to the target's "service"
        /// option. The win-acme Azure alias registers this table under that target name in
        /// ValueMaps, matching its ("AzureEnvironment","service") option pair. Two source spellings
        /// can share a value, so AzureCloud and AzurePublicCloud both become global. Static fields
        /// initialize in textual order, so this table, like Rfc2136Algorithms, must stay above the
        /// alias list that reads it; if it were moved below, the alias would capture null.
        /// </summary>
        private static readonly Dictionary<string, string> AzureEnvironments = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase){
                {"AzureCloud","global"},{"AzurePublicCloud","global"},{"AzureChinaCloud","china"},{"AzureGermanCloud","germany"},
                {"AzureGermany","germany"},{"AzureUSGovernment","usgov"},{"AzureUSGovernmentCloud","usgov"}
            };

        // -- DNS aliases: win-acme ------------------------------------------

        /// <summary>
        /// win-acme DNS provider aliases. Aliases that support ambient
        /// authentication declare <see cref="DnsProviderAlias.AmbientAuthOptions"/>.
        /// </summary>
        public static readonly IReadOnlyList<DnsProviderAlias> WinAcmeDnsAliases = new[]
        {
            new DnsProviderAlias { SourcePluginId = "aa57b028-45fb-4aca-9cac-a63d94c76b4a", Key = "azure",
                Options = Map(("AzureEnvironment","service"),("ClientId","clientid"),("SecretSafe","secret"),("SubscriptionId","subscriptionid"),("TenantId","tenantid"),("ResourceGroupName","resourcegroupname")),
                ValueMaps = new Dictionary<string, Dictionary<string, string>> { ["service"] = AzureEnvironments },
                AmbientAuthOptions = new[] { "UseMsi" } },
            new DnsProviderAlias { SourcePluginId = "73af2c2e-4cf1-4198-a4c8-1129003cfb75", Key = "cloudflare", Options = Map(("ApiToken","apitoken")) },
            new DnsProviderAlias { SourcePluginId = "1a87d670-3fa3-4a2a-bb10-491d48feb5db", Key = "digitalocean", Options = Map(("ApiToken","DOToken")) },
            new DnsProviderAlias { SourcePluginId = "c9017182-1000-4257-a8da-0553cd1490ec", Key = "dnsexit", Options = Map(("ApiKey","DNSExitApiKey")) },
            new DnsProviderAlias { SourcePluginId = "13993334-2d74-4ff6-801b-833b99bf231d", Key = "dnsmadeeasy", Options = Map(("ApiKey","apikey"),("ApiSecret","apisecret")) },
            new DnsProviderAlias { SourcePluginId = "0bd9b320-08e0-4bfe-a535-b979886187e4", Key = "domeneshop", Options = Map(("SecretSafe","DomeneshopToken"),("ClientSecret","DomeneshopSecret")) },
            new DnsProviderAlias { SourcePluginId = "2bfb3ef8-64b8-47f1-8185-ea427b793c1a", Key = "dreamhost", Options = Map(("SecretSafe","DreamhostApiKey")) },
            new DnsProviderAlias { SourcePluginId = "966c4c3d-1572-44c7-9134-5e2bc8fa021d", Key = "godaddy", Options = Map(("SecretSafe","authkey"),("ApiSecret","authsecret")) },
            new DnsProviderAlias { SourcePluginId = "b61505e9-1709-43fd-996f-c74c3686286c", Key = "googlecloud", Options = Map(("ServiceAccountKeyPath","GCKeyFile"),("ProjectId","GCProjectId")) },
            new DnsProviderAlias { SourcePluginId = "7176cc8f-ba08-4b07-aa39-2f5d012c1d5a", Key = "hetzner", Options = Map(("ApiToken","HetznerTokenInsecure"),("ZoneId","")) },
            new DnsProviderAlias { SourcePluginId = "d1401d1e-b925-407d-a38b-924d67b2d1b5", Key = "infomaniak", Options = Map(("ApiToken","InfomaniakToken")) },
            new DnsProviderAlias { SourcePluginId = "12fdc54c-be30-4458-8066-2c1c565fe2d9", Key = "linode", Options = Map(("ApiToken","LITokenInsecure")) },
            new DnsProviderAlias { SourcePluginId = "3b0c3cca-db98-40b7-b678-b34791070d42", Key = "luadns", Options = Map(("Username","LuaUsername"),("APIKeySafe","LuaPassword")) },
            new DnsProviderAlias { SourcePluginId = "c66cc8be-3046-46c2-a0ba-ec4ec3e7fe96", Key = "ns1", Options = Map(("APIKeySafe","NS1KeyInsecure")) },
            new DnsProviderAlias { SourcePluginId = "ed5dc9d1-739c-4f6a-854f-238bf65b63ee", Key = "rfc2136",
                Options = Map(("ServerHost","DDNSNameserver"),("ServerPort","DDNSPort"),("TsigKeyName","DDNSKeyName"),("TsigKeySecret","DDNSKeyValueInsecure"),("TsigKeyAlgorithm","DDNSKeyType")) },
            new DnsProviderAlias { SourcePluginId = "4e5dc595-45c7-4461-929a-8f96a0c96b3d", Key = "route53",
                Options = Map(("AccessKeyId","accesskey"),("SecretAccessKeySafe","secretaccesskey"),("ARNRole","rolearn"),("Region","")),
                AmbientAuthOptions = new[] { "IAMRole" } },
            new DnsProviderAlias { SourcePluginId = "3693c40c-7c2f-4b70-aead-27869d8cbdf3", Key = "simply", Options = Map(("Account","SimplyAccount"),("ApiKey","SimplyAPIKeyInsecure")) },
            new DnsProviderAlias { SourcePluginId = "6ea628c3-0f74-68bb-cf17-4fdd3d53f3af", Key = "tencent", Options = Map(("ApiID","TencentKeyId"),("ApiKey","TencentSecret")) },
            new DnsProviderAlias { SourcePluginId = "c49a7a9a-f8c9-494a-a6a4-c6b9daae7d9d", Key = "transip", Options = Map(("Login","login"),("PrivateKey","privatekey")) },
            new DnsProviderAlias { SourcePluginId = "1d4db2ea-ce7c-46ce-b86f-40b356fcf999", Key = "aliyun", Options = Map(("ApiID","accesskeyid"),("ApiSecret","accesskeysecret"),("ApiServer","")) },
            new DnsProviderAlias { SourcePluginId = "86feb060-ac79-49d0-85c3-ef55687c2660", Key = "bunny", Options = Map(("APIKey","BunnyAccessKey")) },
            new DnsProviderAlias { SourcePluginId = "2472d0c3-d3de-4bbc-806d-f36786ae94ed", Key = "arsys" },
            new DnsProviderAlias { SourcePluginId = "837692a9-25bc-4adc-908e-dc3316f11e32", Key = "czechia" },
            new DnsProviderAlias { SourcePluginId = "87b5008b-62f2-4dd6-9fd7-30b46e4ddfd5", Key = "dnsmint" },
            new DnsProviderAlias { SourcePluginId = "ec5a5198-7224-447e-aac5-99c2ccda78a1", Key = "huaweicloud" },
            new DnsProviderAlias { SourcePluginId = "6370923c-7840-4e8c-b003-a3b514312e5a", Key = "ipprojects" },
            new DnsProviderAlias { SourcePluginId = "55891a42-ca55-4085-b107-b6a0c4f6f30b", Key = "level27" },
            new DnsProviderAlias { SourcePluginId = "86c8d86b-2069-4048-9bf1-fadb07e84d61", Key = "webnames" },
        };

        // -- DNS aliases: certbot certbot-dns-* (dns_challenge) ---------------

        private static readonly Dictionary<string, string> Rfc2136Algorithms = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase){
            {"HMAC-MD5","hmac-md5"},{"HMAC-SHA1","hmac-sha1"},{"HMAC-SHA224","hmac-sha224"},{"HMAC-SHA256","hmac-sha256"},{"HMAC-SHA384","hmac-sha384"},{"HMAC-SHA512","hmac-sha512"}
        };

        /// <summary>
        /// certbot certbot-dns-* authenticator aliases (dns_challenge profiles).
        /// </summary>
        public static readonly IReadOnlyList<DnsProviderAlias> CertbotDnsAliases = new[]
        {
            new DnsProviderAlias { SourcePluginId = "dns-cloudflare", Key = "cloudflare",
                Options = Map(("dns_cloudflare_api_token","apitoken"),("dns_cloudflare_email","emailaddress"),("dns_cloudflare_api_key","authkey")) },
            new DnsProviderAlias { SourcePluginId = "dns-digitalocean", Key = "digitalocean", Options = Map(("dns_digitalocean_token","DOToken")) },
            new DnsProviderAlias { SourcePluginId = "dns-dnsimple", Key = "dnsimple", Options = Map(("dns_dnsimple_token","DSTokenInsecure")) },
            new DnsProviderAlias { SourcePluginId = "dns-dnsmadeeasy", Key = "dnsmadeeasy",
                Options = Map(("dns_dnsmadeeasy_api_key","apikey"),("dns_dnsmadeeasy_secret_key","apisecret")) },
            new DnsProviderAlias { SourcePluginId = "dns-linode", Key = "linode", Options = Map(("dns_linode_key","LITokenInsecure"),("dns_linode_version","")) },
            new DnsProviderAlias { SourcePluginId = "dns-luadns", Key = "luadns", Options = Map(("dns_luadns_email","LuaUsername"),("dns_luadns_token","LuaPassword")) },
            new DnsProviderAlias { SourcePluginId = "dns-nsone", Key = "ns1", Options = Map(("dns_nsone_api_key","NS1KeyInsecure")) },
            new DnsProviderAlias { SourcePluginId = "dns-ovh", Key = "ovh",
                Options = Map(("dns_ovh_endpoint","appendpoint"),("dns_ovh_application_key","appkey"),("dns_ovh_application_secret","appsecret"),("dns_ovh_consumer_key","consumerkey")) },
            new DnsProviderAlias { SourcePluginId = "dns-rfc2136", Key = "rfc2136",
                Options = Map(("dns_rfc2136_server","DDNSNameserver"),("dns_rfc2136_port","DDNSPort"),("dns_rfc2136_name","DDNSKeyName"),("dns_rfc2136_secret","DDNSKeyValueInsecure"),("dns_rfc2136_algorithm","DDNSKeyType"),("dns_rfc2136_sign_query","")),
                ValueMaps = new Dictionary<string, Dictionary<string, string>> { ["DDNSKeyType"] = Rfc2136Algorithms } },
            new DnsProviderAlias { SourcePluginId = "dns-route53", Key = "route53" },
            new DnsProviderAlias { SourcePluginId = "dns-google", Key = "googlecloud" },
            new DnsProviderAlias { SourcePluginId = "dns-gehirn", Key = "gehirn" },
            new DnsProviderAlias { SourcePluginId = "dns-sakuracloud", Key = "sakuracloud" },
        };

        // -- DNS aliases: acme.sh dns_* (profile dnsplugin) -------------------

        /// <summary>
        /// acme.sh dnsapi hook aliases.
        /// </summary>
        public static readonly IReadOnlyList<DnsProviderAlias> AcmeShDnsAliases = new[]
        {
            new DnsProviderAlias { SourcePluginId = "dns_cf", Key = "cloudflare",
                Options = Map(("CF_Token","apitoken"),("CF_Key","authkey"),("CF_Email","emailaddress"),("CF_Zone_ID","zoneid"),("CF_Account_ID","")) },
            new DnsProviderAlias { SourcePluginId = "dns_aws", Key = "route53",
                Options = Map(("AWS_ACCESS_KEY_ID","accesskey"),("AWS_SECRET_ACCESS_KEY","secretaccesskey"),("AWS_DNS_SLOWRATE","")) },
            new DnsProviderAlias { SourcePluginId = "dns_azure", Key = "azure",
                Options = Map(("AZUREDNS_SUBSCRIPTIONID","subscriptionid"),("AZUREDNS_TENANTID","tenantid"),("AZUREDNS_APPID","clientid"),("AZUREDNS_CLIENTSECRET","secret")),
                AmbientAuthOptions = new[] { "AZUREDNS_MANAGEDIDENTITY" } },
            new DnsProviderAlias { SourcePluginId = "dns_dgon", Key = "digitalocean", Options = Map(("DO_API_KEY","DOToken")) },
            new DnsProviderAlias { SourcePluginId = "dns_gd", Key = "godaddy", Options = Map(("GD_Key","authkey"),("GD_Secret","authsecret")) },
            new DnsProviderAlias { SourcePluginId = "dns_linode_v4", Key = "linode", Options = Map(("LINODE_V4_API_KEY","LITokenInsecure")) },
            new DnsProviderAlias { SourcePluginId = "dns_me", Key = "dnsmadeeasy", Options = Map(("ME_Key","apikey"),("ME_Secret","apisecret")) },
            new DnsProviderAlias { SourcePluginId = "dns_ovh", Key = "ovh",
                Options = Map(("OVH_AK","appkey"),("OVH_AS","appsecret"),("OVH_CK","consumerkey"),("OVH_END_POINT","appendpoint")) },
            new DnsProviderAlias { SourcePluginId = "dns_hetzner", Key = "hetzner", Options = Map(("HETZNER_Token","HetznerTokenInsecure")) },
            new DnsProviderAlias { SourcePluginId = "dns_hetznercloud", Key = "hetznercloud", Options = Map(("HETZNER_TOKEN","HCToken")) },
            new DnsProviderAlias { SourcePluginId = "dns_lua", Key = "luadns", Options = Map(("LUA_Email","LuaUsername"),("LUA_Key","LuaPassword")) },
            new DnsProviderAlias { SourcePluginId = "dns_nsone", Key = "ns1", Options = Map(("NS1_Key","NS1KeyInsecure")) },
            new DnsProviderAlias { SourcePluginId = "dns_ali", Key = "aliyun", Options = Map(("Ali_Key","accesskeyid"),("Ali_Secret","accesskeysecret")) },
            new DnsProviderAlias { SourcePluginId = "dns_tencent", Key = "tencent", Options = Map(("Tencent_SecretId","TencentKeyId"),("Tencent_SecretKey","TencentSecret")) },
            new DnsProviderAlias { SourcePluginId = "dns_bunny", Key = "bunny", Options = Map(("BUNNY_API_KEY","BunnyAccessKey")) },
            new DnsProviderAlias { SourcePluginId = "dns_simply", Key = "simply", Options = Map(("SIMPLY_AccountName","SimplyAccount"),("SIMPLY_ApiKey","SimplyAPIKeyInsecure")) },
            new DnsProviderAlias { SourcePluginId = "dns_domeneshop", Key = "domeneshop", Options = Map(("DOMENESHOP_Token","DomeneshopToken"),("DOMENESHOP_Secret","DomeneshopSecret")) },
            new DnsProviderAlias { SourcePluginId = "dns_infomaniak", Key = "infomaniak", Options = Map(("INFOMANIAK_API_TOKEN","InfomaniakToken")) },
            new DnsProviderAlias { SourcePluginId = "dns_porkbun", Key = "porkbun", Options = Map(("PORKBUN_API_KEY","PorkbunAPIKey"),("PORKBUN_SECRET_API_KEY","PorkbunSecret")) },
            new DnsProviderAlias { SourcePluginId = "dns_desec", Key = "desec", Options = Map(("DEDYN_TOKEN","DSTokenInsecure")) },
            new DnsProviderAlias { SourcePluginId = "dns_he", Key = "hurricaneelectric", Options = Map(("HE_Username","HEUsername"),("HE_Password","HEPassword")) },
            new DnsProviderAlias { SourcePluginId = "dns_ionos", Key = "ionos", Options = Map(("IONOS_PREFIX","public"),("IONOS_SECRET","secret")) },
            new DnsProviderAlias { SourcePluginId = "dns_dynu", Key = "dynu", Options = Map(("Dynu_ClientId","DynuClientID"),("Dynu_Secret","DynuSecret")) },
            new DnsProviderAlias { SourcePluginId = "dns_inwx", Key = "inwx", Options = Map(("INWX_User","INWXUsername"),("INWX_Password","INWXPassword")) },
            new DnsProviderAlias { SourcePluginId = "dns_gandi_livedns", Key = "gandi", Options = Map(("GANDI_LIVEDNS_TOKEN","GandiPAT"),("GANDI_LIVEDNS_KEY","GandiTokenInsecure")) },
            new DnsProviderAlias { SourcePluginId = "dns_namesilo", Key = "namesilo", Options = Map(("Namesilo_Key","NameSiloKey")) },
            new DnsProviderAlias { SourcePluginId = "dns_namecheap", Key = "namecheap", Options = Map(("NAMECHEAP_USERNAME","NCUsername"),("NAMECHEAP_API_KEY","NCApiKey"),("NAMECHEAP_SOURCEIP","")) },
            new DnsProviderAlias { SourcePluginId = "dns_namecom", Key = "namecom", Options = Map(("Namecom_Username","NameComUserName"),("Namecom_Token","NameComToken")) },
            new DnsProviderAlias { SourcePluginId = "dns_dnsimple", Key = "dnsimple", Options = Map(("DNSimple_OAUTH_TOKEN","DSTokenInsecure")) },
            new DnsProviderAlias { SourcePluginId = "dns_transip", Key = "transip", Options = Map(("TRANSIP_Username","login")), FileOptions = Map(("TRANSIP_Key_File","privatekey")) },
            new DnsProviderAlias { SourcePluginId = "dns_gcloud", Key = "googlecloud" },
        };

        // -- DNS aliases: Posh-ACME plugins (acme.json) ------------------------

        /// <summary>
        /// Posh-ACME provider aliases, matched by provider name.
        /// </summary>
        public static readonly IReadOnlyList<DnsProviderAlias> PoshAcmeDnsAliases = new[]
        {
            new DnsProviderAlias { SourcePluginId = "Cloudflare", Key = "cloudflare",
                Options = Map(("CFToken","apitoken"),("CFTokenInsecure","apitoken"),("CFAuthEmail","emailaddress"),("CFAuthKey","authkey"),("CFAuthKeySecure","authkey"),("CFTokenReadAll",""),("CFTokenReadAllInsecure","")) },
            new DnsProviderAlias { SourcePluginId = "Route53", Key = "route53",
                Options = Map(("R53AccessKey","accesskey"),("R53SecretKey","secretaccesskey"),("R53SecretKeyInsecure","secretaccesskey")),
                AmbientAuthOptions = new[] { "R53UseIAMRole", "R53ProfileName" } },
            new DnsProviderAlias { SourcePluginId = "Azure", Key = "azure",
                Options = Map(("AZSubscriptionId","subscriptionid"),("AZTenantId","tenantid"),("AZAppUsername","clientid"),("AZAppPasswordInsecure","secret"),("AZAppCred.user","clientid"),("AZAppCred.pass","secret")),
                AmbientAuthOptions = new[] { "AZUseIMDS", "AZAccessToken", "AZCertThumbprint", "AZCertPfx" } },
        };
    }
}
