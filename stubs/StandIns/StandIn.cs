// Stand-ins for devices and services the deployment tasks talk to: each one keeps in memory what the
// task sends, answers later calls from it, and accepts only the credentials it was started with. Each
// listens on 127.0.0.1 over HTTPS, with a self-signed certificate for 127.0.0.1/localhost made at start.
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Syvivel.StandIns
{
    public static class StandIn
    {
        /// <summary>
        /// Starts a stand-in on 127.0.0.1:port, over HTTPS with a new self-signed certificate whose PEM is
        /// written to certPemFile (when given). map adds the stand-in's endpoints.
        /// </summary>
        public static async Task<WebApplication> Start(int port, string certPemFile, Action<WebApplication> map)
        {
            using var key = RSA.Create(2048);
            var request = new CertificateRequest("CN=localhost", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            var san = new SubjectAlternativeNameBuilder();
            san.AddDnsName("localhost");
            san.AddIpAddress(IPAddress.Loopback);
            request.CertificateExtensions.Add(san.Build());
            using var selfSigned = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
            var certificate = X509CertificateLoader.LoadPkcs12(selfSigned.Export(X509ContentType.Pfx), null);

            if (certPemFile != null)
            {
                File.WriteAllText(certPemFile, certificate.ExportCertificatePem() + "\n");
            }

            var builder = WebApplication.CreateSlimBuilder();
            builder.Logging.ClearProviders();
            builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, port, o => o.UseHttps(certificate)));
            var app = builder.Build();
            map(app);
            await app.StartAsync();
            return app;
        }
    }
}
