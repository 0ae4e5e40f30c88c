using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Syvivel.Models;
using Syvivel.Plugin.CertificateManagers.Providers.AcmeSh;

namespace Syvivel.Tests
{
    /// <summary>A folder laid out as acme.sh lays it out, with certificates made for it.</summary>
    public sealed class AcmeShFolder : IDisposable
    {
        public const string Server = "https://acme.test/directory";

        static AcmeShFolder()
        {
            // the migration writes its scripts under the program's data folder
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateTempSubdirectory("syvivel-data-").FullName);
        }

        public string Root { get; } = Directory.CreateTempSubdirectory("acme.sh-").FullName;

        public Dictionary<string, X509Certificate2> Certificates { get; } = new();

        /// <summary>A domain folder with its conf, certificate, key, CA and full chain.</summary>
        public string AddDomain(string domain, bool ecc = false, string conf = "", bool withCer = true)
        {
            var folder = Directory.CreateDirectory(Path.Combine(Root, ecc ? domain + "_ecc" : domain)).FullName;

            using var caKey = RSA.Create(2048);
            var caRequest = new CertificateRequest("CN=Test CA " + domain, caKey, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            caRequest.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
            using var ca = caRequest.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));

            AsymmetricAlgorithm key = ecc ? ECDsa.Create(ECCurve.NamedCurves.nistP256) : RSA.Create(2048);
            var request = key is ECDsa ec
                ? new CertificateRequest("CN=" + domain, ec, HashAlgorithmName.SHA256)
                : new CertificateRequest("CN=" + domain, (RSA)key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            var san = new SubjectAlternativeNameBuilder();
            san.AddDnsName(domain);
            request.CertificateExtensions.Add(san.Build());
            var leaf = request.Create(ca.SubjectName, X509SignatureGenerator.CreateForRSA(caKey, RSASignaturePadding.Pkcs1), DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(60), RandomNumberGenerator.GetBytes(8));
            Certificates[Path.GetFileName(folder)] = leaf;

            if (withCer)
            {
                File.WriteAllText(Path.Combine(folder, domain + ".cer"), leaf.ExportCertificatePem() + "\n");
            }

            File.WriteAllText(Path.Combine(folder, domain + ".key"), (key is ECDsa e ? e.ExportECPrivateKeyPem() : ((RSA)key).ExportRSAPrivateKeyPem()) + "\n");
            File.WriteAllText(Path.Combine(folder, "ca.cer"), ca.ExportCertificatePem() + "\n");
            File.WriteAllText(Path.Combine(folder, "fullchain.cer"), leaf.ExportCertificatePem() + "\n" + ca.ExportCertificatePem() + "\n");
            File.WriteAllText(Path.Combine(folder, domain + ".conf"), $"Le_Domain='{domain}'\nLe_API='{Server}'\nLe_Keylength='{(ecc ? "ec-256" : "2048")}'\n" + conf);
            key.Dispose();
            return folder;
        }

        /// <summary>account.conf, and the account under ca/ for the server.</summary>
        public void AddAccount(string accountConf = "")
        {
            File.WriteAllText(Path.Combine(Root, "account.conf"), "ACCOUNT_EMAIL='admin@example.com'\n" + accountConf);
            var ca = Directory.CreateDirectory(Path.Combine(Root, "ca", "acme.test", "directory")).FullName;
            using var key = RSA.Create(2048);
            File.WriteAllText(Path.Combine(ca, "account.key"), key.ExportRSAPrivateKeyPem());
            File.WriteAllText(Path.Combine(ca, "ca.conf"), "ACCOUNT_URL='https://acme.test/acct/42'\n");
        }

        public void Log(params string[] lines) => File.AppendAllLines(Path.Combine(Root, "acme.sh.log"), lines);

        /// <summary>A log line's date, as acme.sh writes it, the given minutes ago.</summary>
        public static string LogDate(int minutesAgo) => DateTime.UtcNow.AddMinutes(-minutesAgo).ToString("ddd MMM d HH:mm:ss 'UTC' yyyy", System.Globalization.CultureInfo.InvariantCulture);

        /// <summary>The acme.sh certificate manager, started on this folder as the host starts it.</summary>
        public AcmeSh Tool()
        {
            var tool = new AcmeSh();
            tool.Init(null, new CertificateManagerPreference { ConfigPath = Root });
            return tool;
        }

        public async Task<ManagedCertificate> Item(string name) => (await Tool().GetManagedCertificates()).Single(i => i.Name == name);

        public void Dispose()
        {
            foreach (var certificate in Certificates.Values)
            {
                certificate.Dispose();
            }

            Directory.Delete(Root, true);
        }
    }
}
