using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using Syvivel.Models.Config.Migration;
using Syvivel.Plugin.CertificateManagers.Migration;
using Syvivel.Plugin.CertificateManagers.WinAcme;
using Xunit;

namespace Syvivel.Tests
{
    public class AcmeShMigrationTests
    {
        private const string DnsAndWebroot = "Le_Alt='static.example.com'\nLe_Webroot='dns_cf,/var/www/static'\nLe_ReloadCmd='systemctl reload nginx'\nLe_RealCertPath='/etc/nginx/cert.pem'\n";

        private static async Task<(AcmeShFolder Acme, string Id, ExternalMigrationPlan Plan)> Plan(string conf, string accountConf = "SAVED_CF_Token='cf-token-123'\n", bool ecc = false)
        {
            var acme = new AcmeShFolder();
            acme.AddDomain("www.example.com", ecc, conf);
            acme.AddAccount(accountConf);
            var id = (await acme.Item("www.example.com")).Id;
            return (acme, id, await acme.Tool().PrepareMigrationPlan(id, new ExternalMigrationContext(), new Dictionary<string, string>()));
        }

        [Fact]
        public async Task Plan_CarriesNamesKeyChallengesAndTasks()
        {
            var (acme, _, plan) = await Plan(DnsAndWebroot);
            using var _ = acme;

            Assert.Equal(new[] { "www.example.com", "static.example.com" }, plan!.Identifiers);
            Assert.Equal("RS256", plan.KeyType);
            Assert.Equal(AcmeShFolder.Server, plan.CertificateAuthority);
            Assert.Equal(new[] { ("dns-01", "DNS01.API.Cloudflare"), ("http-01", (string?)null) }, plan.Challenges.Select(c => (c.ChallengeType, c.ChallengeProvider)));
            Assert.Equal("/var/www/static", plan.Challenges[1].Parameters["Path"]);
            Assert.Equal(new[] { MigrationCatalogue.TaskCertificateExport, MigrationCatalogue.TaskPowerShell }, plan.DeploymentTasks.Select(t => t.TaskTypeId));
            Assert.Empty(plan.Blockers);
        }

        [Fact]
        public async Task Credentials_ResolveTheDnsTokenSavedInAccountConf()
        {
            var (acme, id, plan) = await Plan(DnsAndWebroot);
            using var _ = acme;

            var values = await acme.Tool().ResolveCredentialValues(id, plan!.Challenges[0].Credential!);

            Assert.Equal("cf-token-123", values!["apitoken"]);
        }

        [Fact]
        public async Task ReloadCommand_ResolvesToAWrapperScriptNamingTheCommandAndPaths()
        {
            var (acme, id, plan) = await Plan(DnsAndWebroot);
            using var _ = acme;
            var task = plan!.DeploymentTasks.Single(t => t.TaskTypeId == MigrationCatalogue.TaskPowerShell);

            var values = await acme.Tool().ResolveCredentialValues(id, task.Credential!);
            var script = File.ReadAllText(values!["ScriptWrapper"]);

            Assert.Contains("'systemctl reload nginx'", script);
            Assert.Contains("'CERT_PATH'] = [string]('/etc/nginx/cert.pem')", script);
            Assert.Contains("'CERT_KEY_PATH']", script);
        }

        [Fact]
        public async Task SecretNoLongerThere_FailsToResolveNamingWhereItWas()
        {
            var keyFile = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".key");
            File.WriteAllText(keyFile, "key \"update-key\" {\n  algorithm hmac-sha256;\n  secret \"c2VjcmV0\";\n};\n");
            var (acme, id, plan) = await Plan("Le_Webroot='dns_nsupdate'\n", $"SAVED_NSUPDATE_SERVER='127.0.0.1'\nSAVED_NSUPDATE_KEY='{keyFile}'\n");
            using var _ = acme;
            var challenge = plan!.Challenges.Single();
            Assert.Equal("update-key", challenge.Parameters["DDNSKeyName"]);
            Assert.Equal("c2VjcmV0", (await acme.Tool().ResolveCredentialValues(id, challenge.Credential!))!["DDNSKeyValueInsecure"]);

            File.Delete(keyFile);
            var error = await Assert.ThrowsAsync<InvalidOperationException>(() => acme.Tool().ResolveCredentialValues(id, challenge.Credential!));

            Assert.Contains(keyFile, error.Message);
        }

        [Fact]
        public async Task DnsAliasMode_IsABlocker()
        {
            var (acme, _, plan) = await Plan("Le_Webroot='dns_cf'\nLe_ChallengeAlias='alias.example.net'\n");
            using var _ = acme;

            Assert.Contains(plan!.Blockers, b => b.Contains("DNS alias mode"));
        }

        [Fact]
        public async Task NothingInstalledOrReloaded_GivesNoExportTaskButANote()
        {
            var (acme, _, plan) = await Plan("Le_Webroot='/var/www'\n");
            using var _ = acme;

            Assert.Empty(plan!.DeploymentTasks);
            Assert.Contains(plan.Notes, n => n.Contains("--install-cert"));
        }

        [Fact]
        public async Task EccKey_MapsToItsKeyType()
        {
            var (acme, _, plan) = await Plan("Le_Webroot='/var/www'\n", ecc: true);
            using var _ = acme;

            Assert.Equal("ECDSA256", plan!.KeyType);
        }

        [Fact]
        public async Task Certificate_IsAPfxThatOpensWithItsPasswordAndHoldsTheKey()
        {
            var (acme, id, _) = await Plan("Le_Webroot='/var/www'\n");
            using var _ = acme;

            var material = await acme.Tool().GetCurrentCertificate(id);
            using var pfx = X509CertificateLoader.LoadPkcs12(material!.PfxData, material.PfxPassword);

            Assert.True(pfx.HasPrivateKey);
            Assert.Equal(acme.Certificates["www.example.com"].Thumbprint, pfx.Thumbprint);
        }

        [Fact]
        public async Task Account_GivesTheUrlEmailAndAPkcs8Key()
        {
            var (acme, id, _) = await Plan("Le_Webroot='/var/www'\n");
            using var _ = acme;

            var account = await acme.Tool().GetAccount(id);

            Assert.Equal("https://acme.test/acct/42", account!.AccountUri);
            Assert.Equal("admin@example.com", account.EmailAddress);
            Assert.StartsWith("-----BEGIN PRIVATE KEY-----", account.AccountKeyPem);
            using var rsa = RSA.Create();
            rsa.ImportFromPem(account.AccountKeyPem);
        }

        [Fact]
        public void CatalogueLookups_FindByKeyAndIdIgnoringCase()
        {
            Assert.Equal("DNS01.API.Cloudflare", MigrationCatalogue.GetDnsProvider("CloudFlare")!.ProviderId);
            Assert.Equal("cloudflare", MigrationCatalogue.GetAlias(MigrationCatalogue.AcmeShDnsAliases, "dns_cf")!.Key);
            Assert.Equal("cloudflare", MigrationCatalogue.GetWinAcmeDnsAlias("73AF2C2E-4CF1-4198-A4C8-1129003CFB75")!.Key);
            Assert.Null(MigrationCatalogue.GetWinAcmeDnsAlias(null!));
            Assert.Equal(("RS256_3072", false), MigrationCatalogue.GetRsaKeyType(3500));
            Assert.Equal(("RS256_4096", true), MigrationCatalogue.GetRsaKeyType(4096));
            Assert.Equal("ECDSA256", MigrationCatalogue.GetEcKeyType(" P-256 "));
            Assert.Null(MigrationCatalogue.GetEcKeyType("brainpool"));
        }

        [Fact]
        public void WinAcmeRenewal_ReadsPluginOptionsAndOrderResults()
        {
            var renewal = JsonSerializer.Deserialize<WinAcmeRenewal>("""
                { "Id": "r1", "ValidationPluginOptions": { "Plugin": "73af2c2e-4cf1-4198-a4c8-1129003cfb75", "ApiToken": "t", "Zones": ["a.example", 7], "Port": 8 },
                  "History": [ { "Success": true, "OrderResults": [ { "Name": "main", "Thumbprint": "AB" } ] } ] }
                """)!;

            Assert.Equal("t", renewal.ValidationPluginOptions.GetString("ApiToken"));
            Assert.Null(renewal.ValidationPluginOptions.GetString("Port"));
            Assert.Equal(new[] { "a.example", "7" }, renewal.ValidationPluginOptions.GetStringList("Zones"));
            Assert.Equal("AB", renewal.History[0].GetOrderResults().Single().Thumbprint);
        }

        [Fact]
        public void HistoryWithoutOrderResults_FallsBackToItsThumbprints()
        {
            var history = new HistoryItem { Success = true, Thumbprints = new List<string> { "AB", "CD" } };

            Assert.Equal(new[] { ("main", "AB"), ("legacy", "CD") }, history.GetOrderResults().Select(r => (r.Name, r.Thumbprint)));
        }
    }
}
