using Syvivel.Models;
using Syvivel.Models.Config;
using Syvivel.Models.Providers;
using Syvivel.Providers.Deployment.Core.Shared;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace Syvivel.Providers.DeploymentTasks
{
	/// <summary>
	/// Deploys a certificate to an F5 BIG-IP application delivery controller, using the iControl REST API.
	///
	/// The new certificate, key and chain are added as named SSL certificate and key objects. All of the
	/// changes are made in a single transaction - so a chain that fails part way through leaves the device
	/// as it was - and, if requested, the running configuration is then saved, surviving a restart. If a
	/// device group is named, the change is then synced to that group, which takes care of an HA pair.
	///
	/// Anything that configures a client SSL profile to use the names - which a virtual server usually
	/// does not reference directly - is deliberately left to whoever operates the BIG-IP.
	/// </summary>
	public class F5BigIp : IDeploymentTaskProvider
	{
		public static DeploymentProviderDefinition Definition { get; } = new DeploymentProviderDefinition
		{
			Id = "Syvivel.Providers.DeploymentTasks.F5BigIp",
			Title = "Deploy to F5 BIG-IP",
			ProviderCategoryId = "load-balancers",
			Icon = "f5",
			IsExperimental = false,
			UsageType = DeploymentProviderUsage.PostRequest,
			SupportedContexts = DeploymentContextType.ExternalCredential,
			ExternalCredentialType = "Syvivel.StandardChallenges.Generic",
			RequiresManagementHub = true,
			Description = "Add or update a named SSL certificate, key and chain on an F5 BIG-IP using the iControl REST API. Client SSL profiles using them pick up the new certificate automatically.",
			ProviderParameters = new List<ProviderParameter>
			{
				new ProviderParameter{ Key="bigip_address", Name="BIG-IP Address", IsRequired=true, IsCredential=false, Type=OptionType.String, Description="Management address, e.g. https://192.168.1.245"},
				new ProviderParameter{ Key="cert_name", Name="Certificate Name", IsRequired=true, IsCredential=false, Type=OptionType.String, Description="Name of the SSL certificate and key on the BIG-IP (in the Common partition), e.g. www.example.com. The chain is stored as <name>_chain. Existing objects with these names are updated."},
				new ProviderParameter{ Key="save_config", Name="Save Configuration", IsRequired=false, IsCredential=false, Type=OptionType.Boolean, Value="true", Description="Save the running configuration afterwards, so the change survives a restart. This also saves any other unsaved changes."},
				new ProviderParameter{ Key="sync_group", Name="Sync to Device Group", IsRequired=false, IsCredential=false, Type=OptionType.String, Description="Optional. For an HA pair or cluster, the device group to sync the configuration to afterwards (config-sync to-group). Leave blank if the group syncs automatically or you sync manually."},
				new ProviderParameter{ Key="allow_invalid_tls", Name="Allow Untrusted BIG-IP Certificate", IsRequired=false, IsCredential=false, Type=OptionType.Boolean, Value="false", Description="Connect even if the BIG-IP management certificate is not trusted (e.g. the default self-signed certificate)."},
			}
		};

		public DeploymentProviderDefinition GetDefinition(DeploymentProviderDefinition currentDefinition = null) => currentDefinition ?? Definition;

		private const string Partition = "Common";

		private const string LogPrefix = "BIG-IP";

		/// <summary>
		/// Where the file transfer service leaves uploaded files on the device.
		/// </summary>
		private const string UploadFolder = "/var/config/rest/downloads";

		/// <summary>
		/// iControl REST object names - deliberately conservative, as substitutions from a managed
		/// certificate's names may be used.
		/// </summary>
		private static readonly System.Text.RegularExpressions.Regex ValidObjectName = new System.Text.RegularExpressions.Regex(@"^[A-Za-z_][A-Za-z0-9_.-]{0,99}$", System.Text.RegularExpressions.RegexOptions.Compiled);

		/// <summary>
		/// Validates the parameters and, unless this is a preview or validation failed, deploys the
		/// certificate to the BIG-IP.
		/// </summary>
		/// <param name="execParams"></param>
		/// <returns></returns>
		public async Task<List<ActionResult>> Execute(DeploymentTaskExecutionParams execParams)
		{
			//check if config is valid
			var validationResults = await Validate(execParams);

			if (execParams.IsPreviewOnly || validationResults.Any(r => !r.IsSuccess))
			{
				return validationResults;
			}

			return await Deploy(execParams, apply: true);
		}

		/// <summary>
		/// Checks the parameters and the credential and, for a preview, that the BIG-IP can be reached,
		/// without changing anything, so a scripted "Validate" visibly reports success or a specific
		/// connection failure.
		/// </summary>
		/// <param name="execParams"></param>
		/// <returns></returns>
		public async Task<List<ActionResult>> Validate(DeploymentTaskExecutionParams execParams)
		{
			var results = new List<ActionResult>();

			var (address, _, name, _, syncGroup, _) = GetSettings(execParams);

			NetworkDevice.ValidateAddress(address, "BIG-IP Address", results);

			if (string.IsNullOrWhiteSpace(name))
			{
				results.Add(new ActionResult("Certificate Name is required.", false));
			}
			else if (!ValidObjectName.IsMatch(name))
			{
				results.Add(new ActionResult("Certificate Name must start with a letter or underscore, and may only contain letters, numbers, '.', '-' and '_' (up to 100 characters).", false));
			}

			if (!string.IsNullOrEmpty(syncGroup) && !ValidObjectName.IsMatch(syncGroup))
			{
				results.Add(new ActionResult("Sync to Device Group must be a device group name, e.g. failover-group.", false));
			}

			if (GetCredentials(execParams) == null)
			{
				results.Add(new ActionResult("A BIG-IP username and password credential is required.", false));
			}

			if (execParams.IsPreviewOnly)
			{
				// Confirm that the credential signs in and that the objects exist, without changing anything.
				if (!results.Any(r => !r.IsSuccess))
				{
					results.AddRange(await Deploy(execParams, apply: false));
				}
			}

			return results;
		}

		/// <summary>
		/// Signs in to the iControl REST API and then either reports what would happen (preview), or
		/// uploads the files, adds or updates the certificate and key (and chain), optionally saves the
		/// configuration, and optionally syncs it to a device group.
		/// </summary>
		/// <param name="execParams"></param>
		/// <param name="apply">False to check the sign in and the objects only, true to change the device.</param>
		/// <returns></returns>
		private static async Task<List<ActionResult>> Deploy(DeploymentTaskExecutionParams execParams, bool apply)
		{
			var results = new List<ActionResult>();

			var (rawAddress, address, certName, saveConfig, syncGroup, allowInvalidTls) = GetSettings(execParams);
			var log = execParams.Log;
			var cancel = execParams.CancellationToken;

			var load = await NetworkDevice.LoadCertificate(execParams);

			if (!load.IsSuccess)
			{
				results.Add(new ActionResult(load.Message, false));
				return results;
			}

			var cert = load.Result;

			log?.Debug($"{LogPrefix}: {(apply ? "deploying" : "previewing")} to {address}, certificate name '{certName}', save config: {saveConfig}, sync group: {(string.IsNullOrEmpty(syncGroup) ? "(none)" : syncGroup)}, allow untrusted device certificate: {allowInvalidTls}");
			NetworkDevice.LogCertificate(log, LogPrefix, cert);

			if (cert == null && apply)
			{
				results.Add(new ActionResult("No certificate to deploy.", false));
				return results;
			}

			var (username, password) = GetCredentials(execParams).Value;

			using (var client = new IControlClient(address, allowInvalidTls, log))
			{
				try
				{
					log?.Debug($"{LogPrefix}: signing in as '{username}'");
					await client.SignIn(username, password, cancel);

					var chainName = certName + "_chain";
					var hasChain = cert?.Intermediates.Any() == true;

					var files = new List<(string Type, string Name, string Text)>
					{
						("ssl-key", certName, cert?.KeyPem),
						("ssl-cert", certName, cert?.CertPem)
					};

					if (hasChain)
					{
						files.Add(("ssl-cert", chainName, string.Concat(cert.Intermediates.Select(i => i.Pem))));
					}

					// Whether each object already exists decides between PATCH and POST, for both
					// the preview and the deployment.
					var existing = new HashSet<(string Type, string Name)>();
					foreach (var (type, name, _) in files)
					{
						if (await client.Exists(type, name, cancel))
						{
							existing.Add((type, name));
						}
					}

					var certExists = existing.Contains(("ssl-cert", certName));

					log?.Debug($"{LogPrefix}: existing objects in partition {Partition}: {(existing.Count == 0 ? "none" : string.Join(", ", existing.Select(e => e.Type + " '" + e.Name + "'")))}");

					if (!apply)
					{
						var preview = new StringBuilder($"Signed in to BIG-IP {address} as '{username}'. ");

						if (cert == null)
						{
							preview.Append($"No certificate has been issued yet; certificate '{certName}' {(certExists ? "exists and would be updated" : "would be added")}.");
						}
						else
						{
							preview.Append(certExists ? $"Would update certificate and key '{certName}'" : $"Would add new certificate and key '{certName}'");

							if (hasChain)
							{
								preview.Append($", {(existing.Contains(("ssl-cert", chainName)) ? "update" : "add")} chain '{chainName}' ({string.Join(", ", cert.Intermediates.Select(i => i.Subject))})");
							}

							preview.Append(saveConfig ? " and save the configuration" : "");
							preview.Append(string.IsNullOrEmpty(syncGroup) ? "." : $", then sync to device group '{syncGroup}'.");
						}

						results.Add(new ActionResult(preview.ToString(), true));

						return results;
					}

					// Upload everything, then make all of the changes in one transaction - so a chain
					// that fails part way through leaves the device exactly as it was.
					var uploads = files.Select(f => (f.Type, f.Name, f.Text, FileName: $"syvivel-{Guid.NewGuid():N}" + (f.Type == "ssl-key" ? ".key" : ".crt"))).ToList();
					var uploaded = new List<string>();

					try
					{
						foreach (var (type, name, text, fileName) in uploads)
						{
							log?.Debug($"{LogPrefix}: uploading {type} '{name}' as {fileName}");
							await client.Upload(fileName, text, cancel);

							// Removed again below, whatever the outcome.
							uploaded.Add(fileName);
						}

						log?.Information($"BIG-IP: {(certExists ? "updating" : "adding")} certificate and key '{certName}' on {address}");

						var transaction = await client.BeginTransaction(cancel);
						log?.Debug($"{LogPrefix}: started transaction {transaction}");

						foreach (var (type, name, text, fileName) in uploads)
						{
							var sourcePath = $"file://{UploadFolder}/{fileName}";

							// An existing object is updated in place (PATCH), which leaves any client
							// SSL profile already using it untouched. A missing one is created (POST).
							var action = existing.Contains((type, name))
								? await client.Send(HttpMethod.Patch, $"sys/file/{type}/~{Partition}~{name}", new JsonObject { ["sourcePath"] = sourcePath }, cancel, transaction)
								: await client.Send(HttpMethod.Post, $"sys/file/{type}", new JsonObject { ["name"] = name, ["partition"] = Partition, ["sourcePath"] = sourcePath }, cancel, transaction);

							if (!action.IsSuccess)
							{
								// Best not to leave an open transaction on the device - but a stuck
								// transaction will discard itself after its timeout in any case.
								log?.Debug($"{LogPrefix}: discarding transaction {transaction}, as queueing {type} '{name}' failed: {action.Message}");
								await client.DiscardTransaction(transaction);

								results.Add(new ActionResult($"BIG-IP: failed to {(existing.Contains((type, name)) ? "update" : "add")} {type} '{name}', nothing was changed: {action.Message}", false));
								return results;
							}
						}

						var commit = await client.CommitTransaction(transaction, cancel);

						log?.Debug($"{LogPrefix}: commit of transaction {transaction} {(commit.IsSuccess ? "succeeded" : $"failed: {commit.Message}")}");

						if (!commit.IsSuccess)
						{
							results.Add(new ActionResult($"BIG-IP: failed to {(certExists ? "update" : "add")} certificate and key '{certName}', nothing was changed: {commit.Message}", false));
							return results;
						}
					}
					finally
					{
						// The uploaded files, and the private key in particular, must not be left on the device.
						foreach (var fileName in uploaded)
						{
							var removal = await client.RemoveUpload($"{UploadFolder}/{fileName}");

							if (!removal.IsSuccess)
							{
								var warning = $"BIG-IP: could not remove uploaded file {UploadFolder}/{fileName}{(fileName.EndsWith(".key") ? ", which contains the private key" : "")}. Remove it manually, or allow the user to run unix-rm: {removal.Message}";
								log?.Warning(warning);
								results.Add(new ActionResult(warning, true) { IsWarning = true });
							}
						}
					}

					if (saveConfig)
					{
						var save = await client.Send(HttpMethod.Post, "sys/config", new JsonObject { ["command"] = "save" }, cancel);

						if (!save.IsSuccess)
						{
							results.Add(new ActionResult($"BIG-IP: the certificate is in use, but saving the configuration failed, so the change will be lost when the BIG-IP restarts: {save.Message}", false));
							return results;
						}
					}

					if (!string.IsNullOrEmpty(syncGroup))
					{
						var sync = await client.Send(HttpMethod.Post, "cm", new JsonObject { ["command"] = "run", ["utilCmdArgs"] = $"config-sync to-group {syncGroup}" }, cancel);

						if (!sync.IsSuccess)
						{
							results.Add(new ActionResult($"BIG-IP: the certificate is in use on this device, but syncing to device group '{syncGroup}' failed: {sync.Message}", false));
							return results;
						}
					}

					var message = new StringBuilder($"BIG-IP: certificate and key '{certName}' {(certExists ? "updated" : "added")}");
					if (hasChain)
					{
						message.Append($", with chain '{chainName}'");
					}
					message.Append(saveConfig ? ", configuration saved" : "");
					message.Append(string.IsNullOrEmpty(syncGroup) ? "." : $" and synced to '{syncGroup}'.");

					if (!certExists)
					{
						message.Append($" Select it{(hasChain ? $" and chain '{chainName}'" : "")} in the client SSL profiles that should use it.");
					}

					results.Add(new ActionResult(message.ToString(), true));
				}
				catch (IControlApiException exception)
				{
					log?.Debug($"{LogPrefix}: {exception.Message}");
					results.Add(new ActionResult($"BIG-IP: {exception.Message}", false));
				}
				catch (HttpRequestException exception)
				{
					log?.Debug($"{LogPrefix}: could not connect to {address}: {DebugLog.Describe(exception)}");
					results.Add(new ActionResult($"BIG-IP: could not connect to {address}: {exception.Message}" + NetworkDevice.ConnectionFailureHint(allowInvalidTls, "Allow Untrusted BIG-IP Certificate"), false));
				}
				catch (TaskCanceledException) when (!cancel.IsCancellationRequested)
				{
					log?.Debug($"{LogPrefix}: request to {address} timed out");
					results.Add(new ActionResult($"BIG-IP: request to {address} timed out.", false));
				}
				finally
				{
					// Sign out (and so destroy the authentication token) in every case, best effort.
					await client.SignOut();
				}
			}

			return results;
		}

		private static (string Username, string Password)? GetCredentials(DeploymentTaskExecutionParams execParams)
		{
			var credentials = execParams.Credentials;

			if (credentials != null
				&& credentials.TryGetValue("username", out var username) && !string.IsNullOrWhiteSpace(username)
				&& credentials.TryGetValue("password", out var password) && !string.IsNullOrEmpty(password))
			{
				return (username.Trim(), password);
			}

			return null;
		}

		private static (string RawAddress, Uri Address, string CertName, bool SaveConfig, string SyncGroup, bool AllowInvalidTls) GetSettings(DeploymentTaskExecutionParams execParams)
		{
			var parameters = execParams.Settings.Parameters;

			var rawAddress = parameters.FirstOrDefault(c => c.Key == "bigip_address")?.Value?.Trim();
			var certName = parameters.FirstOrDefault(c => c.Key == "cert_name")?.Value?.Trim();
			var syncGroup = parameters.FirstOrDefault(c => c.Key == "sync_group")?.Value?.Trim();

			// Saving is on unless explicitly turned off.
			var saveConfig = !bool.TryParse(parameters.FirstOrDefault(c => c.Key == "save_config")?.Value, out var save) || save;

			bool.TryParse(parameters.FirstOrDefault(c => c.Key == "allow_invalid_tls")?.Value, out var allowInvalidTls);

			return (rawAddress, NetworkDevice.ParseAddress(rawAddress), certName, saveConfig, syncGroup, allowInvalidTls);
		}

		/// <summary>
		/// An error reported by the iControl REST API - access denied, a rejected request, or
		/// something written in a form this plugin does not recognise.
		/// </summary>
		private sealed class IControlApiException : Exception
		{
			public IControlApiException(string message) : base(message)
			{
			}
		}

		private sealed record IControlResult(bool IsSuccess, string Message, JsonNode Body);

		/// <summary>
		/// A minimal iControl REST client, covering only the file object and transaction resources this
		/// plugin uses, authenticating with an X-F5-Auth-Token from a sign in to the local user store.
		/// </summary>
		private sealed class IControlClient : IDisposable
		{
			private readonly HttpClient _http;
			private readonly ILog _log;

			private string _token;

			public IControlClient(Uri address, bool allowInvalidTls, ILog log)
			{
				_log = log;

				// iControl REST is rooted at /mgmt/.
				_http = NetworkDevice.CreateHttpClient(new Uri(address.GetLeftPart(UriPartial.Authority) + "/mgmt/"), allowInvalidTls, null, log, LogPrefix);
			}

			public async Task SignIn(string username, string password, CancellationToken cancellationToken)
			{
				var body = new JsonObject
				{
					["username"] = username,
					["password"] = password,
					["loginProviderName"] = "tmos"
				};

				using (var content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json"))
				using (var response = await _http.PostAsync("shared/authn/login", content, cancellationToken))
				{
					var result = await ReadResult("sign in", response);

					var token = result.Body?["token"]?["token"]?.GetValue<string>();

					if (!result.IsSuccess || string.IsNullOrEmpty(token))
					{
						throw new IControlApiException($"sign in failed: {result.Message}");
					}

					_token = token;
					_http.DefaultRequestHeaders.TryAddWithoutValidation("X-F5-Auth-Token", token);
				}
			}

			/// <summary>
			/// Destroys the authentication token, best effort - it would expire on its own regardless,
			/// but neither iControl nor this plugin need it left valid afterwards.
			/// </summary>
			public async Task SignOut()
			{
				if (_token == null)
				{
					return;
				}

				try
				{
					using (var request = DebugLog.WithLoggedUrl(new HttpRequestMessage(HttpMethod.Delete, "shared/authz/tokens/" + Uri.EscapeDataString(_token)), "shared/authz/tokens/***"))
					using (await _http.SendAsync(request))
					{
					}
				}
				catch (Exception exception)
				{
					_log?.Debug("{Prefix}: sign out failed: {Error:l}", LogPrefix, DebugLog.Describe(exception));
				}
			}

			public async Task<bool> Exists(string type, string name, CancellationToken cancellationToken)
			{
				using (var response = await _http.GetAsync($"tm/sys/file/{type}/~{Partition}~{name}", cancellationToken))
				{
					if (response.StatusCode == HttpStatusCode.NotFound)
					{
						return false;
					}

					var result = await ReadResult("sys/file/" + type, response);

					if (!result.IsSuccess)
					{
						throw new IControlApiException($"could not read {type} '{name}': {result.Message}");
					}

					return true;
				}
			}

			/// <summary>
			/// Uploads PEM text to the device's file transfer service, which writes it into the
			/// download folder with the file name it was given.
			/// </summary>
			public async Task Upload(string fileName, string text, CancellationToken cancellationToken)
			{
				var bytes = Encoding.ASCII.GetBytes(text);

				using (var content = new ByteArrayContent(bytes))
				{
					content.Headers.TryAddWithoutValidation("Content-Type", "application/octet-stream");

					content.Headers.TryAddWithoutValidation("Content-Range", $"0-{bytes.Length - 1}/{bytes.Length}");

					using (var response = await _http.PostAsync("shared/file-transfer/uploads/" + fileName, content, cancellationToken))
					{
						var result = await ReadResult("file upload", response);

						if (!result.IsSuccess)
						{
							throw new IControlApiException($"failed to upload {fileName}: {result.Message}");
						}
					}
				}
			}

			public async Task<string> BeginTransaction(CancellationToken cancellationToken)
			{
				var response = await Send(HttpMethod.Post, "transaction", new JsonObject(), cancellationToken);

				var transaction = response.Body?["transId"]?.ToString();

				if (!response.IsSuccess || string.IsNullOrEmpty(transaction))
				{
					throw new IControlApiException($"could not start a transaction: {response.Message}");
				}

				return transaction;
			}

			public async Task DiscardTransaction(string transaction)
			{
				try
				{
					using (await _http.DeleteAsync("tm/transaction/" + transaction))
					{
					}
				}
				catch (Exception exception)
				{
					_log?.Debug("{Prefix}: discarding transaction {Transaction:l} failed: {Error:l}", LogPrefix, transaction, DebugLog.Describe(exception));
				}
			}

			/// <summary>
			/// Deletes an uploaded file, via the unix-rm utility command (which the user must be allowed to run).
			/// Best effort - its failure is reported by the caller, not by this method.
			/// </summary>
			public async Task<IControlResult> RemoveUpload(string path)
			{
				try
				{
					return await Send(HttpMethod.Post, "util/unix-rm", new JsonObject { ["command"] = "run", ["utilCmdArgs"] = path }, CancellationToken.None);
				}
				catch (Exception exception) when (exception is IControlApiException || exception is HttpRequestException || exception is TaskCanceledException)
				{
					return new IControlResult(false, exception.Message, null);
				}
			}

			public async Task<IControlResult> CommitTransaction(string transaction, CancellationToken cancellationToken)
			{
				var response = await Send(HttpMethod.Patch, "transaction/" + transaction, new JsonObject { ["state"] = "VALIDATING" }, cancellationToken);

				var state = response.Body?["state"]?.GetValue<string>();

				if (response.IsSuccess && state != null && state != "COMPLETED")
				{
					return new IControlResult(false, $"transaction {state.ToLowerInvariant()}" + (response.Body?["failureReason"] != null ? $": {response.Body?["failureReason"]}" : ""), response.Body);
				}

				return response;
			}

			/// <param name="transaction">Adds the request to this transaction, so the operation is not applied until it is committed.</param>
			public async Task<IControlResult> Send(HttpMethod method, string path, JsonObject body, CancellationToken cancellationToken, string transaction = null)
			{
				using (var request = new HttpRequestMessage(method, "tm/" + path) { Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json") })
				{
					if (transaction != null)
					{
						request.Headers.TryAddWithoutValidation("X-F5-REST-Coordination-Id", transaction);
					}

					using (var response = await _http.SendAsync(request, cancellationToken))
					{
						return await ReadResult(path, response);
					}
				}
			}

			/// <summary>
			/// Reads a response the iControl REST API produced, throwing if access was denied or the
			/// response is not iControl JSON.
			/// </summary>
			private static async Task<IControlResult> ReadResult(string resource, HttpResponseMessage response)
			{
				var text = await response.Content.ReadAsStringAsync();

				JsonNode body = null;

				try
				{
					body = string.IsNullOrWhiteSpace(text) ? null : JsonNode.Parse(text);
				}
				catch (JsonException)
				{
					// Left null - surfaced below as an unexpected response.
				}

				var message = (body as JsonObject)?["message"] is JsonValue messageValue ? messageValue.ToString().Trim() : null;

				if (response.StatusCode == HttpStatusCode.Unauthorized || response.StatusCode == HttpStatusCode.Forbidden)
				{
					throw new IControlApiException($"access denied ({(int)response.StatusCode}{(string.IsNullOrEmpty(message) ? "" : ": " + message)}). Check the username and password, and that the user's role allows managing SSL certificates and using the REST API.");
				}

				if (!(body is JsonObject) && (!response.IsSuccessStatusCode || !string.IsNullOrWhiteSpace(text)))
				{
					throw new IControlApiException($"unexpected response to '{resource}' (HTTP {(int)response.StatusCode}). Check the BIG-IP Address is the management address.");
				}

				if (response.IsSuccessStatusCode)
				{
					return new IControlResult(true, message, body);
				}

				return new IControlResult(false, string.IsNullOrEmpty(message) ? $"HTTP {(int)response.StatusCode}" : message, body);
			}

			public void Dispose() => _http.Dispose();
		}
	}
}
