// Stand-ins for devices and services the deployment tasks talk to: each one keeps in memory what the
// task sends, answers later calls from it, and accepts only the credentials it was started with. Each
// listens on 127.0.0.1 over HTTPS, with a self-signed certificate for 127.0.0.1/localhost made at start
// (or one issued by a CA of its own).
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Syvivel.StandIns
{
    public static class StandIn
    {
        /// <summary>Runs action holding gate: a stand-in's state is shared by the requests it serves at once.</summary>
        public static IResult Locked(object gate, Func<IResult> action)
        {
            lock (gate)
            {
                return action();
            }
        }

        /// <summary>
        /// Starts a stand-in on 127.0.0.1:port, over HTTPS with a new self-signed certificate whose PEM is
        /// written to certPemFile (when given), or with ownCa a certificate issued by a new CA of its own,
        /// whose PEM is written instead. With plainHttp, it listens over HTTP and makes no certificate.
        /// map adds the stand-in's endpoints.
        /// </summary>
        public static async Task<WebApplication> Start(int port, string certPemFile, Action<WebApplication> map, bool ownCa = false, bool plainHttp = false)
        {
            if (plainHttp)
            {
                return await Listen(o => { });
            }

            using var key = RSA.Create(2048);
            var request = new CertificateRequest("CN=localhost", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            var san = new SubjectAlternativeNameBuilder();
            san.AddDnsName("localhost");
            san.AddIpAddress(IPAddress.Loopback);
            request.CertificateExtensions.Add(san.Build());
            X509Certificate2 ca = null;
            X509Certificate2 serverCertificate;
            if (ownCa)
            {
                using var caKey = RSA.Create(2048);
                var caRequest = new CertificateRequest("CN=Stand-in CA", caKey, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                caRequest.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
                ca = caRequest.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-2), DateTimeOffset.UtcNow.AddYears(2));
                using var issued = request.Create(ca, DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1), RandomNumberGenerator.GetBytes(12));
                serverCertificate = issued.CopyWithPrivateKey(key);
            }
            else
            {
                serverCertificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
            }

            var certificate = X509CertificateLoader.LoadPkcs12(serverCertificate.Export(X509ContentType.Pfx), null);

            if (certPemFile != null)
            {
                File.WriteAllText(certPemFile, (ca ?? certificate).ExportCertificatePem() + "\n");
            }

            return await Listen(o => o.UseHttps(certificate));

            async Task<WebApplication> Listen(Action<Microsoft.AspNetCore.Server.Kestrel.Core.ListenOptions> configure)
            {
                var builder = WebApplication.CreateSlimBuilder();
                builder.Logging.ClearProviders();
                builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, port, configure));
                var app = builder.Build();
                map(app);
                await app.StartAsync();
                return app;
            }
        }
    }
}
