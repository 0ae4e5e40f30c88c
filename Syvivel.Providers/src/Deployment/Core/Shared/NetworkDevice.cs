using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Syvivel.Models;
using Syvivel.Models.Config;
using Syvivel.Models.Providers;
using Syvivel.Providers.DeploymentTasks;
using Syvivel.Shared.Core.Utils;
using Syvivel.Shared.Core.Utils.PKI;

namespace Syvivel.Providers.Deployment.Core.Shared
{
    /// <summary>
    /// The HTTP client plumbing every device-over-HTTP deployment provider shares:
    /// validating and parsing the device address, creating a client that can target
    /// devices with self-signed management certificates, building
    /// multipart/form-data request bodies, and loading the certificate Syvivel has
    /// issued for the certificate being deployed.
    /// </summary>
    public static class NetworkDevice
    {
        /// <summary>
        /// A device address as a validated base URL, e.g. https://192.168.1.10
        /// (DeviceAddress setting, network device tasks).
        /// </summary>
        public static Uri ParseAddress(string? address)
        {
            if (Uri.TryCreate(address?.Trim().TrimEnd('/'), UriKind.Absolute, out var uri)
                && (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp))
            {
                return uri;
            }

            // Null means the address is unusable. ValidateAddress relies on this to report the
            // setting as invalid.
            return null!;
        }

        /// <summary>
        /// Reports whether a device address setting holds a valid base URL.
        /// </summary>
        public static void ValidateAddress(string? addressSetting, string settingName, List<ActionResult> results)
        {
            if (string.IsNullOrWhiteSpace(addressSetting))
            {
                results.Add(new ActionResult($"{settingName} is required.", false));
                return;
            }

            // Blank input was handled above, so this catches text that is not an absolute http or
            // https URL.
            if (ParseAddress(addressSetting) == null)
            {
                results.Add(new ActionResult($"{settingName} must be a full URL, e.g. https://192.168.1.10", false));
            }
        }

        /// <summary>
        /// Builds an HttpClient for a device at a fixed address, using the given device
        /// credentials where there are any. Devices commonly serve the management
        /// interface over HTTPS with a self-signed certificate, trusted here only when
        /// <paramref name="allowInvalidTls"/> is set. When it is not set and a log is
        /// given, validation failures are written to the log.
        /// </summary>
        public static HttpClient CreateHttpClient(Uri baseAddress, bool allowInvalidTls, ICredentials? credentials = null, ILog? log = null, string? logPrefix = null)
        {
            var handler = new HttpClientHandler { Credentials = credentials };

            if (allowInvalidTls)
            {
                // No check of any kind is made on the device certificate, including its name and
                // chain.
                handler.ServerCertificateCustomValidationCallback = HttpClientHandler.DangerousAcceptAnyServerCertificateValidator;
            }
            else if (log != null)
            {
                // The accept rule matches the default (no policy errors at all). This callback
                // exists only to log why a certificate was refused. Without a log, the handler's
                // own validation applies.
                handler.ServerCertificateCustomValidationCallback = (_, certificate, chain, errors) =>
                {
                    if (errors == SslPolicyErrors.None)
                    {
                        return true;
                    }

                    DebugLog.TlsRejected(log, logPrefix, certificate, chain, errors, null);
                    return false;
                };
            }

            log?.Debug(
                "{Prefix}: connecting to {Address:l}{Tls:l}",
                logPrefix,
                baseAddress,
                allowInvalidTls ? " (device TLS certificate not checked)" : "");

            // The 60-second timeout covers each whole request.
            return new HttpClient(new DebugLog.HttpHandler(log, logPrefix, handler)) { BaseAddress = baseAddress, Timeout = TimeSpan.FromSeconds(60) };
        }

        /// <summary>
        /// Builds a multipart/form-data request body - devices' administration
        /// interfaces take the certificate and key as file uploads. Parts with a file
        /// name are sent as application/octet-stream files, others as plain fields.
        /// </summary>
        public static HttpContent MultipartForm(params (string Name, string? FileName, byte[] Bytes)[] parts)
        {
            // A random 32-hex-digit suffix makes it unlikely the boundary appears inside the
            // uploaded certificate or key bytes.
            var boundary = "syvivel" + Guid.NewGuid().ToString("N");
            var body = new MemoryStream();
            // Names and file names are ASCII-encoded, so any non-ASCII character is sent as '?'.
            void write(string text) => body.Write(Encoding.ASCII.GetBytes(text));

            foreach (var (name, fileName, bytes) in parts)
            {
                write($"--{boundary}\r\nContent-Disposition: form-data; name=\"{name}\"");
                // The part headers end with a blank line (CRLF CRLF) before the raw bytes.
                write(fileName != null ? $"; filename=\"{fileName}\"\r\nContent-Type: application/octet-stream\r\n\r\n" : "\r\n\r\n");
                body.Write(bytes);
                write("\r\n");
            }

            // The closing delimiter ends in "--". With no parts, the body is only this line.
            write($"--{boundary}--\r\n");

            var content = new ByteArrayContent(body.ToArray());
            // The boundary is set verbatim; it is alphanumeric apart from the fixed prefix, so it
            // needs no quoting.
            content.Headers.TryAddWithoutValidation("Content-Type", "multipart/form-data; boundary=" + boundary);
            return content;
        }

        /// <summary>
        /// The connection-failure advice a provider appends to its error message,
        /// suggesting the setting that accepts a self-signed device certificate.
        /// </summary>
        public static string ConnectionFailureHint(bool allowInvalidTls, string allowInvalidTlsSettingName)
        {
            if (!allowInvalidTls)
            {
                return $" If the device uses a self-signed management certificate, enable '{allowInvalidTlsSettingName}'.";
            }

            // Empty rather than null, so callers can append the hint unconditionally.
            return "";
        }

        /// <summary>
        /// Logs what is about to be sent to a device - a description of the leaf
        /// certificate, the key type, and the subjects and thumbprints of any
        /// intermediates - so a certificate or chain problem can be spotted from the
        /// log without decoding the PEM.
        /// </summary>
        public static void LogCertificate(ILog? log, string logPrefix, DeviceCertificate cert)
        {
            if (log == null)
            {
                return;
            }

            // A null cert is what LoadCertificate yields when no certificate file exists yet.
            if (cert == null)
            {
                log.Debug("{Prefix}: no certificate has been issued yet", logPrefix);
                return;
            }

            using var cer = X509Certificate2.CreateFromPem(cert.CertPem);

            // The key type is read from the PEM header. Any header other than EC or RSA, including
            // an encrypted key, is reported as PKCS#8.
            var keyType = cert.KeyPem.Contains("BEGIN EC PRIVATE KEY")
                ? "EC"
                : cert.KeyPem.Contains("BEGIN RSA PRIVATE KEY") ? "RSA" : "PKCS#8";

            log.Debug(
                "{Prefix}: certificate to deploy: {Certificate:l}, {KeyType:l} key, intermediates: {Intermediates:l}",
                logPrefix,
                DebugLog.Describe(cer),
                keyType,
                cert.Intermediates.Count == 0 ? "none" : string.Join(", ", cert.Intermediates.Select(i => $"'{i.Subject}' ({i.Thumbprint})")));
        }

        /// <summary>
        /// The certificate Syvivel holds for the subject being deployed - its key, its
        /// own certificate, and any intermediate certificates of its chain - or a
        /// successful result without a certificate when Syvivel has no managed
        /// certificate file for the subject (or none issued yet).
        /// </summary>
        public static async Task<ActionResult<DeviceCertificate>> LoadCertificate(DeploymentTaskExecutionParams execParams)
        {
            var managedCert = ManagedCertificate.GetManagedCertificate(execParams.Subject);

            // A missing path or file is still a success, but with a null Result. Callers must
            // check Result, not only IsSuccess.
            if (string.IsNullOrEmpty(managedCert?.CertificatePath) || !File.Exists(managedCert.CertificatePath))
            {
                return new ActionResult<DeviceCertificate> { IsSuccess = true };
            }

            var pwd = await ExportPassword.GetCertificatePassword(execParams, managedCert);

            // A password failure stops here, before the certificate file is read.
            if (!pwd.IsSuccess)
            {
                return new ActionResult<DeviceCertificate>(pwd.Message, false);
            }

            var certBytes = await File.ReadAllBytesAsync(managedCert.CertificatePath, execParams.CancellationToken);

            // The chain export is split into one PEM block per certificate. Each block keeps its
            // BEGIN/END lines and gains a trailing newline. Thumbprints are lowercased.
            var intermediates = PemCertBlock.Matches(CertUtils.GetCertComponentsAsPEMString(certBytes, pwd.Result, ExportFlags.CertificateChainPEMOnly))
                .Select(m =>
                {
                    using var intermediate = X509Certificate2.CreateFromPem(m.Value);
                    return new DeviceCaCertificate { Thumbprint = intermediate.Thumbprint.ToLowerInvariant(), Subject = intermediate.GetNameInfo(X509NameType.SimpleName, false), Pem = m.Value + "\n" };
                })
                .ToList();

            return new ActionResult<DeviceCertificate>
            {
                IsSuccess = true,
                Result = new DeviceCertificate
                {
                    KeyPem = CertUtils.GetCertComponentsAsPEMString(certBytes, pwd.Result, ExportFlags.PrivateKeyPEMOnly),
                    CertPem = CertUtils.GetCertComponentsAsPEMString(certBytes, pwd.Result, ExportFlags.CertificatePEMOnly),
                    Intermediates = intermediates
                }
            };
        }

        /// <summary>
        /// [^-]+ also matches line breaks, and base64 bodies never contain '-', so each match spans
        /// exactly one certificate.
        /// </summary>
        private static readonly Regex PemCertBlock = new Regex("-----BEGIN CERTIFICATE-----[^-]+-----END CERTIFICATE-----", RegexOptions.Compiled);
    }
}
