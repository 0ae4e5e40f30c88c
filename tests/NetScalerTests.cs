using Syvivel.Providers.DeploymentTasks;
using Syvivel.StandIns;
using Xunit;

namespace Syvivel.Tests
{
    public class NetScalerTests
    {
        private static readonly Dictionary<string, string> Admin = new() { ["username"] = "nsroot", ["password"] = "pass-1" };

        private static async Task<(NetScalerStandIn Device, Microsoft.AspNetCore.Builder.WebApplication App, Dictionary<string, string> Settings)> Start()
        {
            var device = new NetScalerStandIn("nsroot", "pass-1");
            var port = TestDeployment.FreePort();
            var app = await device.Start(port);
            return (device, app, new Dictionary<string, string> { ["ns_address"] = $"https://127.0.0.1:{port}", ["certkey_name"] = "www_example_com", ["allow_invalid_tls"] = "true" });
        }

        [Fact]
        public async Task Deploy_AddsThePairLinkedToItsIntermediateAndSaves()
        {
            var (device, app, settings) = await Start();
            await using var _ = app;
            var pfx = TestDeployment.MakePfx("www.example.com");

            var results = await TestDeployment.Run(new NetScaler(), pfx, settings, Admin);

            Assert.StartsWith("NetScaler: certificate-key pair 'www_example_com' added and configuration saved.", Assert.Single(results).Message);
            var pair = device.CertKeys["www_example_com"];
            using var leaf = TestDeployment.Leaf(pfx);
            Assert.StartsWith(leaf.ExportCertificatePem(), device.Files[pair.Cert]);
            Assert.StartsWith("syvivel-ca-", pair.LinkCertKeyName);
            Assert.Equal((pair.Cert, pair.Key, pair.LinkCertKeyName), device.Saved["www_example_com"]);
        }

        [Fact]
        public async Task Renewal_UpdatesTheSamePairAndDeletesThePreviousFiles()
        {
            var (device, app, settings) = await Start();
            await using var _ = app;
            await TestDeployment.Run(new NetScaler(), TestDeployment.MakePfx("www.example.com"), settings, Admin);
            var previous = device.CertKeys["www_example_com"];
            var previousFiles = new[] { previous.Cert, previous.Key };
            var renewed = TestDeployment.MakePfx("www.example.com");

            var results = await TestDeployment.Run(new NetScaler(), renewed, settings, Admin);

            Assert.Equal("NetScaler: certificate-key pair 'www_example_com' updated and configuration saved.", Assert.Single(results).Message);
            using var leaf = TestDeployment.Leaf(renewed);
            Assert.StartsWith(leaf.ExportCertificatePem(), device.Files[device.CertKeys["www_example_com"].Cert]);
            Assert.DoesNotContain(previousFiles, device.Files.ContainsKey);
            // the renewed certificate's issuer is another intermediate, so the pair is relinked to it
            Assert.Equal(3, device.CertKeys.Count);
            Assert.Equal(device.CertKeys["www_example_com"].LinkCertKeyName, device.Saved["www_example_com"].LinkCertKeyName);
        }

        [Fact]
        public async Task SecondDeploy_ReusesTheLinkedIntermediate()
        {
            var (device, app, settings) = await Start();
            await using var _ = app;
            var pfx = TestDeployment.MakePfx("www.example.com");
            await TestDeployment.Run(new NetScaler(), pfx, settings, Admin);
            var link = device.CertKeys["www_example_com"].LinkCertKeyName;
            var before = device.Calls.Count;

            var results = await TestDeployment.Run(new NetScaler(), pfx, settings, Admin);

            Assert.DoesNotContain(results, r => !r.IsSuccess || r.IsWarning);
            // the pair's own files and the pair are replaced; the issuer's file and pair are not sent again, nor relinked
            Assert.Equal(new[] { "systemfile", "systemfile", "sslcertkey update", "nsconfig save" }, device.Calls.Skip(before));
            Assert.Equal(link, device.CertKeys["www_example_com"].LinkCertKeyName);
        }

        [Fact]
        public async Task WithoutSavingTheConfiguration_ThePreviousFilesStay()
        {
            var (device, app, settings) = await Start();
            await using var _ = app;
            settings["save_config"] = "false";
            await TestDeployment.Run(new NetScaler(), TestDeployment.MakePfx("www.example.com"), settings, Admin);
            var previous = device.CertKeys["www_example_com"].Cert;

            var results = await TestDeployment.Run(new NetScaler(), TestDeployment.MakePfx("www.example.com"), settings, Admin);

            Assert.StartsWith("NetScaler: left the previous files (", results[0].Message);
            Assert.Equal("NetScaler: certificate-key pair 'www_example_com' updated.", results[1].Message);
            Assert.Contains(previous, device.Files.Keys);
            Assert.Empty(device.Saved);
        }

        [Fact]
        public async Task WrongPassword_IsAccessDenied()
        {
            var (device, app, settings) = await Start();
            await using var _ = app;

            var results = await TestDeployment.Run(new NetScaler(), TestDeployment.MakePfx("www.example.com"), settings, new Dictionary<string, string> { ["username"] = "nsroot", ["password"] = "wrong" });

            Assert.StartsWith("NetScaler: access denied (401: Invalid username or password).", Assert.Single(results).Message);
            Assert.Empty(device.Files);
        }
    }
}
