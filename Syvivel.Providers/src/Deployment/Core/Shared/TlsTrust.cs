using System;
using System.Linq;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using Syvivel.Models.Providers;

namespace Syvivel.Providers.Deployment.Core.Shared
{
    /// <summary>
    /// Trusting a device's certificate against CA certificates supplied with the
    /// deployment settings, so a device whose management certificate was issued by
    /// a private CA can be validated without accepting any certificate.
    /// </summary>
    public static class TlsTrust
    {
        private static readonly Regex PemCertificate = new Regex("-----BEGIN CERTIFICATE-----(.+?)-----END CERTIFICATE-----", RegexOptions.Compiled | RegexOptions.Singleline);

        /// <summary>
        /// The CA certificates parsed from text holding either PEM certificates or
        /// the same PEM text in a base64 encoding, or null where it holds neither,
        /// so no custom trust is applied.
        /// </summary>
        public static X509Certificate2Collection? ParseCaCertificates(string text)
        {
            // Text without a PEM header is treated as base64 of PEM text. Whitespace is stripped
            // first so line-wrapped base64 still decodes.
            if (!text.Contains("-----BEGIN"))
            {
                try
                {
                    text = Encoding.ASCII.GetString(Convert.FromBase64String(Regex.Replace(text, @"\s", "")));
                }
                catch (FormatException)
                {
                    // Text that is neither PEM nor base64 applies no custom trust.
                    return null;
                }
            }

            try
            {
                var certificates = new X509Certificate2Collection();

                foreach (Match m in PemCertificate.Matches(text))
                {
                    // Each block's base64 body is decoded to DER. One malformed block makes the
                    // whole result null rather than a partial set.
                    certificates.Add(X509CertificateLoader.LoadCertificate(Convert.FromBase64String(Regex.Replace(m.Groups[1].Value, @"\s", ""))));
                }

                // PEM text with no certificate blocks also yields null.
                return certificates.Count > 0 ? certificates : null;
            }
            catch (Exception e) when (e is FormatException or CryptographicException)
            {
                return null;
            }
        }

        /// <summary>
        /// Validates the certificate a device presents during its HTTPS TLS session.
        /// allowInvalidTls accepts the certificate without checking it. With no CA
        /// certificates given, any policy error rejects the certificate. With CA
        /// certificates given, any error other than a chain error rejects it, and the
        /// chain is rebuilt with those certificates as the only trusted roots.
        /// </summary>
        public static bool IsServerCertificateTrusted(X509Certificate2 certificate, X509Chain? chain, SslPolicyErrors errors, X509Certificate2Collection? caCertificates, bool allowInvalidTls, ILog? log = null, string? logPrefix = null)
        {
            if (allowInvalidTls)
            {
                return true;
            }

            // With no custom CAs, the platform's validation against system roots decides alone.
            if (caCertificates == null)
            {
                if (errors != SslPolicyErrors.None)
                {
                    DebugLog.TlsRejected(log, logPrefix, certificate, chain, errors, "checked against the system's trusted roots");
                    return false;
                }

                return true;
            }

            //problems other than the chain (no certificate, name mismatch) are fatal
            if ((errors & ~SslPolicyErrors.RemoteCertificateChainErrors) != SslPolicyErrors.None)
            {
                DebugLog.TlsRejected(log, logPrefix, certificate, chain, errors, null);
                return false;
            }

            using var validationChain = new X509Chain();
            // Only the supplied CA certificates act as roots; the system store is ignored.
            validationChain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
            validationChain.ChainPolicy.CustomTrustStore.AddRange(caCertificates);

            // Revocation is not checked, so a private CA without reachable revocation endpoints
            // can still validate.
            validationChain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;

            //certificates from the handshake's chain are available for building the new chain
            foreach (var element in chain?.ChainElements.Cast<X509ChainElement>() ?? Enumerable.Empty<X509ChainElement>())
            {
                validationChain.ChainPolicy.ExtraStore.Add(element.Certificate);
            }

            if (validationChain.Build(certificate))
            {
                return true;
            }

            // The original handshake errors are logged alongside the rebuilt chain.
            DebugLog.TlsRejected(log, logPrefix, certificate, validationChain, errors, $"no chain to the credential's CA certificates: {string.Join(", ", caCertificates.Cast<X509Certificate2>().Select(c => $"'{c.Subject}' ({c.Thumbprint})"))}");
            return false;
        }
    }
}
