using Syvivel.Providers.DeploymentTasks;
using Syvivel.StandIns;
using Xunit;

namespace Syvivel.Tests
{
    public class F5BigIpTests
    {
        private static readonly Dictionary<string, string> Admin = new() { ["username"] = "admin", ["password"] = "pass-1" };

        private static async Task<(F5BigIpStandIn Device, Microsoft.AspNetCore.Builder.WebApplication App, Dictionary<string, string> Settings)> Start()
        {
            var device = new F5BigIpStandIn("admin", "pass-1");
            var port = TestDeployment.FreePort();
            var app = await device.Start(port);
            return (device, app, new Dictionary<string, string> { ["bigip_address"] = $"https://127.0.0.1:{port}", ["cert_name"] = "www_example_com", ["allow_invalid_tls"] = "true" });
        }

        [Fact]
        public async Task Deploy_AddsKeyCertificateAndChain_RemovesUploads_SavesAndSignsOut()
        {
            var (device, app, settings) = await Start();
            await using var _ = app;
            settings["sync_group"] = "failover-group";
            var pfx = TestDeployment.MakePfx("www.example.com");

            var results = await TestDeployment.Run(new F5BigIp(), pfx, settings, Admin);

            Assert.StartsWith("BIG-IP: certificate and key 'www_example_com' added, with chain 'www_example_com_chain', configuration saved and synced to 'failover-group'.", Assert.Single(results).Message);
            using var leaf = TestDeployment.Leaf(pfx);
            Assert.StartsWith(leaf.ExportCertificatePem(), device.Files["ssl-cert/www_example_com"]);
            Assert.Equal(new[] { "ssl-cert/www_example_com", "ssl-cert/www_example_com_chain", "ssl-key/www_example_com" }, device.Saved.Keys.Order());
            Assert.Empty(device.Uploads);
            Assert.Empty(device.Tokens);
            Assert.Equal("failover-group", Assert.Single(device.Synced));
        }

        [Fact]
        public async Task Renewal_ReplacesTheObjectsInPlace()
        {
            var (device, app, settings) = await Start();
            await using var _ = app;
            await TestDeployment.Run(new F5BigIp(), TestDeployment.MakePfx("www.example.com"), settings, Admin);
            device.ClientSslProfiles["clientssl-www"] = ("www_example_com", "www_example_com");
            var renewed = TestDeployment.MakePfx("www.example.com");

            var results = await TestDeployment.Run(new F5BigIp(), renewed, settings, Admin);

            Assert.Equal("BIG-IP: certificate and key 'www_example_com' updated, with chain 'www_example_com_chain', configuration saved.", Assert.Single(results).Message);
            using var leaf = TestDeployment.Leaf(renewed);
            Assert.StartsWith(leaf.ExportCertificatePem(), device.Saved["ssl-cert/www_example_com"]);
            Assert.Equal(3, device.Files.Count);
        }

        [Fact]
        public async Task FailingTransaction_ChangesNothingAndFails()
        {
            var (device, app, settings) = await Start();
            await using var _ = app;
            await TestDeployment.Run(new F5BigIp(), TestDeployment.MakePfx("www.example.com"), settings, Admin);
            var before = new Dictionary<string, string>(device.Files);
            device.Files["ssl-key/other"] = before["ssl-key/www_example_com"];
            device.ClientSslProfiles["clientssl-www"] = ("www_example_com", "other");

            var results = await TestDeployment.Run(new F5BigIp(), TestDeployment.MakePfx("www.example.com"), settings, Admin);

            Assert.StartsWith("BIG-IP: failed to update certificate and key 'www_example_com', nothing was changed: transaction failed:01070313:3: Key (other)", Assert.Single(results).Message);
            Assert.Equal(before["ssl-cert/www_example_com"], device.Files["ssl-cert/www_example_com"]);
            Assert.Empty(device.Uploads);
            Assert.Empty(device.Tokens);
        }

        [Fact]
        public async Task WrongPassword_IsAccessDenied()
        {
            var (device, app, settings) = await Start();
            await using var _ = app;

            var results = await TestDeployment.Run(new F5BigIp(), TestDeployment.MakePfx("www.example.com"), settings, new Dictionary<string, string> { ["username"] = "admin", ["password"] = "wrong" });

            Assert.StartsWith("BIG-IP: access denied (401: Authentication failed.).", Assert.Single(results).Message);
            Assert.Empty(device.Uploads);
        }
    }
}
