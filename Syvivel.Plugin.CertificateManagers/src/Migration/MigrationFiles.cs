/*
 * Reads a source tool's certificate, private key and account key files and turns them into forms
 * the migration can use. A PEM certificate and key become a PKCS#12 blob with a random password,
 * and the key type and size are taken from a certificate. JWK or older PEM private keys become
 * PKCS#8 PEM text. LoadPemCertificate and DescribeKeyFromCertificate write into the
 * SourceRenewalDescription they are given, and the other methods only compute a value.
 * ConvertJwkToPem relies on Base64UrlDecode. The class holds no state, so its methods can be
 * called in any order.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using Syvivel.Models;
using Syvivel.Models.Config.Migration;

namespace Syvivel.Plugin.CertificateManagers.Migration
{
    internal static class MigrationFiles
    {
        /// <summary>
        /// Reads a .PEM issued certificate chain and its private key as a PKCS#12. With <paramref name="keepData"/> false
        /// only the thumbprint and path are returned. A certificate whose thumbprint is not the expected one is rejected.
        /// </summary>
        public static SourceCertificateMaterial LoadPemCertificate(SourceRenewalDescription description, string tool,
            string certPath, string keyPath, string chainPath, string expectedThumbprint, bool keepData, out string note)
        {
            // A successful call leaves note null, and each failure path sets a note and returns
            // null instead of throwing.
            note = null;
            // The certificate is checked before the key, so when both files are missing only the
            // certificate is named.
            if (!File.Exists(certPath))
            {
                note = $"{tool}'s certificate {certPath} was not found.";
                return null;
            }
            if (!File.Exists(keyPath))
            {
                note = $"{tool}'s private key {keyPath} was not found.";
                return null;
            }
            try
            {
                using X509Certificate2 leaf = X509Certificate2.CreateFromPemFile(certPath, keyPath);
                // A blank expected thumbprint skips this check. The comparison ignores case, so
                // lower-case hex recorded by the source still matches.
                if (!string.IsNullOrWhiteSpace(expectedThumbprint) &&
                    !leaf.Thumbprint.Equals(expectedThumbprint, StringComparison.OrdinalIgnoreCase))
                {
                    note = $"{certPath} is not the certificate {tool} last issued.";
                    return null;
                }
                // The description changes only after the thumbprint check has passed, so a
                // rejected certificate leaves these fields as they were.
                description.CurrentCertificateReadable = true;
                description.CurrentCertificateThumbprint = leaf.Thumbprint;
                description.CurrentCertificateExpiry = new DateTimeOffset(leaf.NotAfter);
                if (!keepData)
                {
                    return new SourceCertificateMaterial { Thumbprint = leaf.Thumbprint, SourcePath = certPath };
                }

                // The leaf from CreateFromPemFile carries the private key, so it is the chain
                // entry exported together with the key.
                var chain = new X509Certificate2Collection(leaf);
                // certPath is read again because a full-chain file holds the intermediates after
                // the leaf. A blank or absent chainPath is skipped.
                foreach (string file in new[] { certPath, chainPath }.Where(f => !string.IsNullOrWhiteSpace(f) && File.Exists(f)))
                {
                    var pem = new X509Certificate2Collection();
                    pem.ImportFromPemFile(file);
                    foreach (X509Certificate2 certificate in pem)
                    {
                        // a certificate already in the chain, such as the leaf, is added only once
                        if (chain.Cast<X509Certificate2>().Any(c => c.Thumbprint == certificate.Thumbprint))
                        {
                            certificate.Dispose();
                            continue;
                        }
                        chain.Add(certificate);
                    }
                }
                // Sixteen random bytes give a 32-character hex password, which is returned with
                // the PFX so that it can be opened later.
                string password = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
                byte[] pfx = chain.Export(X509ContentType.Pfx, password);
                // Certificates added from the PEM files are disposed once exported. The leaf is
                // left to its using declaration.
                foreach (X509Certificate2 certificate in chain.Cast<X509Certificate2>().Where(c => c != leaf))
                {
                    certificate.Dispose();
                }
                return new SourceCertificateMaterial { PfxData = pfx, PfxPassword = password, Thumbprint = leaf.Thumbprint, SourcePath = certPath };
            }
            catch (Exception ex) when (ex is CryptographicException or IOException or UnauthorizedAccessException or ArgumentException)
            {
                // Only read and parse failures become notes, and any other exception reaches the
                // caller.
                note = $"{certPath} or {keyPath} could not be read: {ex.Message}";
                return null;
            }
        }

        /// <summary>
        /// Records the key type and size of the certificate at <paramref name="certPath"/> in the description.
        /// </summary>
        public static void DescribeKeyFromCertificate(SourceRenewalDescription description, string certPath)
        {
            try
            {
                using X509Certificate2 certificate = X509CertificateLoader.LoadCertificateFromFile(certPath);
                using ECDsa ec = certificate.GetECDsaPublicKey();
                // The EC key is tried first, and an EC certificate returns before the RSA branch.
                if (ec != null)
                {
                    description.KeyType = "ec";
                    // A 256-bit key gives secp256r1. Any size other than 256 or 384, such as 521,
                    // gives secp521r1.
                    description.EcCurve = ec.KeySize switch { 256 => "secp256r1", 384 => "secp384r1", _ => "secp521r1" };
                    return;
                }
                using RSA rsa = certificate.GetRSAPublicKey();
                if (rsa != null)
                {
                    description.KeyType = "rsa";
                    // When the key is neither EC nor RSA, nothing in the description is changed.
                    description.RsaKeyBits = rsa.KeySize;
                }
            }
            catch (Exception ex) when (ex is CryptographicException or IOException or UnauthorizedAccessException)
            {
                // the description's existing key settings are left in place
            }
        }

        /// <summary>
        /// Turns an RSA or EC (P-256, P-384, P-521) account key in JWK form into a PKCS#8 PEM. Any other key type or
        /// curve is rejected.
        /// </summary>
        public static string ConvertJwkToPem(string jwkJson)
        {
            using JsonDocument document = JsonDocument.Parse(jwkJson);
            JsonElement root = document.RootElement;
            // Members that are not strings become empty strings, so ReadBytes reports them as
            // missing.
            var values = root.EnumerateObject().ToDictionary(p => p.Name, p => p.Value.ValueKind == JsonValueKind.String ? p.Value.GetString() ?? "" : "", StringComparer.Ordinal);
            string kty = values.GetValueOrDefault("kty");
            if (kty == "RSA")
            {
                // bytes is half the modulus length, rounded up. For a 256-byte modulus the primes
                // and CRT values are padded to 128 bytes, and D is padded to 256. RSA import
                // expects these lengths, and base64url values can drop leading zero bytes.
                byte[] n = ReadBytes("n"); int bytes = (n.Length + 1) / 2;
                using RSA key = RSA.Create();
                key.ImportParameters(new RSAParameters
                {
                    Modulus = n, Exponent = ReadBytes("e"), D = ReadBytes("d", n.Length), P = ReadBytes("p", bytes), Q = ReadBytes("q", bytes),
                    DP = ReadBytes("dp", bytes), DQ = ReadBytes("dq", bytes), InverseQ = ReadBytes("qi", bytes)
                });
                return key.ExportPkcs8PrivateKeyPem();
            }
            if (kty == "EC")
            {
                // length is the byte size of one coordinate. For P-521 it is 66, because 521 bits
                // round up to 66 bytes.
                var (curve, length) = values.GetValueOrDefault("crv") switch
                {
                    "P-256" => (ECCurve.NamedCurves.nistP256, 32),
                    "P-384" => (ECCurve.NamedCurves.nistP384, 48),
                    "P-521" => (ECCurve.NamedCurves.nistP521, 66),
                    var crv => throw new InvalidOperationException($"The account key curve {crv} is not supported.")
                };
                using ECDsa key = ECDsa.Create(new ECParameters
                {
                    Curve = curve,
                    D = ReadBytes("d", length),
                    Q = new ECPoint { X = ReadBytes("x", length), Y = ReadBytes("y", length) }
                });
                return key.ExportPkcs8PrivateKeyPem();
            }
            // When kty is missing, the message shows it as blank.
            throw new InvalidOperationException($"The account key type {values.GetValueOrDefault("kty")} is not supported.");

            byte[] ReadBytes(string name, int length = 0)
            {
                if (!values.TryGetValue(name, out string value) || string.IsNullOrEmpty(value))
                {
                    throw new InvalidOperationException($"The account key has no {name} value.");
                }
                byte[] bytes = Base64UrlDecode(value);
                // Shorter values are left-padded with zeros, so a 31-byte x on P-256 becomes 32
                // bytes with a leading 0. Values at or above the length, or any value when length
                // is 0, come back unchanged.
                return length <= bytes.Length ? bytes : new byte[length - bytes.Length].Concat(bytes).ToArray();
            }
        }

        /// <summary>
        /// Writes an RSA or EC private key .PEM back out in PKCS#8 .PEM form.
        /// </summary>
        public static string NormalizeKeyPem(string pem)
        {
            // A SEC1 "EC PRIVATE KEY" label goes straight to ECDsa.
            if (pem.Contains("EC PRIVATE KEY", StringComparison.Ordinal))
            {
                using ECDsa ecdsa = ECDsa.Create();
                ecdsa.ImportFromPem(pem.AsSpan());
                return ecdsa.ExportPkcs8PrivateKeyPem();
            }
            // Other labels, such as PKCS#8 "PRIVATE KEY", are tried as RSA first. When the RSA
            // import fails, the text is imported as EC instead.
            try
            {
                using RSA rsa = RSA.Create();
                rsa.ImportFromPem(pem.AsSpan());
                return rsa.ExportPkcs8PrivateKeyPem();
            }
            catch (CryptographicException)
            {
                using ECDsa ecdsa = ECDsa.Create();
                ecdsa.ImportFromPem(pem.AsSpan());
                return ecdsa.ExportPkcs8PrivateKeyPem();
            }
        }

        public static byte[] Base64UrlDecode(string value)
        {
            // The base64url alphabet is mapped back to standard base64 and the padding is
            // restored. A 22-character value gets two '=' signs to reach 24, and a 24-character
            // value gets none.
            string normal = value.Trim().Replace('-', '+').Replace('_', '/');
            return Convert.FromBase64String(normal.PadRight(normal.Length + (4 - normal.Length % 4) % 4, '='));
        }

        public static string FileHash(byte[] content)
        {
            // The result is 64 upper-case hex characters.
            return Convert.ToHexString(SHA256.HashData(content));
        }

        public static bool IsProcessRunning(params string[] names)
        {
            try
            {
                // The result is true when at least one process runs under any of the names, and an
                // empty list gives false. A failure while listing processes is reported as not
                // running.
                return names.Any(n => Process.GetProcessesByName(n).Any());
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
