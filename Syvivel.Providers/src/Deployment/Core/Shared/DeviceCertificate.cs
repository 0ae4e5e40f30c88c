using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Syvivel.Providers.Deployment.Core.Shared
{
	public class DeviceCertificate
	{
		public string KeyPem { get; init; }
		public string CertPem { get; init; }
		public string ChainPem => string.Join("", Intermediates.Select(i => i.Pem));
		public string FullChainPem => CertPem + ChainPem;
		public List<DeviceCaCertificate> Intermediates { get; init; } = new List<DeviceCaCertificate>();

		/// <summary>Converts the key of the certificate into the PKCS#8 PEM format (BEGIN/END PRIVATE KEY).</summary>
		public string Pkcs8KeyPem()
		{
			if (KeyPem.Contains("BEGIN RSA PRIVATE KEY"))
			{
				using var rsa = RSA.Create();
				rsa.ImportFromPem(KeyPem.AsSpan());
				return rsa.ExportPkcs8PrivateKeyPem();
			}
			else if (KeyPem.Contains("BEGIN EC PRIVATE KEY"))
			{
				using var ecdsa = ECDsa.Create();
				ecdsa.ImportFromPem(KeyPem.AsSpan());
				return ecdsa.ExportPkcs8PrivateKeyPem();
			}
			else
			{
				// Already a PKCS#8 (BEGIN PRIVATE KEY) PEM.
				return KeyPem;
			}
		}

		/// <summary>The certificate, key and chains as a JSON document, with the PFX as base64 if one is given.</summary>
		public string SecretJson(byte[] pfx = null)
		{
			var secret = new JsonObject
			{
				["certificate"] = CertPem,
				["private_key"] = Pkcs8KeyPem(),
				["chain"] = ChainPem,
				["fullchain"] = FullChainPem
			};

			if (pfx != null)
			{
				secret["pfx"] = Convert.ToBase64String(pfx);
			}

			// Relaxed escaping leaves characters such as '+' in the PEM and base64 text unescaped.
			return secret.ToJsonString(new JsonSerializerOptions
			{
				Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
			});
		}
	}

	public class DeviceCaCertificate
	{
		public string Thumbprint { get; init; }
		public string Subject { get; init; }
		public string Pem { get; init; }

	}
}
