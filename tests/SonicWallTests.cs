using Syvivel.Providers.DeploymentTasks;
using Syvivel.StandIns;
using Xunit;

namespace Syvivel.Tests
{
    public class SonicWallTests
    {
        private static readonly Dictionary<string, string> Admin = new() { ["username"] = "admin", ["password"] = "pass-1" };

        private static async Task<(SonicWallStandIn Device, Microsoft.AspNetCore.Builder.WebApplication App, Dictionary<string, string> Settings)> Start()
        {
            var device = new SonicWallStandIn("admin", "pass-1");
            var port = TestDeployment.FreePort();
            var app = await device.Start(port);
            // The address is https on the port just started, and cert_name is the prefix that the
            // asserts expect on every imported name.
            return (device, app, new Dictionary<string, string> { ["sonicwall_address"] = $"https://127.0.0.1:{port}", ["cert_name"] = "www_example_com", ["allow_invalid_tls"] = "true" });
        }

        [Fact]
        public async Task Deploy_ImportsTheCertificateUnderANewNameAndSignsOut()
        {
            var (device, app, settings) = await Start();
            await using var _ = app;
            var pfx = TestDeployment.MakePfx("www.example.com");

            var results = await TestDeployment.Run(new SonicWall(), pfx, settings, Admin);

            Assert.StartsWith("SonicWall: imported certificate 'www_example_com_", Assert.Single(results).Message);
            using var leaf = TestDeployment.Leaf(pfx);
            // Single fails if no certificate, or more than one, carries the prefix.
            var imported = device.Certificates.Single(c => c.Key.StartsWith("www_example_com_"));
            Assert.Equal(leaf.ExportCertificatePem(), imported.Value);
            // The import must reach the saved state with nothing left pending and no session open,
            // which is how signing out is checked.
            Assert.Contains(imported.Key, device.Saved.Certificates);
            Assert.Empty(device.Pending);
            Assert.Empty(device.Sessions);
        }

        [Fact]
        public async Task Renewal_MovesTheSettingsSavesAndDeletesThePreviousCertificate()
        {
            var (device, app, settings) = await Start();
            await using var _ = app;
            await TestDeployment.Run(new SonicWall(), TestDeployment.MakePfx("www.example.com"), settings, Admin);
            var previous = device.Certificates.Keys.Single(n => n.StartsWith("www_example_com_"));
            // Pointing both services at the first import lets the second run show that it moves
            // them, as the message and the Saved asserts check.
            device.HttpsManagementCertificate = device.SslVpnCertificate = previous;
            await Task.Delay(1100); // the new name is down to the second

            var results = await TestDeployment.Run(new SonicWall(), TestDeployment.MakePfx("www.example.com"), settings, Admin);

            Assert.EndsWith("and switched the SSL VPN certificate and the HTTPS management certificate to it.", Assert.Single(results).Message);
            // Single here also shows that only one prefixed certificate remains after the renewal.
            var renewed = device.Certificates.Keys.Single(n => n.StartsWith("www_example_com_"));
            Assert.NotEqual(previous, renewed);
            Assert.Equal((renewed, renewed), (device.Saved.HttpsManagement, device.Saved.SslVpn));
            Assert.DoesNotContain(previous, device.Saved.Certificates);
            Assert.Empty(device.Pending);
        }

        [Fact]
        public async Task WithoutDeletePrevious_ThePreviousCertificateStays()
        {
            var (device, app, settings) = await Start();
            await using var _ = app;
            settings["delete_previous"] = "false";
            await TestDeployment.Run(new SonicWall(), TestDeployment.MakePfx("www.example.com"), settings, Admin);
            // Only the SSL VPN uses the first import here, so the message names only that service.
            device.SslVpnCertificate = device.Certificates.Keys.Single(n => n.StartsWith("www_example_com_"));
            await Task.Delay(1100);

            var results = await TestDeployment.Run(new SonicWall(), TestDeployment.MakePfx("www.example.com"), settings, Admin);

            Assert.EndsWith("and switched the SSL VPN certificate to it.", Assert.Single(results).Message);
            // With delete_previous set to false, both imports stay in the saved state.
            Assert.Equal(2, device.Saved.Certificates.Count(n => n.StartsWith("www_example_com_")));
        }

        [Fact]
        public async Task WrongPassword_IsAccessDenied()
        {
            var (device, app, settings) = await Start();
            await using var _ = app;

            var results = await TestDeployment.Run(new SonicWall(), TestDeployment.MakePfx("www.example.com"), settings, new Dictionary<string, string> { ["username"] = "admin", ["password"] = "wrong" });

            Assert.StartsWith("SonicWall: access denied (Invalid credentials or no session).", Assert.Single(results).Message);
            // Exactly one certificate must remain on the device after the denied login.
            Assert.Single(device.Certificates);
        }
    }
}
