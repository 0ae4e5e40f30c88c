/*
 * Writes a deployed certificate into an AWS Secrets Manager secret as a JSON string. Execute runs
 * Validate first and calls Deploy only when validation passed and the run is not a preview. For
 * previews, Validate calls Deploy with apply set to false, which connects and reads the secret but
 * writes nothing. Deploy loads the certificate, builds its JSON, and names the version after a
 * hash of that JSON. It then looks the secret up and picks one outcome: create the secret, leave
 * it unchanged, move the current stage back to an earlier version, or add a new version. Settings
 * are rebuilt from the task parameters on every call, so no state is kept between calls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Amazon.Runtime;
using Amazon.SecretsManager;
using Amazon.SecretsManager.Model;
using Syvivel.Models;
using Syvivel.Models.Config;
using Syvivel.Models.Providers;
using Syvivel.Providers.Deployment.Core.Shared;

namespace Syvivel.Providers.DeploymentTasks
{
    /// <summary>
    /// Stores the deployed certificate as a JSON value in an AWS Secrets Manager secret. Each
    /// renewal becomes the current version of the secret, so applications reading the secret get
    /// the renewed certificate when they next refresh it.
    /// The certificate, private key and chain are stored as JSON, the PFX file is optional. The
    /// version is given a name based on the certificate's hash, as Secrets Manager requires
    /// versions of a secret to be named, and so that a redeploy doesn't create a new version.
    /// </summary>
    public class AwsSecretsManager : IDeploymentTaskProvider
    {
        /// <summary>
        /// Tag put on the secret when it is created, so a secret's owner can be checked.
        /// </summary>
        public const string ManagedCertificateTag = "syvivel:managed-certificate-id";

        /// <summary> Version stage that holds the deployed certificate. </summary>
        private const string CurrentStage = "AWSCURRENT";

        /// <summary>
        /// Starts every log line and is also put in front of the result messages Deploy returns, so
        /// users can tell which provider reported them.
        /// </summary>
        private const string LogPrefix = "AWS Secrets Manager";

        /// <summary>
        /// Group 1 captures the region, which Settings.Region and Validate both read. For example,
        /// arn:aws:secretsmanager:eu-west-1:123456789012:secret:prod/x-AbCdEf yields eu-west-1 in
        /// group 1. The account ID must be exactly 12 digits, and any partition made of the listed
        /// characters is accepted.
        /// </summary>
        private static readonly Regex ValidArn = new Regex(@"^arn:[\w+=/,.@-]+:secretsmanager:([a-z0-9-]+):[0-9]{12}:secret:[\w/+=.@-]+$", RegexOptions.Compiled);
        /// <summary>
        /// Only checked for secret IDs that don't start with "arn:". Allows 1 to 512 word
        /// characters and /+=.@- and nothing else.
        /// </summary>
        private static readonly Regex ValidName = new Regex(@"^[\w/+=.@-]{1,512}$", RegexOptions.Compiled);

        /// <summary>
        /// Permissions needed to deploy, for policy errors.
        /// </summary>
        private static readonly string[] Permissions = new[]
        {
            "secretsmanager:DescribeSecret",
            "secretsmanager:CreateSecret",
            "secretsmanager:PutSecretValue",
            "secretsmanager:TagResource",
            "secretsmanager:UpdateSecretVersionStage"
        };

        /// <summary>
        /// Built fresh by GetSettings on every call, with each text value trimmed and null when
        /// blank, and RegionSetting lower-cased. Endpoint is the parsed form of EndpointText.
        /// Validate treats a non-null EndpointText with a null Endpoint as an invalid URL.
        /// </summary>
        private sealed record Settings(
            string RegionSetting,
            string SecretId,
            string KmsKeyId,
            bool IncludePfx,
            string EndpointText,
            Uri Endpoint)
        {
            /// <summary>
            /// The secret is referenced by its ARN, and so the region can be taken from it.
            /// </summary>
            public bool IsArn => SecretId?.StartsWith("arn:", StringComparison.Ordinal) ?? false;

            /// <summary>
            /// The region given in the settings, or failing that the region of the secret's ARN.
            /// </summary>
            public string Region => RegionSetting ?? (IsArn && ValidArn.Match(SecretId) is { Success: true } m ? m.Groups[1].Value : null);
        }

        /// <summary>
        /// One static instance shared by all callers. Each parameter Key here must match the key
        /// GetSettings reads, or that setting is silently treated as blank.
        /// </summary>
        public static DeploymentProviderDefinition Definition { get; } = new DeploymentProviderDefinition
        {
            Id = "Syvivel.Providers.DeploymentTasks.AwsSecretsManager",
            Title = "Deploy to AWS Secrets Manager",
            ProviderCategoryId = "vaults",
            Icon = "secret-key",
            IsExperimental = false,
            UsageType = DeploymentProviderUsage.Instance,
            SupportedContexts = DeploymentContextType.LocalServer,
            ExternalCredentialType = "ExternalAuth.AWS.AccessKey",
            RequiresManagementHub = true,
            Description = "Store the certificate, private key and chain as a JSON secret in AWS Secrets Manager. Each renewal becomes the secret's current value, so applications reading the secret get the renewed certificate.",
            ProviderParameters = new List<ProviderParameter>
            {
                new ProviderParameter
                {
                    // Read through GetSettings as RegionSetting. When it is blank, Deploy relies
                    // on Settings.Region taking the region from an ARN instead.
                    Key = "region",
                    Name = "AWS Region",
                    IsRequired = false,
                    IsCredential = false,
                    Type = OptionType.String,
                    Description = "Region of the secret, e.g. eu-west-1. Not needed if the secret is given by ARN."
                },
                new ProviderParameter
                {
                    Key = "secret_id",
                    Name = "Secret Name or ARN",
                    IsRequired = true,
                    IsCredential = false,
                    Type = OptionType.String,
                    Description = "e.g. prod/www.example.com/tls. A secret with this name is created if there isn't one."
                },
                new ProviderParameter
                {
                    Key = "kms_key_id",
                    Name = "KMS Key",
                    IsRequired = false,
                    IsCredential = false,
                    Type = OptionType.String,
                    Description = "(optional) ID, ARN or alias of the KMS key to encrypt the secret with, used when the secret is created. Leave blank to use the AWS managed key (aws/secretsmanager)."
                },
                new ProviderParameter
                {
                    Key = "include_pfx",
                    Name = "Include PFX",
                    IsRequired = false,
                    IsCredential = false,
                    Type = OptionType.Boolean,
                    Value = "false",
                    Description = "Also store the certificate as a base64 encoded PFX (PKCS#12) file in the 'pfx' field. It has the certificate's PFX password, if one is set."
                },
                new ProviderParameter
                {
                    Key = "secretsmanager_endpoint",
                    Name = "Secrets Manager Endpoint",
                    IsRequired = false,
                    IsCredential = false,
                    Type = OptionType.String,
                    Description = "(optional) Custom Secrets Manager endpoint URL, such as a VPC endpoint or FIPS endpoint. Leave blank to use the standard endpoint for the region."
                }
            }
        };

        /// <summary>
        /// The given definition, or this provider's definition if none is given.
        /// </summary>
        /// <param name="currentDefinition"></param>
        /// <returns></returns>
        public DeploymentProviderDefinition GetDefinition(DeploymentProviderDefinition currentDefinition = null)
        {
            // Falls back to the static Definition only when the caller passes null.
            return currentDefinition ?? Definition;
        }

        /// <summary>
        /// Deploy the certificate to the secret.
        /// </summary>
        /// <param name="execParams"></param>
        /// <returns></returns>
        public async Task<List<ActionResult>> Execute(DeploymentTaskExecutionParams execParams)
        {
            // For preview runs whose settings are valid, Validate has already run Deploy without
            // applying, so its results include the connection check.
            var validationResults = await Validate(execParams);

            // A single failed validation result is enough to stop before anything is written.
            // Preview runs return here too, because their results are already complete.
            if (execParams.IsPreviewOnly || validationResults.Any(r => !r.IsSuccess))
            {
                return validationResults;
            }
            else
            {
                // Deploy reads the settings again from the same parameters rather than reusing the
                // validated ones. It gets the same values because GetSettings depends only on
                // execParams.
                return await Deploy(execParams);
            }
        }

        /// <summary>
        /// Validate the settings. For preview runs with valid settings, also check the connection
        /// by reading the secret, without changing anything.
        /// </summary>
        /// <param name="execParams"></param>
        /// <returns></returns>
        public async Task<List<ActionResult>> Validate(DeploymentTaskExecutionParams execParams)
        {
            var results = new List<ActionResult>();

            var settings = GetSettings(execParams);

            // Null covers both a missing parameter and one that is only whitespace, because Value
            // trims and maps empty text to null.
            if (settings.SecretId == null)
            {
                results.Add(new ActionResult("Secret Name or ARN is required.", false));
            }
            else if (settings.SecretId.StartsWith("arn:", StringComparison.Ordinal))
            {
                // Uses the same prefix test as Settings.IsArn, so this branch and Deploy's ARN
                // handling agree on which IDs count as ARNs.
                var arn = ValidArn.Match(settings.SecretId);

                if (!arn.Success)
                {
                    results.Add(new ActionResult("Secret ARN must be a Secrets Manager secret ARN, e.g. arn:aws:secretsmanager:eu-west-1:123456789012:secret:prod/www.example.com/tls-AbCdEf.", false));
                }
                else if (settings.RegionSetting != null && settings.RegionSetting != arn.Groups[1].Value)
                {
                    // An explicit region must equal the ARN's region exactly. This comparison
                    // works because RegionSetting is already lower-cased, so EU-WEST-1 is accepted
                    // for an eu-west-1 ARN.
                    results.Add(new ActionResult($"AWS Region '{settings.RegionSetting}' doesn't match the region of the secret ARN ({arn.Groups[1].Value}). Leave AWS Region blank to use the region of the ARN.", false));
                }
            }
            else
            {
                // The name check and the region check below are independent, so both errors can be
                // reported together.
                if (!ValidName.IsMatch(settings.SecretId))
                {
                    results.Add(new ActionResult("Secret Name can only contain letters, numbers and the characters /_+=.@- and can be up to 512 characters long.", false));
                }

                if (settings.RegionSetting == null)
                {
                    results.Add(new ActionResult("AWS Region is required, unless the secret is given by ARN.", false));
                }
            }

            // Receives RegionSetting, not the region taken from an ARN, so an ARN-only setup
            // passes null here.
            Aws.ValidateRegion(settings.RegionSetting, results);

            // Only a value that was given but could not be parsed is an error; a blank endpoint
            // uses the standard one.
            if (settings.EndpointText != null && settings.Endpoint == null)
            {
                results.Add(new ActionResult("Secrets Manager Endpoint must be blank or a full URL, e.g. https://secretsmanager-fips.us-east-1.amazonaws.com.", false));
            }

            Aws.ValidateAccessKey(Aws.GetAccessKey(execParams), results);

            // Runs only when nothing above failed. Deploy with apply set to false signs in and
            // describes the secret, then returns before any write.
            if (execParams.IsPreviewOnly && !results.Any(r => !r.IsSuccess))
            {
                results.AddRange(await Deploy(execParams, apply: false));
            }

            return results;
        }

        /// <summary>
        /// Put the deployed certificate in the secret as its current value. If the secret doesn't
        /// exist it is created first, encrypted with the KMS key if one is given.
        /// The certificate is added as a new version of the secret, except when the secret has
        /// previously had the same certificate, in which case that earlier version is made the
        /// current one again, rather than creating a new version.
        /// When previewing nothing changes.
        /// </summary>
        /// <param name="execParams"></param>
        /// <param name="apply"></param>
        /// <returns></returns>
        private static async Task<List<ActionResult>> Deploy(DeploymentTaskExecutionParams execParams, bool apply = true)
        {
            var results = new List<ActionResult>();

            var settings = GetSettings(execParams);

            var log = execParams.Log;
            var cancellationToken = execParams.CancellationToken;

            // Supplies the ID written to and checked against the ownership tag, and the path of
            // the PFX file read when include_pfx is on.
            var managedCertificate = ManagedCertificate.GetManagedCertificate(execParams.Subject);

            // Either the configured region or, if that is blank, the region parsed from the ARN.
            // It is used for sign-in, the client, the replica check and messages.
            var region = settings.Region;

            // Failing to load the certificate ends the deploy with that error, before any AWS call
            // is made.
            var certResult = await NetworkDevice.LoadCertificate(execParams);
            if (!certResult.IsSuccess)
            {
                results.Add(new ActionResult(certResult.Message, false));
                return results;
            }

            log?.Debug("{Prefix}: {Mode:l} to secret {SecretId:l} in region {Region:l}{RegionSource:l}, KMS key: {KmsKeyId:l}, include PFX: {IncludePfx}, endpoint: {Endpoint:l}, managed certificate {ManagedCertificateId:l}",
                LogPrefix,
                apply ? "deploying" : "previewing",
                settings.SecretId,
                region,
                settings.RegionSetting == null ? " (from the secret ARN)" : "",
                settings.KmsKeyId ?? "(AWS managed key)",
                settings.IncludePfx,
                settings.Endpoint?.ToString() ?? "(standard)",
                managedCertificate.Id);

            NetworkDevice.LogCertificate(log, LogPrefix, certResult.Result);

            // Applies only to real deploys. A preview with no certificate continues with null JSON
            // and a null version ID, and reports that no certificate has been issued yet.
            if (certResult.Result == null && apply)
            {
                results.Add(new ActionResult("No certificate to deploy.", false));
                return results;
            }

            // Version name: the certificate's hash, as Secrets Manager requires each version of a
            // secret to be named, and so that deploying the same certificate again doesn't
            // create a new version.
            var secretJson = certResult.Result?.SecretJson(settings.IncludePfx ? await File.ReadAllBytesAsync(managedCertificate.CertificatePath, cancellationToken) : null);

            // Null only when there is no certificate. In that case versionExists is false and the
            // preview wording covers it.
            var versionId = secretJson == null ? null : VersionId(secretJson);
            log?.Debug("{Prefix}: version ID for this certificate: {VersionId:l}", LogPrefix, versionId ?? "(none, no certificate yet)");

            try
            {
                // Both the sign-in and the client use the same region, so a secret given by ARN is
                // reached in the ARN's own region.
                var credentials = await Aws.SignIn(Aws.GetAccessKey(execParams), region, cancellationToken, log, LogPrefix);

                // Declared with using, so the client is disposed when the try block exits,
                // including on the early returns.
                using var client = Aws.LogRequests(new AmazonSecretsManagerClient(credentials,
                    Aws.Configure(new AmazonSecretsManagerConfig(), region, settings.Endpoint)), log, LogPrefix);

                // Look up the secret first rather than writing to it, so whether a secret with this
                // name still exists can be checked before the certificate is put into it.
                var secret = await Describe(client, settings.SecretId, cancellationToken);

                // Describe returns null only for a not-found error; other failures reach the catch
                // blocks below.
                if (secret == null)
                {
                    log?.Debug("{Prefix}: secret {SecretId:l} not found", LogPrefix, settings.SecretId);
                }
                else
                {
                    log?.Debug("{Prefix}: found secret {Arn:l}: primary region {PrimaryRegion:l}, deleted date {DeletedDate:u}, rotation enabled {RotationEnabled}, KMS key {KmsKeyId:l}, {Tag:l} tag {Owner:l}, versions: {Versions:l}",
                        LogPrefix,
                        secret.ARN,
                        string.IsNullOrEmpty(secret.PrimaryRegion) ? "(not a replica)" : secret.PrimaryRegion,
                        secret.DeletedDate,
                        secret.RotationEnabled,
                        secret.KmsKeyId ?? "(AWS managed key)",
                        ManagedCertificateTag,
                        secret.Tags?.FirstOrDefault(t => t.Key == ManagedCertificateTag)?.Value ?? "(none)",
                        secret.VersionIdsToStages?.Count > 0 ? string.Join(", ", secret.VersionIdsToStages.Select(v => $"{v.Key} [{string.Join(" ", v.Value ?? new List<string>())}]")) : "none");
                }

                // When an ARN points to no secret, Deploy stops instead of creating a secret whose
                // name is the ARN text.
                if (secret == null && settings.IsArn)
                {
                    // An ARN was given and no secret has it, so don't create a new secret instead.
                    results.Add(new ActionResult($"{LogPrefix}: there is no secret {settings.SecretId}. Check the secret ARN, and that the access key belongs to the same AWS account.", false));
                    return results;
                }

                if (secret != null)
                {
                    // Checks run in order: deletion, then replica, then ownership tag. The first
                    // problem found is the one reported, and nothing is written.
                    var problem = CheckWritable(secret, managedCertificate.Id, region);

                    if (problem != null)
                    {
                        log?.Debug("{Prefix}: secret can't be written to: {Problem:l}", LogPrefix, problem);
                        results.Add(new ActionResult($"{LogPrefix}: {problem}", false));
                        return results;
                    }

                    // The result still succeeds with only a warning flag, so the deploy continues
                    // and rotation is left as it is.
                    if (secret.RotationEnabled == true)
                    {
                        // Rotation could replace the certificate with something else at any point,
                        // so leave it off for certificate secrets.
                        results.Add(new ActionResult($"{LogPrefix}: rotation is turned on for secret {secret.Name}, so its rotation function may replace the certificate. Turn off rotation for secrets that hold certificates.", true)
                        {
                            IsWarning = true
                        });
                    }
                }

                // Versions of this secret that have held the deployed certificate before, and the
                // version that is currently the certificate.
                var versions = secret?.VersionIdsToStages ?? new Dictionary<string, List<string>>();
                // For example, if the versions are a1 [AWSCURRENT] and b2 [AWSPREVIOUS] and
                // versionId is b2, then versionExists is true, upToDate is false, and current.Key
                // is a1. Deploy then moves AWSCURRENT from a1 to b2.
                var versionExists = versionId != null && versions.ContainsKey(versionId);
                var upToDate = versionExists && versions[versionId]?.Contains(CurrentStage) == true;
                // When no version carries AWSCURRENT, or the secret doesn't exist, this is the
                // default pair and its Key is null.
                var current = versions.FirstOrDefault(s => s.Value?.Contains(CurrentStage) == true);

                log?.Debug("{Prefix}: current version {CurrentVersionId:l}, {Decision:l}",
                    LogPrefix,
                    current.Key ?? "(none)",
                    secret == null ? "will create the secret" : upToDate ? $"version {versionId} is already current, nothing to change" : versionExists ? $"version {versionId} exists but isn't current, will move {CurrentStage} to it" : "will add a new version");

                // This is the last step of a preview. Everything after this point writes to AWS,
                // so returning here is what keeps previews read-only.
                if (!apply)
                {
                    var text = new StringBuilder($"Connected to AWS Secrets Manager in {region}. ");

                    // upToDate can only be true when the secret was found, so secret.Name is safe
                    // to read here.
                    if (upToDate)
                    {
                        text.Append($"Secret {secret.Name} already holds this certificate, so deploying would change nothing.");
                    }
                    else
                    {
                        text.Append(secretJson == null ? "No certificate has been issued yet. Deploying would " : "Would ");

                        text.Append(secret != null
                            ? versionExists
                                ? $"make version {versionId} of secret {secret.Name}, which already holds this certificate, its current value again."
                                : $"add the certificate as a new version of secret {secret.Name}, making it the current value."
                            : $"create secret {settings.SecretId} holding the certificate{(settings.KmsKeyId != null ? $", encrypted with KMS key {settings.KmsKeyId}" : "")}.");
                    }

                    results.Add(new ActionResult(text.ToString(), true));
                    return results;
                }

                if (secret == null)
                {
                    // Reached only when apply is true and a certificate loaded, so secretJson and
                    // versionId are both set.
                    log?.Information($"{LogPrefix}: creating secret {settings.SecretId} in {region}");

                    // Secrets Manager uses ClientRequestToken as the ID of the first version.
                    // Later deploys of the same JSON therefore find that ID in VersionIdsToStages.
                    var created = await client.CreateSecretAsync(new CreateSecretRequest
                    {
                        Name = settings.SecretId,
                        Description = "TLS certificate deployed by Syvivel The Web",
                        SecretString = secretJson,
                        ClientRequestToken = versionId,
                        KmsKeyId = settings.KmsKeyId,
                        Tags = new List<Tag>
                        {
                            new Tag { Key = ManagedCertificateTag, Value = managedCertificate.Id }
                        }
                    }, cancellationToken);

                    log?.Debug("{Prefix}: created secret {Arn:l} with version {VersionId:l}", LogPrefix, created.ARN, created.VersionId);

                    results.Add(new ActionResult($"{LogPrefix}: created secret {created.ARN} holding the certificate. Later renewals become its current value.", true));
                }
                else if (upToDate)
                {
                    // Nothing is sent to AWS when the current version already holds this exact
                    // JSON.
                    results.Add(new ActionResult($"{LogPrefix}: secret {secret.ARN} is already up to date.", true));
                }
                else if (versionExists)
                {
                    log?.Information($"{LogPrefix}: making version {versionId} of secret {secret.ARN} current again");

                    // Reuses the earlier version instead of storing the same value again.
                    // RemoveFromVersionId is null when no version was current.
                    await client.UpdateSecretVersionStageAsync(new UpdateSecretVersionStageRequest
                    {
                        SecretId = secret.ARN,
                        VersionStage = CurrentStage,
                        MoveToVersionId = versionId,
                        RemoveFromVersionId = current.Key
                    }, cancellationToken);

                    log?.Debug("{Prefix}: moved {Stage:l} from version {From:l} to version {To:l}", LogPrefix, CurrentStage, current.Key ?? "(none)", versionId);

                    results.Add(new ActionResult($"{LogPrefix}: secret {secret.ARN} already had this certificate as version {versionId}, which is now its current value again.", true));
                }
                else
                {
                    log?.Information($"{LogPrefix}: adding a new version of secret {secret.ARN}");

                    // No stages are given, so Secrets Manager attaches AWSCURRENT to the new
                    // version. Using the hash as the token means a repeated request for the same
                    // JSON does not add a second version.
                    var added = await client.PutSecretValueAsync(new PutSecretValueRequest
                    {
                        SecretId = secret.ARN,
                        SecretString = secretJson,
                        ClientRequestToken = versionId
                    }, cancellationToken);

                    results.Add(new ActionResult($"{LogPrefix}: added the certificate to secret {added.ARN} as version {added.VersionId}, now its current value.", true));
                }
            }
            catch (AmazonServiceException amazonEx)
            {
                // Service errors such as access denied are turned into a message by
                // Aws.DescribeError, which is given the Permissions list this deploy needs.
                Aws.LogError(log, LogPrefix, amazonEx);
                results.Add(new ActionResult($"{LogPrefix}: {Aws.DescribeError(amazonEx, Permissions)}", false));
            }
            catch (Exception amazonEx) when (amazonEx is AmazonClientException or HttpRequestException)
            {
                // Covers client-side and network failures, where no response came back from the
                // service.
                Aws.LogError(log, LogPrefix, amazonEx);
                results.Add(new ActionResult($"{LogPrefix}: could not connect to Secrets Manager in {region}: {amazonEx.Message}", false));
            }
            catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                // A cancellation that did not come from the task's own token is reported as a
                // timeout. A requested cancellation is not caught and propagates to the caller.
                log?.Debug("{Prefix}: request to Secrets Manager in {Region:l} timed out", LogPrefix, region);
                results.Add(new ActionResult($"{LogPrefix}: request to Secrets Manager in {region} timed out.", false));
            }

            // Holds exactly one outcome message, or the warning followed by the outcome when
            // rotation is on.
            return results;
        }

        /// <summary>
        /// The secret, or null if there isn't a secret with that name or ARN.
        /// </summary>
        /// <param name="client"></param>
        /// <param name="secretId"></param>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        private static async Task<DescribeSecretResponse> Describe(AmazonSecretsManagerClient client, string secretId, CancellationToken cancellationToken)
        {
            // Accepts either a name or an ARN. Only ResourceNotFoundException is turned into null,
            // so Deploy can tell a missing secret apart from other failures.
            try
            {
                return await client.DescribeSecretAsync(new DescribeSecretRequest
                {
                    SecretId = secretId
                }, cancellationToken);
            }
            catch (ResourceNotFoundException)
            {
                return null;
            }
        }

        /// <summary>
        /// Whether the secret can be written to, or a reason why it can't have its certificate put in it.
        /// </summary>
        /// <param name="secret"></param>
        /// <param name="managedCertificateId"></param>
        /// <param name="region"></param>
        /// <returns></returns>
        private static string CheckWritable(DescribeSecretResponse secret, string managedCertificateId, string region)
        {
            // A secret scheduled for deletion has a DeletedDate set and is rejected, whatever its
            // tags say.
            if (secret.DeletedDate != null)
            {
                return $"secret {secret.ARN} is scheduled for deletion. Restore it, or use a different secret name.";
            }

            // A secret with a primary region other than the region being deployed to is a replica
            // and is refused. An empty PrimaryRegion means the secret is not a replica.
            if (!string.IsNullOrEmpty(secret.PrimaryRegion) && secret.PrimaryRegion != region)
            {
                return $"secret {secret.ARN} is a replica of a secret in {secret.PrimaryRegion}, so it can't be written to. Deploy to the secret in {secret.PrimaryRegion} instead, which updates its replicas.";
            }

            // Only the first tag with this key is read.
            var existingOwner = secret.Tags?.FirstOrDefault(t => t.Key == ManagedCertificateTag)?.Value;

            // A secret with no ownership tag, for example one created outside this provider,
            // passes this check. Only a tag naming another managed certificate blocks the write.
            if (existingOwner != null && existingOwner != managedCertificateId)
            {
                return $"secret {secret.ARN} holds the certificate of a different managed certificate (its '{ManagedCertificateTag}' tag is {existingOwner}). Use a different secret for each managed certificate.";
            }

            return null;
        }

        /// <summary>
        /// Hashes the UTF-8 JSON with SHA-256 and formats the first 16 bytes as a Guid string of 36
        /// characters. The same JSON always gives the same ID. Any change, such as turning
        /// include_pfx on or different PFX bytes, gives a new ID.
        /// </summary>
        private static string VersionId(string secretValue)
        {
            return new Guid(SHA256.HashData(Encoding.UTF8.GetBytes(secretValue)).AsSpan(0, 16)).ToString();
        }

        private static Settings GetSettings(DeploymentTaskExecutionParams execParams)
        {
            var parameters = execParams.Settings.Parameters;

            // Takes the first parameter with the key, trims it, and returns null for missing or
            // blank values. Every check elsewhere can then test for null instead of empty text.
            string Value(string key)
            {
                var value = parameters.FirstOrDefault(e => e.Key == key)?.Value?.Trim();
                return value is { Length: > 0 } ? value : null;
            }

            var endpointText = Value("secretsmanager_endpoint");

            // TryParse accepts true or false in any letter case. A missing or unparsable value
            // leaves includePfx false.
            bool.TryParse(Value("include_pfx"), out var includePfx);

            // Lower-casing the region makes the ARN comparison in Validate case-insensitive for
            // the configured value.
            return new Settings(
                Value("region")?.ToLowerInvariant(),
                Value("secret_id"),
                Value("kms_key_id"),
                includePfx,
                endpointText,
                Aws.ParseEndpoint(endpointText)
            );
        }
    }
}
