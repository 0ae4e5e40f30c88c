using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Syvivel.Models;
using Syvivel.Models.Config;
using Syvivel.Providers.DeploymentTasks;

namespace Syvivel.Shared.Core.Utils.PKI
{
    [Flags]
    public enum ExportFlags
    {
        CertificatePEMOnly = 1,
        PrivateKeyPEMOnly = 2,
        CertificateChainPEMOnly = 4
    }

    public static class CertUtils
    {
        /// <summary>
        /// Parts of a PFX as PEM text: the leaf certificate, its private key (RSA as PKCS#1, EC as
        /// SEC 1), and the chain without the leaf, each block ending with a newline.
        /// </summary>
        public static string GetCertComponentsAsPEMString(byte[] pfx, string password, ExportFlags flags)
        {
            var certificates = X509CertificateLoader.LoadPkcs12Collection(pfx, password, X509KeyStorageFlags.Exportable);
            try
            {
                var leaf = certificates.FirstOrDefault(c => c.HasPrivateKey) ?? certificates[0];
                var pem = "";

                if (flags.HasFlag(ExportFlags.CertificatePEMOnly))
                {
                    pem += leaf.ExportCertificatePem() + "\n";
                }

                if (flags.HasFlag(ExportFlags.PrivateKeyPEMOnly))
                {
                    using var rsa = leaf.GetRSAPrivateKey();
                    using var ec = rsa == null ? leaf.GetECDsaPrivateKey() : null;
                    pem += (rsa?.ExportRSAPrivateKeyPem() ?? ec?.ExportECPrivateKeyPem() ?? throw new CryptographicException("The PFX holds no RSA or EC private key.")) + "\n";
                }

                if (flags.HasFlag(ExportFlags.CertificateChainPEMOnly))
                {
                    // issuer after issuer from the leaf up, then anything else the PFX holds
                    var rest = certificates.Where(c => c != leaf).ToList();
                    var current = leaf;
                    while (current.Issuer != current.Subject && rest.FirstOrDefault(c => c.Subject == current.Issuer) is { } issuer)
                    {
                        pem += issuer.ExportCertificatePem() + "\n";
                        rest.Remove(issuer);
                        current = issuer;
                    }

                    pem += string.Concat(rest.Select(c => c.ExportCertificatePem() + "\n"));
                }

                return pem;
            }
            finally
            {
                foreach (var certificate in certificates)
                {
                    certificate.Dispose();
                }
            }
        }
    }
}

namespace Syvivel.Shared.Core.Utils
{
    public static class ExportPassword
    {
        /// <summary>The password the managed certificate's PFX was saved with (null when it has none).</summary>
        public static Task<ActionResult<string>> GetCertificatePassword(DeploymentTaskExecutionParams execParams, ManagedCertificate managedCert) =>
            Task.FromResult(new ActionResult<string> { IsSuccess = true, Result = managedCert?.CertificatePfxPassword });
    }
}
