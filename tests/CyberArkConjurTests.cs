using System.Security.Cryptography.X509Certificates;
using System.Text;
using Syvivel.Providers.DeploymentTasks;
using Syvivel.StandIns;
using Xunit;

namespace Syvivel.Tests
{
    public class CyberArkConjurTests
    {
        private const string Path = "certs/www-example-com";

        private static async Task<(ConjurStandIn Server, Microsoft.AspNetCore.Builder.WebApplication App, Dictionary<string, string> Credentials)> Start(params string[] names)
        {
            var server = new ConjurStandIn("myorg", "host/syvivel/web", "key-1", names.Select(n => Path + "/" + n));
            var port = TestDeployment.FreePort();
            var pem = System.IO.Path.GetTempFileName();
            var app = await server.Start(port, pem);
            return (server, app, new Dictionary<string, string>
            {
                ["url"] = $"https://localhost:{port}", ["account"] = "myorg", ["login"] = "host/syvivel/web", ["api_key"] = "key-1", ["ca_data"] = File.ReadAllText(pem)
            });
        }

        private static readonly string[] AllNames = { "certificate", "private_key", "chain", "fullchain", "pfx" };

        private static Dictionary<string, string> Settings(bool includePfx = false) => new() { ["variable_path"] = Path, ["include_pfx"] = includePfx.ToString() };

        private static string Text(ConjurStandIn server, string name) => Encoding.UTF8.GetString(server.Variables[Path + "/" + name]);

        [Fact]
        public async Task Deploy_WritesKeyChainFullChainAndLastTheCertificate()
        {
            var (server, app, credentials) = await Start(AllNames);
            await using var _ = app;
            var pfx = TestDeployment.MakePfx("www.example.com");

            var results = await TestDeployment.Run(new CyberArkConjur(), pfx, Settings(), credentials);

            Assert.Equal("Conjur: wrote the certificate to the variables under certs/www-example-com.", Assert.Single(results).Message);
            using var leaf = TestDeployment.Leaf(pfx);
            Assert.Equal(leaf.ExportCertificatePem(), Text(server, "certificate").Trim());
            Assert.Equal(leaf.GetRSAPrivateKey()!.ExportPkcs8PrivateKeyPem(), Text(server, "private_key").Trim());
            Assert.StartsWith("-----BEGIN CERTIFICATE-----", Text(server, "chain"));
            Assert.Equal(Text(server, "certificate") + Text(server, "chain"), Text(server, "fullchain"));
            Assert.Equal(new[] { "private_key", "chain", "fullchain", "certificate" }, server.Writes.Select(w => w[(Path.Length + 1)..]));
        }

        [Fact]
        public async Task UnchangedCertificate_WritesNothing()
        {
            var (server, app, credentials) = await Start(AllNames);
            await using var _ = app;
            var pfx = TestDeployment.MakePfx("www.example.com");
            await TestDeployment.Run(new CyberArkConjur(), pfx, Settings(), credentials);
            server.Writes.Clear();

            var results = await TestDeployment.Run(new CyberArkConjur(), pfx, Settings(), credentials);

            Assert.Equal("Conjur: the variables under certs/www-example-com are already up to date.", Assert.Single(results).Message);
            Assert.Empty(server.Writes);
        }

        [Fact]
        public async Task IncludePfx_WritesThePfx()
        {
            var (server, app, credentials) = await Start(AllNames);
            await using var _ = app;
            var pfx = TestDeployment.MakePfx("www.example.com", "pfx-pass");

            var results = await TestDeployment.Run(new CyberArkConjur(), pfx, Settings(includePfx: true), credentials, password: "pfx-pass");

            Assert.True(Assert.Single(results).IsSuccess);
            Assert.Equal(File.ReadAllBytes(pfx), Convert.FromBase64String(Text(server, "pfx")));
        }

        [Fact]
        public async Task UndeclaredVariable_IsReportedAsNotDeclaredOrNotPermitted()
        {
            var (server, app, credentials) = await Start("certificate", "private_key", "chain", "fullchain");
            await using var _ = app;

            var results = await TestDeployment.Run(new CyberArkConjur(), TestDeployment.MakePfx("www.example.com"), Settings(includePfx: true), credentials);

            Assert.StartsWith("Conjur: could not write variable certs/www-example-com/pfx: host/syvivel/web can't update it, or it isn't declared in policy.", Assert.Single(results).Message);
            Assert.Null(server.Variables[Path + "/certificate"]);
        }

        [Fact]
        public async Task Preview_ChecksEachVariableAndWritesNothing()
        {
            var (server, app, credentials) = await Start("certificate", "private_key", "chain", "fullchain");
            await using var _ = app;

            var results = await TestDeployment.Run(new CyberArkConjur(), TestDeployment.MakePfx("www.example.com"), Settings(includePfx: true), credentials, preview: true);

            Assert.Equal(2, results.Count);
            Assert.StartsWith("Conjur: host/syvivel/web can't update variable certs/www-example-com/pfx, or it isn't declared in policy.", results[1].Message);
            Assert.Empty(server.Writes);
        }

        [Fact]
        public async Task WrongApiKey_FailsSignIn()
        {
            var (server, app, credentials) = await Start(AllNames);
            await using var _ = app;
            credentials["api_key"] = "wrong";

            var results = await TestDeployment.Run(new CyberArkConjur(), TestDeployment.MakePfx("www.example.com"), Settings(), credentials);

            Assert.StartsWith("Conjur: Conjur didn't accept the API key of host/syvivel/web (401 Unauthorized).", Assert.Single(results).Message);
            Assert.Empty(server.Writes);
        }
    }
}
