using System.Text.Json.Nodes;
using Syvivel.Providers.DeploymentTasks;
using Syvivel.StandIns;
using Xunit;

namespace Syvivel.Tests
{
    public class FortiGateTests
    {
        private static async Task<(FortiGateStandIn Device, Microsoft.AspNetCore.Builder.WebApplication App, Dictionary<string, string> Settings)> Start()
        {
            var device = new FortiGateStandIn("token-1");
            var port = TestDeployment.FreePort();
            var app = await device.Start(port);
            return (device, app, new Dictionary<string, string> { ["fgt_address"] = $"https://127.0.0.1:{port}", ["cert_name"] = "www_example_com", ["allow_invalid_tls"] = "true" });
        }

        private static readonly Dictionary<string, string> Token = new() { ["api_token"] = "token-1" };

        [Fact]
        public async Task Deploy_ImportsTheCertificateAndItsIntermediate()
        {
            var (device, app, settings) = await Start();
            await using var _ = app;
            var pfx = TestDeployment.MakePfx("www.example.com");

            var results = await TestDeployment.Run(new FortiGate(), pfx, settings, Token);

            Assert.StartsWith("FortiGate: imported certificate 'www_example_com_", Assert.Single(results).Message);
            using var leaf = TestDeployment.Leaf(pfx);
            Assert.StartsWith(leaf.ExportCertificatePem(), device.LocalCertificates.Single(c => c.Value.Source == "user").Value.Pem);
            Assert.Single(device.CaCertificates);
        }

        [Fact]
        public async Task Renewal_MovesWhatUsedThePreviousCertificateAndDeletesIt()
        {
            var (device, app, settings) = await Start();
            await using var _ = app;
            await TestDeployment.Run(new FortiGate(), TestDeployment.MakePfx("www.example.com"), settings, Token);
            var first = device.LocalCertificates.Keys.Single(n => n != FortiGateStandIn.FactoryCertificate);
            device.Settings["vpn.ssl/settings"]["servercert"] = first;
            device.Settings["firewall/vip/web-vip"]["ssl-certificate"] = new JsonArray(new JsonObject { ["name"] = first });
            await Task.Delay(1100); // a new name each second

            var results = await TestDeployment.Run(new FortiGate(), TestDeployment.MakePfx("www.example.com"), settings, Token);

            var renewed = device.LocalCertificates.Keys.Single(n => n != FortiGateStandIn.FactoryCertificate);
            Assert.NotEqual(first, renewed);
            Assert.Contains("moved 2 reference(s)", Assert.Single(results).Message);
            Assert.Equal(renewed, (string)device.Settings["vpn.ssl/settings"]["servercert"]);
            Assert.Equal(renewed, (string)device.Settings["firewall/vip/web-vip"]["ssl-certificate"]![0]!["name"]);
            Assert.Equal(FortiGateStandIn.FactoryCertificate, (string)device.Settings["system/global"]["admin-server-cert"]);
        }

        [Fact]
        public async Task Preview_ChangesNothing()
        {
            var (device, app, settings) = await Start();
            await using var _ = app;

            var results = await TestDeployment.Run(new FortiGate(), TestDeployment.MakePfx("www.example.com"), settings, Token, preview: true);

            Assert.StartsWith("Connected to FortiGate", Assert.Single(results).Message);
            Assert.Equal(new[] { FortiGateStandIn.FactoryCertificate }, device.LocalCertificates.Keys);
            Assert.Empty(device.CaCertificates);
        }

        [Fact]
        public async Task WrongToken_IsAccessDenied()
        {
            var (_, app, settings) = await Start();
            await using var _ = app;

            var results = await TestDeployment.Run(new FortiGate(), TestDeployment.MakePfx("www.example.com"), settings, new Dictionary<string, string> { ["api_token"] = "wrong" });

            Assert.StartsWith("FortiGate: access denied (401)", Assert.Single(results).Message);
        }

        [Fact]
        public async Task UntrustedDeviceCertificate_WithoutAllowInvalidTls_GivesTheHint()
        {
            var (device, app, settings) = await Start();
            await using var _ = app;
            settings["allow_invalid_tls"] = "false";

            var results = await TestDeployment.Run(new FortiGate(), TestDeployment.MakePfx("www.example.com"), settings, Token);

            Assert.EndsWith("enable 'Allow Untrusted FortiGate Certificate'.", Assert.Single(results).Message);
            Assert.Single(device.LocalCertificates);
        }

        [Fact]
        public async Task CertNameOverTwentyTwoCharacters_IsRefusedBeforeAnyCall()
        {
            var settings = new Dictionary<string, string> { ["fgt_address"] = "https://127.0.0.1:9", ["cert_name"] = new string('a', 23) };

            var results = await TestDeployment.Run(new FortiGate(), TestDeployment.MakePfx("www.example.com"), settings, Token);

            Assert.StartsWith("Certificate Name may only contain", Assert.Single(results).Message);
        }
    }
}
