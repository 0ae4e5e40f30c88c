using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Syvivel.Models;
using Syvivel.Models.Config;
using Syvivel.Models.Providers;
using Syvivel.Providers.DeploymentTasks;

namespace Syvivel.Tests
{
    /// <summary>Runs a deployment task as the host does, on a PFX made for the test.</summary>
    public static class TestDeployment
    {
        /// <summary>A PFX of a leaf certificate for the domain, issued by an intermediate of a root.</summary>
        public static string MakePfx(string domain, string password = null, bool ecc = false)
        {
            // The root and intermediate are always RSA; only the leaf key follows ecc.
            using var rootKey = RSA.Create(2048);
            using var intermediateKey = RSA.Create(2048);
            var now = DateTimeOffset.UtcNow;

            CertificateRequest CaRequest(string name, RSA key)
            {
                var request = new CertificateRequest("CN=" + name, key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                // Marks the certificate as a CA with no path length limit, and marks the extension
                // critical.
                request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
                return request;
            }

            using var root = CaRequest("Test Root", rootKey).CreateSelfSigned(now.AddDays(-2), now.AddYears(2));
            // Create signs with the root's private key, which CreateSelfSigned attached; the
            // intermediate gets an 8-byte random serial.
            using var intermediate = CaRequest("Test Intermediate", intermediateKey).Create(root, now.AddDays(-2), now.AddYears(1), RandomNumberGenerator.GetBytes(8));

            using AsymmetricAlgorithm key = ecc ? ECDsa.Create(ECCurve.NamedCurves.nistP256) : RSA.Create(2048);
            var leafRequest = key is ECDsa ec ? new CertificateRequest("CN=" + domain, ec, HashAlgorithmName.SHA256) : new CertificateRequest("CN=" + domain, (RSA)key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            var san = new SubjectAlternativeNameBuilder();
            san.AddDnsName(domain);
            leafRequest.CertificateExtensions.Add(san.Build());
            // The intermediate returned by Create carries no private key, so the leaf is signed
            // through a generator over intermediateKey. It is valid from one day ago for 90 days.
            using var issued = leafRequest.Create(intermediate.SubjectName, X509SignatureGenerator.CreateForRSA(intermediateKey, RSASignaturePadding.Pkcs1), now.AddDays(-1), now.AddDays(90), RandomNumberGenerator.GetBytes(12));
            // Attaching the leaf key is what lets Leaf find this certificate by HasPrivateKey.
            using var leaf = key is ECDsa e ? issued.CopyWithPrivateKey(e) : issued.CopyWithPrivateKey((RSA)key);

            var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".pfx");
            // The root is left out of the PFX, and the intermediate is reloaded from RawData so
            // that it goes in without a key. Each call writes a new GUID-named file.
            File.WriteAllBytes(path, new X509Certificate2Collection { leaf, X509CertificateLoader.LoadCertificate(intermediate.RawData) }.Export(X509ContentType.Pfx, password)!);
            return path;
        }

        /// <summary>
        /// Single throws unless exactly one certificate has a private key, which for a MakePfx file
        /// is the leaf; the caller disposes the result.
        /// </summary>
        public static X509Certificate2 Leaf(string pfx, string password = null) =>
            X509CertificateLoader.LoadPkcs12Collection(File.ReadAllBytes(pfx), password).Single(c => c.HasPrivateKey);

        public static Task<List<ActionResult>> Run(IDeploymentTaskProvider task, string pfx, Dictionary<string, string> settings, Dictionary<string, string> credentials,
            bool preview = false, string managedCertificateId = "managed-1", string password = null, ILog log = null) =>
            task.Execute(new DeploymentTaskExecutionParams
            {
                Subject = new ManagedCertificate { Id = managedCertificateId, Name = "www.example.com", Domains = { "www.example.com" }, CertificatePath = pfx, CertificatePfxPassword = password },
                Settings = new DeploymentTaskConfig { Parameters = settings.Select(s => new ProviderParameterSetting(s.Key, s.Value)).ToList() },
                Credentials = credentials,
                Log = log,
                IsPreviewOnly = preview
            });

        public static int FreePort()
        {
            // Port 0 lets the system choose a port, and the listener is disposed on return, so the
            // caller can bind the port.
            using var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            return ((IPEndPoint)listener.LocalEndpoint).Port;
        }
    }

    /// <summary>An ILog keeping what was written, as text.</summary>
    public sealed class ListLog : ILog
    {
        public List<string> Lines { get; } = new();

        /// <summary>
        /// Stores the template and then the arguments, space-separated and not formatted, so
        /// Debug("x {a}", 5) keeps "x {a} 5". Information and Warning store the same way, so the
        /// level is not recorded.
        /// </summary>
        public void Debug(string template, params object[] args) => Lines.Add(template + " " + string.Join(" ", args));
        public void Information(string template, params object[] args) => Debug(template, args);
        public void Warning(string template, params object[] args) => Debug(template, args);
    }
}
