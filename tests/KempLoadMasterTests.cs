using Syvivel.Providers.DeploymentTasks;
using Syvivel.StandIns;
using Xunit;

namespace Syvivel.Tests
{
    public class KempLoadMasterTests
    {
        private static readonly Dictionary<string, string> ApiKey = new() { ["api_key"] = "key-1" };

        private static async Task<(KempStandIn Device, Microsoft.AspNetCore.Builder.WebApplication App, Dictionary<string, string> Settings)> Start()
        {
            var device = new KempStandIn("key-1", "bal", "pass-1");
            var port = TestDeployment.FreePort();
            var app = await device.Start(port);
            return (device, app, new Dictionary<string, string> { ["lm_address"] = $"https://127.0.0.1:{port}", ["cert_name"] = "www_example_com", ["allow_invalid_tls"] = "true" });
        }

        [Fact]
        public async Task Deploy_AddsTheCertificateAndItsIntermediate()
        {
            var (device, app, settings) = await Start();
            await using var _ = app;
            var pfx = TestDeployment.MakePfx("www.example.com");

            var results = await TestDeployment.Run(new KempLoadMaster(), pfx, settings, ApiKey);

            Assert.StartsWith("Kemp LoadMaster: certificate 'www_example_com' added.", Assert.Single(results).Message);
            using var leaf = TestDeployment.Leaf(pfx);
            Assert.StartsWith(leaf.ExportCertificatePem(), device.Certificates["www_example_com"]);
            Assert.StartsWith("syvivel-ca-", Assert.Single(device.Intermediates).Key);
        }

        [Fact]
        public async Task RenewalWithUsernameAndPassword_ReplacesTheCertificate()
        {
            var (device, app, settings) = await Start();
            await using var _ = app;
            var credentials = new Dictionary<string, string> { ["username"] = "bal", ["password"] = "pass-1" };
            await TestDeployment.Run(new KempLoadMaster(), TestDeployment.MakePfx("www.example.com"), settings, credentials);
            var renewed = TestDeployment.MakePfx("www.example.com");

            var results = await TestDeployment.Run(new KempLoadMaster(), renewed, settings, credentials);

            Assert.Equal("Kemp LoadMaster: certificate 'www_example_com' replaced.", Assert.Single(results).Message);
            using var leaf = TestDeployment.Leaf(renewed);
            Assert.StartsWith(leaf.ExportCertificatePem(), device.Certificates["www_example_com"]);
        }

        [Fact]
        public async Task IntermediateAlreadyPresent_IsNotAddedAgain()
        {
            var (device, app, settings) = await Start();
            await using var _ = app;
            var pfx = TestDeployment.MakePfx("www.example.com");
            await TestDeployment.Run(new KempLoadMaster(), pfx, settings, ApiKey);

            var results = await TestDeployment.Run(new KempLoadMaster(), pfx, settings, ApiKey);

            Assert.DoesNotContain(results, r => r.IsWarning || !r.IsSuccess);
            Assert.Single(device.Intermediates);
        }

        [Fact]
        public async Task ReservedWordInCertName_IsRefusedBeforeAnyCall()
        {
            var settings = new Dictionary<string, string> { ["lm_address"] = "https://127.0.0.1:9", ["cert_name"] = "my-password-cert" };

            var results = await TestDeployment.Run(new KempLoadMaster(), TestDeployment.MakePfx("www.example.com"), settings, ApiKey);

            Assert.StartsWith("Certificate Name cannot contain any of the words", Assert.Single(results).Message);
        }

        [Fact]
        public async Task BadCredentials_AreAccessDenied()
        {
            var (device, app, settings) = await Start();
            await using var _ = app;

            var results = await TestDeployment.Run(new KempLoadMaster(), TestDeployment.MakePfx("www.example.com"), settings, new Dictionary<string, string> { ["api_key"] = "wrong" });

            Assert.StartsWith("Kemp LoadMaster: access denied (401: Incorrect Username/Password). Check the API key", Assert.Single(results).Message);
            Assert.Empty(device.Certificates);
        }
    }
}
