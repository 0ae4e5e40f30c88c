using Syvivel.Providers.DeploymentTasks;
using Syvivel.StandIns;
using Xunit;

namespace Syvivel.Tests
{
    public class PaloAltoTests
    {
        private static readonly Dictionary<string, string> Admin = new() { ["username"] = "admin", ["password"] = "pass-1" };

        private static async Task<(PaloAltoStandIn Device, Microsoft.AspNetCore.Builder.WebApplication App, Dictionary<string, string> Settings)> Start()
        {
            var device = new PaloAltoStandIn("admin", "pass-1");
            var port = TestDeployment.FreePort();
            var app = await device.Start(port);
            return (device, app, new Dictionary<string, string> { ["panos_address"] = $"https://127.0.0.1:{port}", ["cert_name"] = "www.example.com", ["allow_invalid_tls"] = "true" });
        }

        [Fact]
        public async Task Deploy_ImportsTheKeyPairAndCommitsIt()
        {
            var (device, app, settings) = await Start();
            await using var _ = app;
            var pfx = TestDeployment.MakePfx("www.example.com");

            var results = await TestDeployment.Run(new PaloAlto(), pfx, settings, Admin);

            Assert.StartsWith("Palo Alto: added certificate 'www.example.com' to Shared and committed the change.", Assert.Single(results).Message);
            using var leaf = TestDeployment.Leaf(pfx);
            var running = device.Running["shared/www.example.com"];
            Assert.Equal(leaf.ExportCertificatePem(), running.CertPem);
            Assert.Equal(System.Security.Cryptography.X509Certificates.X509Certificate2.CreateFromPem(running.CertPem, running.KeyPem).Thumbprint, leaf.Thumbprint);
            Assert.Equal("admin", Assert.Single(device.Jobs).Value);
        }

        [Fact]
        public async Task SecondDeployOfTheSameCertificate_IsUpToDateAndImportsNothing()
        {
            var (device, app, settings) = await Start();
            await using var _ = app;
            var pfx = TestDeployment.MakePfx("www.example.com");
            await TestDeployment.Run(new PaloAlto(), pfx, settings, Admin);

            var results = await TestDeployment.Run(new PaloAlto(), pfx, settings, Admin);

            Assert.Equal("Palo Alto: certificate 'www.example.com' in Shared is already up to date.", Assert.Single(results).Message);
            Assert.Single(device.Jobs);
        }

        [Fact]
        public async Task Vsys_LandsTheEntryUnderThatVirtualSystem()
        {
            var (device, app, settings) = await Start();
            await using var _ = app;
            settings["vsys"] = "vsys2";

            var results = await TestDeployment.Run(new PaloAlto(), TestDeployment.MakePfx("www.example.com"), settings, Admin);

            Assert.True(Assert.Single(results).IsSuccess);
            Assert.Equal("vsys2/www.example.com", Assert.Single(device.Running).Key);
        }

        [Fact]
        public async Task WrongPassword_FailsAtSignIn()
        {
            var (device, app, settings) = await Start();
            await using var _ = app;

            var results = await TestDeployment.Run(new PaloAlto(), TestDeployment.MakePfx("www.example.com"), settings, new Dictionary<string, string> { ["username"] = "admin", ["password"] = "wrong" });

            Assert.StartsWith("Palo Alto: access denied (Invalid Credential).", Assert.Single(results).Message);
            Assert.Empty(device.Candidate);
        }

        [Fact]
        public async Task Preview_ReportsAndImportsNothing()
        {
            var (device, app, settings) = await Start();
            await using var _ = app;

            var results = await TestDeployment.Run(new PaloAlto(), TestDeployment.MakePfx("www.example.com"), settings, Admin, preview: true);

            Assert.EndsWith("Would add certificate 'www.example.com' to Shared, then commit the changes made by 'admin'.", Assert.Single(results).Message);
            Assert.Empty(device.Candidate);
        }
    }
}
