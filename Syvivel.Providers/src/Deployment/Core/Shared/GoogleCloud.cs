using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Syvivel.Models.Config;
using Syvivel.Models.Providers;

namespace Syvivel.Providers.Deployment.Core.Shared
{
	/// <summary>
	/// Shared support for deployment tasks that work with Google Cloud.
	/// </summary>
	/// <remarks>
	/// Google Cloud's REST APIs are called directly, using a service account key to authenticate with OAuth 2.0.
	///
	/// See:
	/// - https://developers.google.com/identity/protocols/oauth2/service-account
	/// </remarks>
	public static class GoogleCloud
	{
		/// <summary>The OAuth 2.0 scope to request access tokens with.</summary>
		private const string Scope = "https://www.googleapis.com/auth/cloud-platform";

		/// <summary>Used when a service account key doesn't give a valid <c>token_uri</c>.</summary>
		private const string DefaultTokenUri = "https://oauth2.googleapis.com/token";

		/// <summary>The subset of a downloaded service account key file Google Cloud's APIs need.</summary>
		public sealed record ServiceAccountKey(string ClientEmail, string PrivateKeyPem, string PrivateKeyId, Uri TokenUri, string ProjectId)
		{
		}

		/// <summary>Reads a service account key from the execution's credentials, or returns an error if it's missing or can't be used.</summary>
		public static (ServiceAccountKey? Key, string? Error) GetKey(DeploymentTasks.DeploymentTaskExecutionParams execParams)
		{
			var json = execParams.Credentials?.GetValueOrDefault("service_account_key");
			if (string.IsNullOrWhiteSpace(json))
			{
				return (null, "A Google Cloud Service Account Key credential is required.");
			}

			JsonNode? keyJson;
			try
			{
				keyJson = JsonNode.Parse(json);
			}
			catch (JsonException)
			{
				return (null, "The Google Cloud Service Account Key credential must be the contents of a service account's JSON key file.");
			}

			if ((string?)keyJson?["type"] != "service_account" || string.IsNullOrEmpty((string?)keyJson["client_email"]) || string.IsNullOrEmpty((string?)keyJson["private_key"]))
			{
				return (null, "The Google Cloud Service Account Key credential must be the contents of a service account's JSON key file.");
			}

			// Make sure the private key can be read, before anything tries to use it.
			try
			{
				using var rsa = RSA.Create();
				rsa.ImportFromPem(((string)keyJson["private_key"]!).AsSpan());
			}
			catch (Exception ex) when (ex is ArgumentException or CryptographicException)
			{
				return (null, "The private key in the Google Cloud Service Account Key credential can't be read. Paste the whole JSON key file again.");
			}

			var tokenUri = Uri.TryCreate((string?)keyJson["token_uri"] ?? DefaultTokenUri, UriKind.Absolute, out var candidateUri) ? candidateUri : new Uri(DefaultTokenUri);

			return (new ServiceAccountKey(
					ClientEmail: (string)keyJson["client_email"]!,
					PrivateKeyPem: (string)keyJson["private_key"]!,
					PrivateKeyId: (string?)keyJson["private_key_id"],
					TokenUri: tokenUri,
					ProjectId: (string?)keyJson["project_id"]), null);
		}

		/// <summary>Google Cloud project IDs: 6-30 characters, starting with a lowercase letter and not ending with a hyphen.</summary>
		private static readonly Regex ValidProjectId = new(@"^[a-z][a-z0-9-]{4,28}[a-z0-9]$", RegexOptions.Compiled);

		/// <summary>
		/// Adds an error if a project ID (from a task's or a service account key) can't be Google Cloud's.
		/// </summary>
		public static void ValidateProjectId(string? projectId, List<ActionResult> results)
		{
			if (projectId == null)
			{
				results.Add(new ActionResult("Project ID is required, as the service account key doesn't give one.", false));
			}
			else if (!ValidProjectId.IsMatch(projectId))
			{
				results.Add(new ActionResult("Project ID '" + projectId + "' isn't a Google Cloud project ID, e.g. my-project-123456.", false));
			}
		}

		/// <summary>Signs a JWT asserting the service account, which Google Cloud's OAuth 2.0 endpoint exchanges for an access token.</summary>
		public static string CreateAssertion(ServiceAccountKey key, DateTimeOffset now)
		{
			var header = new JsonObject { ["alg"] = "RS256", ["typ"] = "JWT" };
			if (key.PrivateKeyId != null)
			{
				header["kid"] = key.PrivateKeyId;
			}

			var payload = new JsonObject
			{
				["iss"] = key.ClientEmail,
				["scope"] = Scope,
				["aud"] = key.TokenUri.ToString(),
				["iat"] = now.ToUnixTimeSeconds(),
				["exp"] = now.AddMinutes(60).ToUnixTimeSeconds()
			};

			var signingInput =
				Base64Url(Encoding.UTF8.GetBytes(header.ToJsonString())) + "." +
				Base64Url(Encoding.UTF8.GetBytes(payload.ToJsonString()));

			using var rsa = RSA.Create();
			rsa.ImportFromPem(key.PrivateKeyPem.AsSpan());
			var signature = rsa.SignData(Encoding.ASCII.GetBytes(signingInput), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);

			return signingInput + "." + Base64Url(signature);
		}

		private static string Base64Url(byte[] data) => Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');

		/// <summary>Google Cloud label values are up to 63 lowercase letters, numbers, underscores and dashes.</summary>
		public static string LabelValue(string value)
		{
			var labelValue = Regex.Replace(value.ToLowerInvariant(), @"[^a-z0-9_-]", "-");

			return labelValue.Length > 63 ? labelValue[..63] : labelValue;
		}

		/// <summary>The response to an Google Cloud API call, with a JSON body (e.g. the API error description) if it has one.</summary>
		public sealed record ApiResponse(HttpStatusCode Status, JsonNode? Body, string? Error)
		{
			public bool IsSuccess => (int)Status is >= 200 and < 300;
		}

		/// <summary>Makes calls to Google Cloud's APIs, authenticating with an access token exchanged from the service account key.</summary>
		public sealed class Api : IDisposable
		{
			private readonly HttpClient _http;
			private readonly ServiceAccountKey _key;
			private readonly IReadOnlyList<string> _permissions;
			private readonly ILog? _log;
			private readonly string? _logPrefix;

			public Api(ServiceAccountKey key, IReadOnlyList<string> permissions, ILog? log = null, string? logPrefix = null)
			{
				_key = key;
				_permissions = permissions;
				_log = log;
				_logPrefix = logPrefix;
				_http = new HttpClient(new DebugLog.HttpHandler(log, logPrefix, new HttpClientHandler())) { Timeout = TimeSpan.FromSeconds(60) };
				_http.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
			}

			/// <summary>Exchanges the service account key for an access token, and sets it to authenticate future calls. Returns an error if that fails.</summary>
			public async Task<string?> SignIn(CancellationToken cancellationToken)
			{
				_log?.Debug("{Prefix}: signing in as service account {ClientEmail:l} (key ID {KeyId:l}, key project {ProjectId:l}) at {TokenUri:l}",
						_logPrefix, _key.ClientEmail, _key.PrivateKeyId ?? "(none)", _key.ProjectId ?? "(none)", _key.TokenUri);

				using var content = new FormUrlEncodedContent(new Dictionary<string, string>
				{
					["grant_type"] = "urn:ietf:params:oauth:grant-type:jwt-bearer",
					["assertion"] = CreateAssertion(_key, DateTimeOffset.UtcNow)
				});

				using var response = await _http.PostAsync(_key.TokenUri, content, cancellationToken);
				var json = Parse(await response.Content.ReadAsStringAsync(cancellationToken));
				var accessToken = (string?)json?["access_token"];

				if (response.IsSuccessStatusCode && accessToken != null)
				{
					_http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
					_log?.Debug("{Prefix}: signed in, access token expires in {ExpiresIn}s", _logPrefix, (int?)json?["expires_in"]);
					return null;
				}

				var detail = (string?)json?["error_description"] ?? (string?)json?["error"] ?? $"{(int)response.StatusCode} {response.ReasonPhrase}";
				return "Google Cloud didn't accept the service account key (" + detail.TrimEnd('.') + "). Check the key and its service account haven't been deleted or disabled.";
			}

			/// <summary>Makes an JSON API call to Google Cloud. Returns an error if that fails, e.g. a permissions or API error.</summary>
			public async Task<ApiResponse> Send(HttpMethod method, string url, JsonNode? body, CancellationToken cancellationToken)
			{
				using var request = new HttpRequestMessage(method, url);
				if (body != null)
				{
					request.Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json");
				}

				using var response = await _http.SendAsync(request, cancellationToken);
				var json = Parse(await response.Content.ReadAsStringAsync(cancellationToken));

				if (response.IsSuccessStatusCode)
				{
					return new ApiResponse(response.StatusCode, json, null);
				}

				var detail = ((string?)json?["error"]?["message"] ?? $"{(int)response.StatusCode} {response.ReasonPhrase}").TrimEnd('.');
				var error = response.StatusCode switch
				{
					HttpStatusCode.Unauthorized => "Google Cloud didn't accept the access token (" + detail + ").",
					HttpStatusCode.Forbidden when detail.Contains("has not been used in project") || detail.Contains("is disabled") => detail + ".",
					HttpStatusCode.Forbidden => $"access denied ({detail}). The service account needs the {JoinList(_permissions)} permissions.",
					_ => detail + "."
				};

				return new ApiResponse(response.StatusCode, json, error);
			}

			private static JsonNode? Parse(string? text)
			{
				try
				{
					return string.IsNullOrWhiteSpace(text) ? null : JsonNode.Parse(text);
				}
				catch (JsonException)
				{
					// The body isn't JSON, e.g. an error page, in which case there's nothing to parse.
					return null;
				}
			}

			private static string JoinList(IReadOnlyList<string> items) => items.Count > 1 ? string.Join(", ", items.Take(items.Count - 1)) + " and " + items.Last() : string.Concat(items);

			public void Dispose()
			{
				_http.Dispose();
			}
		}
	}
}
