using Syvivel.Models;
using Xunit;

namespace Syvivel.Tests
{
    public class AcmeShMonitoringTests
    {
        [Fact]
        public async Task List_GivesEachCertificateWithItsFileDetailsCaAndLastRenewal()
        {
            using var acme = new AcmeShFolder();
            acme.AddDomain("www.example.com");
            acme.Log($"[{AcmeShFolder.LogDate(60)}] Renewing: 'www.example.com'", $"[{AcmeShFolder.LogDate(59)}] Your cert is in: /root/.acme.sh/www.example.com/www.example.com.cer");

            var item = await acme.Item("www.example.com");
            var cert = acme.Certificates["www.example.com"];

            Assert.StartsWith("ext-acme.sh-", item.Id);
            Assert.Equal(cert.Thumbprint, item.CertificateThumbprintHash);
            Assert.Equal(cert.NotAfter.ToUniversalTime(), item.DateExpiry!.Value.UtcDateTime);
            Assert.Equal(new[] { "www.example.com" }, item.GetCertificateDomains());
            Assert.Equal(AcmeShFolder.Server, item.CertificateAuthorityId);
            Assert.Equal(RequestState.Success, item.LastRenewalStatus);
        }

        [Fact]
        public async Task RsaAndEccCertificatesOfOneDomain_GetDifferentIds()
        {
            using var acme = new AcmeShFolder();
            acme.AddDomain("www.example.com");
            acme.AddDomain("www.example.com", ecc: true);

            var ids = (await acme.Tool().GetManagedCertificates()).Select(i => i.Id).ToList();

            Assert.Equal(2, ids.Distinct().Count());
        }

        [Fact]
        public async Task StoppedRetryingLines_GiveTheErrorWithItsMessageAndCount()
        {
            using var acme = new AcmeShFolder();
            acme.AddDomain("www.example.com");
            acme.Log(
                $"[{AcmeShFolder.LogDate(120)}] Renewing: 'www.example.com'",
                $"[{AcmeShFolder.LogDate(119)}] Error renewing www.example.com, stopped retrying.",
                $"[{AcmeShFolder.LogDate(60)}] Renewing: 'www.example.com'",
                $"[{AcmeShFolder.LogDate(59)}] Timeout reaching the CA, stopped retrying.");

            var item = await acme.Item("www.example.com");

            Assert.Equal(RequestState.Error, item.LastRenewalStatus);
            Assert.Equal("Timeout reaching the CA, stopped retrying.", item.RenewalFailureMessage);
            Assert.Equal(2, item.RenewalFailureCount);
        }

        [Fact]
        public async Task MissingCertificateFile_MarksTheItemFailed()
        {
            using var acme = new AcmeShFolder();
            acme.AddDomain("www.example.com", withCer: false);

            var item = await acme.Item("www.example.com");

            Assert.Equal(RequestState.Error, item.LastRenewalStatus);
            Assert.Contains("www.example.com.cer", item.RenewalFailureMessage);
        }

        [Fact]
        public async Task CertificateFileHoldingNoCertificate_LeavesTheItemOutThoughTheLogSaysRenewed()
        {
            using var acme = new AcmeShFolder();
            acme.AddDomain("www.example.com");
            var folder = acme.AddDomain("bad.example.com");
            File.WriteAllText(Path.Combine(folder, "bad.example.com.cer"), "not a certificate\n");
            acme.Log($"[{AcmeShFolder.LogDate(60)}] Renewing: 'bad.example.com'", $"[{AcmeShFolder.LogDate(59)}] Your cert is in: /root/.acme.sh/bad.example.com/bad.example.com.cer");

            var items = await acme.Tool().GetManagedCertificates();

            Assert.Equal(new[] { "www.example.com" }, items.Select(i => i.Name));
        }

        [Fact]
        public async Task DisableThenRestore_RenamesTheConfAndBack()
        {
            using var acme = new AcmeShFolder();
            var folder = acme.AddDomain("www.example.com");
            var tool = acme.Tool();
            var id = (await acme.Item("www.example.com")).Id;

            var disabled = await tool.DisableSourceItem(id);

            Assert.True(disabled.IsSuccess, disabled.Message);
            Assert.True(File.Exists(Path.Combine(folder, "www.example.com.conf.removed")));
            Assert.Empty(await tool.GetManagedCertificates());

            var restored = await tool.RestoreSourceItem(id);

            Assert.True(restored.IsSuccess, restored.Message);
            Assert.True(File.Exists(Path.Combine(folder, "www.example.com.conf")));
            Assert.Single(await tool.GetManagedCertificates());
        }

        [Fact]
        public async Task DisableOfDisabledAndRestoreOfActive_SaySoAndChangeNothing()
        {
            using var acme = new AcmeShFolder();
            var folder = acme.AddDomain("www.example.com");
            var tool = acme.Tool();
            var id = (await acme.Item("www.example.com")).Id;

            var restore = await tool.RestoreSourceItem(id);
            Assert.Contains("already renewed", restore.Message);
            Assert.True(File.Exists(Path.Combine(folder, "www.example.com.conf")));

            await tool.DisableSourceItem(id);
            var again = await tool.DisableSourceItem(id);
            Assert.Contains("already removed", again.Message);
            Assert.Equal(new[] { "www.example.com.conf.removed" }, Directory.GetFiles(folder, "*.conf*").Select(Path.GetFileName));
        }

        [Fact]
        public async Task RemovalThenRemove_DeleteTheFolderFilesButTheInstalledOnes()
        {
            using var acme = new AcmeShFolder();
            var installed = "installed/cert.pem";
            var folder = acme.AddDomain("www.example.com", conf: $"Le_RealCertPath='{{0}}'\n");
            var installedPath = Path.Combine(folder, installed);
            File.WriteAllText(Path.Combine(folder, "www.example.com.conf"), File.ReadAllText(Path.Combine(folder, "www.example.com.conf")).Replace("{0}", installedPath));
            Directory.CreateDirectory(Path.GetDirectoryName(installedPath)!);
            File.WriteAllText(installedPath, "installed");
            var tool = acme.Tool();
            var id = (await acme.Item("www.example.com")).Id;
            await tool.DisableSourceItem(id);

            var manifest = await tool.PlanSourceRemoval(id);
            var removed = await tool.RemoveSourceItem(id, manifest);

            Assert.Null(manifest.BlockedReason);
            Assert.DoesNotContain(installedPath, manifest.FilesToDelete);
            Assert.True(removed.IsSuccess, removed.Message);
            Assert.Equal(new[] { installedPath }, Directory.GetFiles(folder, "*", SearchOption.AllDirectories));
        }

        [Fact]
        public async Task Removal_IsRefusedWhileActiveAndWhenTheFilesChangedSinceThePlan()
        {
            using var acme = new AcmeShFolder();
            var folder = acme.AddDomain("www.example.com");
            var tool = acme.Tool();
            var id = (await acme.Item("www.example.com")).Id;

            var active = await tool.PlanSourceRemoval(id);
            Assert.NotNull(active.BlockedReason);
            Assert.False((await tool.RemoveSourceItem(id, active)).IsSuccess);

            await tool.DisableSourceItem(id);
            var manifest = await tool.PlanSourceRemoval(id);
            File.WriteAllText(Path.Combine(folder, "new.txt"), "written after the plan");

            var removed = await tool.RemoveSourceItem(id, manifest);

            Assert.False(removed.IsSuccess);
            Assert.True(File.Exists(Path.Combine(folder, "www.example.com.cer")));
        }
    }
}
