/*
 * Deploys an issued certificate to AWS Certificate Manager. If an imported certificate is already
 * there, it re-imports over it so its ARN stays the same; otherwise it imports a new certificate
 * tagged with the managed certificate's id. Execute runs Validate first, and only deploys with
 * apply set when every check passed; in preview, Validate itself runs Deploy with apply false
 * after its checks pass. Deploy loads the certificate and checks its key type, then signs in and
 * finds the certificate to replace by the configured ARN or by tag and domain name. It skips the
 * import when the serial numbers already match. GetSettings is read afresh by each step from the
 * task parameters, and the Settings record takes the region from the setting or from the ARN.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using Amazon;
using Amazon.CertificateManager;
using Amazon.CertificateManager.Model;
using Amazon.Runtime;
using Syvivel.Models;
using Syvivel.Models.Config;
using Syvivel.Models.Providers;
using Syvivel.Providers.Deployment.Core.Shared;

namespace Syvivel.Providers.DeploymentTasks
{
    /// <summary>
    /// Imports the issued certificate to AWS Certificate Manager (ACM).
    ///
    /// ACM supports re-importing a certificate under the same ARN, which is used to deploy
    /// renewals: services which refer to the certificate ARN, such as load balancers and
    /// CloudFront distributions, pick up the new certificate without having to be changed.
    ///
    /// The certificate which is re-imported is found with syvivel:managed-certificate-id=< managed certificate id >,
    /// or taken from the 'Certificate ARN' setting when this is set.
    /// 
    /// ACM certificates for CloudFront must be in us-east-1.
    ///
    /// At the first deployment there is no certificate to re-import, so a new one is imported,
    /// tagged so that later renewals replace it:
    /// * https://docs.aws.amazon.com/acm/latest/userguide/register-cli-import.html
    /// * https://docs.aws.amazon.com/cli/latest/reference/acm/import-certificate.html
    /// </summary>
    public class AwsCertificateManager : IDeploymentTaskProvider
    {
        /// <summary>
        /// Tag key written on a newly imported certificate, with the managed certificate id as
        /// value. FindByTag searches for the same key and value, so changing it would stop later
        /// renewals finding certificates imported earlier.
        /// </summary>
        public const string ManagedCertificateTag = "syvivel:managed-certificate-id";

        private const string LogPrefix = "AWS Certificate Manager";

        /// <summary>
        /// Group 1 captures the region part of the ARN and is used by both Validate and
        /// Settings.Region; for arn:aws:acm:eu-west-1:123456789012:certificate/abc it is eu-west-1.
        /// The account part must be exactly 12 digits.
        /// </summary>
        private static readonly Regex ValidArn = new Regex(@"^arn:[\w+=/,.@-]+:acm:([a-z0-9-]+):[0-9]{12}:certificate/[\w+=,.@-]+$", RegexOptions.Compiled);

        /// <summary>
        /// ACM actions passed to Aws.DescribeError when the service returns an error, so the
        /// reported message can refer to them.
        /// </summary>
        private static readonly string[] Permissions = new[] { "acm:ListCertificates", "acm:ListTagsForCertificate", "acm:DescribeCertificate", "acm:ImportCertificate", "acm:AddTagsToCertificate" };

        /// <summary>
        /// Key type filter for ListCertificates in FindByTag. It names each key type that
        /// KeyAlgorithmOf can return, so certificates of all these types are considered when
        /// searching by tag.
        /// </summary>
        private static readonly List<string> AllKeyTypes = new List<string> { KeyAlgorithm.RSA_1024, KeyAlgorithm.RSA_2048, KeyAlgorithm.RSA_3072, KeyAlgorithm.RSA_4096, KeyAlgorithm.EC_prime256v1, KeyAlgorithm.EC_secp384r1, KeyAlgorithm.EC_secp521r1 };

        /// <summary>
        /// Static description of the provider and its settings, returned by GetDefinition unless a
        /// current definition is passed in.
        /// </summary>
        public static DeploymentProviderDefinition Definition { get; } = new DeploymentProviderDefinition
        {
            Id = "Syvivel.Providers.DeploymentTasks.AwsCertificateManager",
            Title = "Deploy to AWS Certificate Manager",
            ProviderCategoryId = "cloud",
            Icon = "aws-certificate-manager",
            IsExperimental = false,
            UsageType = DeploymentProviderUsage.PostRequest,
            SupportedContexts = DeploymentContextType.ExternalCredential,
            ExternalCredentialType = "ExternalAuth.AWS.AccessKey",
            RequiresManagementHub = true,
            Description = "Import the certificate to AWS Certificate Manager (ACM). Renewals re-import it under the same ARN, so load balancers, CloudFront distributions and other AWS resources using it pick up each renewal.",
            ProviderParameters = new List<ProviderParameter>
            {
                new ProviderParameter
                {
                    // The keys region, certificate_arn and acm_endpoint are the names GetSettings
                    // looks up, so renaming one here means renaming it there too.
                    Key = "region",
                    Name = "AWS Region",
                    IsRequired = false,
                    IsCredential = false,
                    Type = OptionType.String,
                    Description = "Region to import the certificate to, e.g. eu-west-1. Use us-east-1 for CloudFront. Not needed if you set the Certificate ARN."
                },
                new ProviderParameter
                {
                    Key = "certificate_arn",
                    Name = "Certificate ARN",
                    IsRequired = false,
                    IsCredential = false,
                    Type = OptionType.String,
                    Description = "(optional) ARN of an imported ACM certificate to replace, e.g. arn:aws:acm:eu-west-1:123456789012:certificate/... Leave blank to import a new certificate the first time, then re-import that one."
                },
                new ProviderParameter
                {
                    Key = "acm_endpoint",
                    Name = "ACM Endpoint",
                    IsRequired = false,
                    IsCredential = false,
                    Type = OptionType.String,
                    Description = "(optional) Custom ACM endpoint URL, such as a VPC endpoint or FIPS endpoint. Leave blank to use the standard endpoint for the region."
                }
            }
        };

        public DeploymentProviderDefinition GetDefinition(DeploymentProviderDefinition currentDefinition = null)
            => currentDefinition ?? Definition;

        /// <summary>
        /// A preview only runs validation, which itself includes a non-applying Deploy. A real run
        /// deploys only if no validation result failed.
        /// </summary>
        public async Task<List<ActionResult>> Execute(DeploymentTaskExecutionParams execParams)
        {
            var results = await Validate(execParams);

            // Returns the validation results unchanged for a preview or after any failed check, so
            // nothing is imported after a failure.
            if (execParams.IsPreviewOnly || results.Any(r => !r.IsSuccess))
            {
                return results;
            }

            return await Deploy(execParams, apply: true);
        }

        /// <summary>
        /// Checks the settings and access key, then, only in preview and only if no check failed,
        /// connects through Deploy with apply false and appends its results.
        /// </summary>
        public async Task<List<ActionResult>> Validate(DeploymentTaskExecutionParams execParams)
        {
            var results = new List<ActionResult>();
            var settings = GetSettings(execParams);

            // With an ARN set, the ARN must match ValidArn, and any region setting must equal the
            // ARN's region; for example, region eu-west-2 with an eu-west-1 ARN fails. Without an
            // ARN, a region is required.
            if (settings.Arn != null)
            {
                var match = ValidArn.Match(settings.Arn);

                if (!match.Success)
                {
                    results.Add(new ActionResult("Certificate ARN must be an ACM certificate ARN, e.g. arn:aws:acm:eu-west-1:123456789012:certificate/12345678-1234-1234-1234-123456789012.", false));
                }
                else if (settings.RegionSetting != null && settings.RegionSetting != match.Groups[1].Value)
                {
                    results.Add(new ActionResult($"AWS Region '{settings.RegionSetting}' doesn't match the region of the Certificate ARN ({match.Groups[1].Value}). Leave AWS Region blank to use the region of the ARN.", false));
                }
            }
            else if (settings.RegionSetting == null)
            {
                results.Add(new ActionResult("AWS Region is required, unless you set the Certificate ARN.", false));
            }

            // Only the region setting is passed here, not the region derived from an ARN.
            Aws.ValidateRegion(settings.RegionSetting, results);

            // EndpointText is set but Endpoint is null when text was entered that
            // Aws.ParseEndpoint could not turn into a URI.
            if (settings.EndpointText != null && settings.Endpoint == null)
            {
                results.Add(new ActionResult("ACM Endpoint must be blank or a full URL, e.g. https://acm-fips.us-east-1.amazonaws.com.", false));
            }

            Aws.ValidateAccessKey(Aws.GetAccessKey(execParams), results);

            // Connect and compare with the certificate which would be replaced, without changing anything.
            if (execParams.IsPreviewOnly && !results.Any(r => !r.IsSuccess))
            {
                // Reached only when every check above passed, so a preview doesn't try to connect
                // with settings already known to be wrong.
                results.AddRange(await Deploy(execParams, apply: false));
            }

            return results;
        }

        /// <summary>
        /// Runs the whole deployment, or, with apply false, the same loading, lookup and key checks
        /// without importing. On success it returns a single result. Most failure paths add one
        /// failed result and return early.
        /// </summary>
        private static async Task<List<ActionResult>> Deploy(DeploymentTaskExecutionParams execParams, bool apply)
        {
            var results = new List<ActionResult>();

            var settings = GetSettings(execParams);
            var log = execParams.Log;
            var cancellationToken = execParams.CancellationToken;

            // The managed certificate supplies the id used for the tag, and, before any
            // certificate is issued, the domain names to search by.
            var managedCert = ManagedCertificate.GetManagedCertificate(execParams.Subject);

            var loaded = await NetworkDevice.LoadCertificate(execParams);

            // When loading fails, its message becomes the only result.
            if (!loaded.IsSuccess)
            {
                results.Add(new ActionResult(loaded.Message, false));
                return results;
            }

            var cert = loaded.Result;

            // Logs where the region came from, and whether the certificate will be found by ARN or
            // by tag, before anything is called.
            log?.Debug("{Prefix}: {Mode:l} to region {Region:l}{RegionSource:l}, certificate ARN: {Arn:l}, endpoint: {Endpoint:l}, managed certificate {ManagedCertificateId:l}", LogPrefix, apply ? "deploying" : "previewing", settings.Region, settings.RegionSetting == null ? " (from the certificate ARN)" : "", settings.Arn ?? "(none, find by tag)", settings.Endpoint?.ToString() ?? "(standard)", managedCert.Id);
            NetworkDevice.LogCertificate(log, LogPrefix, cert);

            // In preview a missing certificate is allowed, so the existing ACM certificate can
            // still be looked up before the first issue; a real deployment needs one.
            if (cert == null && apply)
            {
                results.Add(new ActionResult("No certificate to deploy.", false));
                return results;
            }

            // The parsed leaf supplies the key type, serial number and domain names. It is
            // disposed in the finally block, including after each early return below.
            X509Certificate2? leaf = cert == null ? null : X509Certificate2.CreateFromPem(cert.CertPem);

            try
            {
                string keyAlgorithm = null;
                if (leaf != null)
                {
                    keyAlgorithm = KeyAlgorithmOf(leaf);
                    log?.Debug("{Prefix}: certificate key algorithm: {KeyAlgorithm:l}", LogPrefix, keyAlgorithm ?? "(not supported by ACM)");

                    // Rejected before signing in to AWS, so no request is made for a certificate
                    // that can't be imported.
                    if (keyAlgorithm == null)
                    {
                        results.Add(new ActionResult("AWS Certificate Manager: the certificate's key type isn't supported by ACM, which supports RSA 1024 to 4096 bit keys and EC P-256, P-384 and P-521 keys.", false));
                        return results;
                    }
                }

                // Sign in to AWS. Preview does this too, so that a wrong key or region is reported before the renewal, not at it.
                var accessKey = Aws.GetAccessKey(execParams);
                // The AWS Region setting if set, otherwise the region inside the certificate ARN.
                var region = settings.Region;

                try
                {
                    // The sign-in and the client config both use this region, and a custom
                    // endpoint, when set, replaces the standard one.
                    var awsCredentials = await Aws.SignIn(accessKey, region, cancellationToken, log, LogPrefix);
                    var clientConfig = Aws.Configure(new AmazonCertificateManagerConfig(), region, settings.Endpoint);
                    // Requests through the client are logged under the prefix, and the client is
                    // disposed on leaving the block, including the early returns.
                    using (var client = Aws.LogRequests(new AmazonCertificateManagerClient(awsCredentials, clientConfig), log, LogPrefix))
                    {
                        CertificateDetail existing;

                        // A configured ARN must name an existing imported certificate. An unknown
                        // ARN, or one for a certificate issued by AWS, ends the deployment with a
                        // failure instead of importing a new certificate.
                        if (settings.Arn != null)
                        {
                            existing = await Describe(client, settings.Arn, cancellationToken);
                            LogExisting(log, settings.Arn, existing);

                            if (existing == null)
                            {
                                results.Add(new ActionResult($"AWS Certificate Manager: there is no certificate {settings.Arn}. Check the Certificate ARN, and that the access key belongs to the same AWS account.", false));
                                return results;
                            }
                            else if (existing.Type != CertificateType.IMPORTED)
                            {
                                results.Add(new ActionResult($"AWS Certificate Manager: certificate {settings.Arn} was issued by AWS, not imported, so it can't be replaced by importing a certificate. Use the ARN of an imported certificate, or leave Certificate ARN blank to import a new one.", false));
                                return results;
                            }
                        }
                        else
                        {
                            // Without a configured ARN the certificate is found by tag. When none
                            // is tagged, existing stays null and a new certificate will be
                            // imported.
                            var found = await FindByTag(client, managedCert.Id, DomainNames(leaf, managedCert), log, cancellationToken);
                            existing = found == null ? null : await Describe(client, found, cancellationToken);

                            if (found != null)
                            {
                                LogExisting(log, found, existing);
                            }
                        }

                        // ACM can't change the key type of a certificate which is being replaced.
                        if (existing != null && keyAlgorithm != null && !SameKeyAlgorithm(existing.KeyAlgorithm?.Value, keyAlgorithm))
                        {
                            // SameKeyAlgorithm treats RSA-2048 and RSA_2048 as equal, so only a
                            // real change of type, such as RSA_2048 to EC_prime256v1, lands here.
                            // In preview with no certificate issued, keyAlgorithm is null and the
                            // check is skipped.
                            results.Add(new ActionResult($"AWS Certificate Manager: certificate {existing.CertificateArn} has an {DisplayName(existing.KeyAlgorithm)} key, but the new certificate has an {DisplayName(keyAlgorithm)} key. ACM can't change the key type of a certificate when it is re-imported. Change the key type of the managed certificate back to {DisplayName(existing.KeyAlgorithm)}, or import the certificate as a new ACM certificate by setting a new Certificate ARN or removing the '{ManagedCertificateTag}' tag from the existing one, then move the resources using it over.", false));
                            return results;
                        }

                        // Decides whether anything changes. With no existing certificate or no
                        // leaf it is false, so an import or re-import follows.
                        var sameSerial = existing != null && leaf != null && SameSerial(existing.Serial, leaf.SerialNumber);
                        var usedBy = existing == null ? "" : UsedBy(existing);
                        log?.Debug("{Prefix}: {Decision:l}", LogPrefix, (existing != null) ? (sameSerial ? $"certificate {existing.CertificateArn} already has serial number {leaf.SerialNumber}, nothing to change" : $"will re-import certificate {existing.CertificateArn} (serial {existing.Serial ?? "unknown"}) with the new certificate (serial {(leaf?.SerialNumber ?? "none issued yet")})") : "no existing certificate to re-import, will import a new certificate tagged " + ManagedCertificateTag + "=" + managedCert.Id);

                        // Preview reports whether anything would change, without changing anything in ACM.
                        if (!apply)
                        {
                            // Preview stops here with a success result describing what a
                            // deployment would do, after the sign-in, lookup and key type check
                            // have all run.
                            var message = new StringBuilder($"Connected to AWS Certificate Manager in {region}. ");

                            if (sameSerial)
                            {
                                message.Append($"Certificate {existing.CertificateArn} is already this certificate, so deploying would change nothing.");
                            }
                            else
                            {
                                message.Append(cert == null ? "No certificate has been issued yet. Deploying would " : "Would ");
                                message.Append(existing != null
                                    ? $"re-import certificate {existing.CertificateArn} ({existing.DomainName}), keeping its ARN{usedBy}."
                                    : "import the certificate as a new ACM certificate, tagged so that renewals re-import it under the same ARN.");
                            }

                            results.Add(new ActionResult(message.ToString(), true));
                            return results;
                        }

                        // Deploying an unchanged certificate again makes no import call.
                        if (sameSerial)
                        {
                            results.Add(new ActionResult($"AWS Certificate Manager: certificate {existing.CertificateArn} is already up to date.", true));
                            return results;
                        }

                        // Each PEM is sent as a stream of ASCII bytes. RSA keys are converted to
                        // PKCS#8 by PrivateKeyPem. The intermediates are joined in their listed
                        // order into one chain, which is left out when there are none.
                        var import = new ImportCertificateRequest
                        {
                            Certificate = Pem(cert.CertPem),
                            PrivateKey = Pem(PrivateKeyPem(cert.KeyPem)),
                            CertificateChain = cert.Intermediates.Any() ? Pem(string.Concat(cert.Intermediates.Select(i => i.Pem))) : null
                        };

                        // Setting CertificateArn makes ACM replace that certificate in place. Only
                        // a new import gets the managed certificate tag, which FindByTag relies on
                        // at later renewals.
                        if (existing != null)
                        {
                            import.CertificateArn = existing.CertificateArn;
                        }
                        else
                        {
                            import.Tags = new List<Tag> { new Tag { Key = ManagedCertificateTag, Value = managedCert.Id } };
                        }

                        log?.Information(existing != null ? $"{LogPrefix}: re-importing certificate {existing.CertificateArn}" : $"{LogPrefix}: importing a new certificate in {region}");
                        log?.Debug("{Prefix}: importing certificate with {Intermediates} intermediate certificates, key algorithm {KeyAlgorithm:l}{Tag:l}", LogPrefix, cert.Intermediates.Count, keyAlgorithm, existing == null ? ", tagged " + ManagedCertificateTag + "=" + managedCert.Id : "");

                        // The ARN in the response is the one reported to the user, and for a new
                        // import it is the first place the ARN is known.
                        var response = await client.ImportCertificateAsync(import, cancellationToken);

                        log?.Debug("{Prefix}: import returned certificate ARN {Arn:l}", LogPrefix, response.CertificateArn);
                        results.Add(new ActionResult(existing != null
                            ? $"AWS Certificate Manager: re-imported certificate {response.CertificateArn}{usedBy}."
                            : $"AWS Certificate Manager: imported the certificate as {response.CertificateArn}. Select it where it should be used, for example on a load balancer listener or CloudFront distribution. Later renewals re-import it under the same ARN.", true));

                        return results;
                    }
                }
                catch (AmazonServiceException exp)
                {
                    // Errors returned by the ACM service are described with the permissions list,
                    // so the message can point at the actions involved.
                    Aws.LogError(log, LogPrefix, exp);
                    results.Add(new ActionResult("AWS Certificate Manager: " + Aws.DescribeError(exp, Permissions), false));
                    return results;
                }
                catch (Exception exp) when (exp is AmazonClientException || exp is HttpRequestException)
                {
                    // Client-side and HTTP failures are reported as being unable to reach ACM in
                    // the region.
                    Aws.LogError(log, LogPrefix, exp);
                    results.Add(new ActionResult($"AWS Certificate Manager: could not connect to ACM in {region}: {exp.Message}", false));
                    return results;
                }
                catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested)
                {
                    // A TaskCanceledException while the task's own token isn't cancelled is
                    // treated as a timeout. A requested cancellation isn't caught here and
                    // propagates to the caller.
                    log?.Debug("{Prefix}: request to ACM in {Region:l} timed out", LogPrefix, region);
                    results.Add(new ActionResult($"AWS Certificate Manager: request to ACM in {region} timed out.", false));
                    return results;
                }
            }
            finally
            {
                // Runs after every return above, so the parsed certificate is released on success,
                // on failure and on exceptions.
                leaf?.Dispose();
            }
        }

        /// <summary>
        /// Returns null only when ACM reports the ARN as not found; other errors propagate to the
        /// catch blocks in Deploy.
        /// </summary>
        private static async Task<CertificateDetail> Describe(AmazonCertificateManagerClient client, string arn, CancellationToken cancellationToken)
        {
            try
            {
                var response = await client.DescribeCertificateAsync(new DescribeCertificateRequest { CertificateArn = arn }, cancellationToken);
                return response.Certificate;
            }
            catch (ResourceNotFoundException)
            {
                return null;
            }
        }

        /// <summary>
        /// The most recently imported certificate which is tagged with this managed certificate and which shares any of our domain names.
        /// </summary>
        private static async Task<string> FindByTag(AmazonCertificateManagerClient client, string managedCertificateId, HashSet<string> domains, ILog log, CancellationToken cancellationToken)
        {
            var candidates = new List<CertificateSummary>();
            var listed = 0;

            string nextToken = null;

            log?.Debug("{Prefix}: looking for an imported certificate tagged {Tag:l}={ManagedCertificateId:l}, among those for {Domains:l}", LogPrefix, ManagedCertificateTag, managedCertificateId, string.Join(", ", domains));

            // Pages through every certificate in the region until no next token is returned. It
            // collects imported ones whose domain name or any subject alternative name is in
            // domains, a set that ignores case.
            do
            {
                var request = new ListCertificatesRequest
                {
                    Includes = new Filters { KeyTypes = AllKeyTypes },
                    NextToken = nextToken
                };

                var response = await client.ListCertificatesAsync(request, cancellationToken);

                candidates.AddRange((response.CertificateSummaryList ?? new List<CertificateSummary>())
                    .Where(c => c.Type == CertificateType.IMPORTED)
                    .Where(c => domains.Contains(c.DomainName ?? "") || (c.SubjectAlternativeNameSummaries ?? new List<string>()).Any(domains.Contains)));

                // Counts every summary seen, before filtering, only for the log line below.
                listed += response.CertificateSummaryList?.Count ?? 0;
                nextToken = response.NextToken;
            }
            while (!string.IsNullOrEmpty(nextToken));

            log?.Debug("{Prefix}: {Listed} certificates in the region, {Count} imported ones sharing a domain name: {Candidates:l}", LogPrefix, listed, candidates.Count, candidates.Count == 0 ? "none" : string.Join(", ", candidates.Select(c => c.CertificateArn + " (" + c.DomainName + ")")));

            var tagged = new List<CertificateSummary>();

            foreach (var candidate in candidates)
            {
                // Tags are fetched one certificate at a time, so filtering by domain first limits
                // these calls to certificates that could match.
                var tagsResponse = await client.ListTagsForCertificateAsync(new ListTagsForCertificateRequest { CertificateArn = candidate.CertificateArn }, cancellationToken);
                var tagValue = tagsResponse.Tags?.FirstOrDefault(t => t.Key == ManagedCertificateTag)?.Value;
                log?.Debug("{Prefix}: certificate {Arn:l} {Tag:l} tag: {Owner:l}", LogPrefix, candidate.CertificateArn, ManagedCertificateTag, tagValue ?? "(none)");

                // A candidate counts only when its tag value equals this managed certificate's id
                // exactly; a certificate tagged for another managed certificate with the same
                // domains is skipped.
                if (tagsResponse.Tags?.Any(t => t.Key == ManagedCertificateTag && t.Value == managedCertificateId) == true)
                {
                    tagged.Add(candidate);
                }
            }

            if (tagged.Count > 1)
            {
                log?.Warning($"AWS Certificate Manager: {tagged.Count} certificates are tagged with this managed certificate, using the most recently imported one. Set the Certificate ARN to choose which one is re-imported.");
            }

            // A certificate without ImportedAt sorts as DateTime.MinValue, that is, last. When
            // none is tagged, the result is null.
            var found = tagged.OrderByDescending(c => c.ImportedAt ?? DateTime.MinValue).FirstOrDefault()?.CertificateArn;

            log?.Debug("{Prefix}: {Found:l}", LogPrefix, found == null ? "no certificate is tagged with this managed certificate" : "using tagged certificate " + found);

            return found;
        }

        private static void LogExisting(ILog log, string arn, CertificateDetail existing)
        {
            if (existing == null)
            {
                log?.Debug("{Prefix}: certificate {Arn:l} not found", LogPrefix, arn);
            }
            else
            {
                log?.Debug("{Prefix}: found certificate {Arn:l}: type {Type:l}, status {Status:l}, domain {Domain:l}, key algorithm {KeyAlgorithm:l}, serial {Serial:l}, expires {NotAfter:u}, in use by {InUseCount}: {InUseBy:l}", LogPrefix, existing.CertificateArn, existing.Type?.Value, existing.Status?.Value, existing.DomainName, existing.KeyAlgorithm?.Value, existing.Serial, existing.NotAfter, existing.InUseBy?.Count ?? 0, existing.InUseBy?.Count > 0 ? string.Join(", ", existing.InUseBy) : "none");
            }
        }

        /// <summary>
        /// The common name and any subject alternative names of the certificate being deployed, used to find the certificate being replaced.
        /// Falls back to the managed certificate's domains when no certificate has been issued yet.
        /// </summary>
        private static HashSet<string> DomainNames(X509Certificate2 leaf, ManagedCertificate managedCert)
        {
            // Case-insensitive, so the Contains checks in FindByTag match domain names regardless
            // of case.
            var domains = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            if (leaf != null)
            {
                // SimpleName gives the subject's common name, which is skipped when empty. The DNS
                // names from each subject alternative name extension are added after it.
                var commonName = leaf.GetNameInfo(X509NameType.SimpleName, false);
                if (!String.IsNullOrEmpty(commonName))
                {
                    domains.Add(commonName);
                }

                foreach (var san in leaf.Extensions.OfType<X509SubjectAlternativeNameExtension>())
                {
                    domains.UnionWith(san.EnumerateDnsNames());
                }
            }
            else
            {
                // Before the first issue there is no leaf, so the managed certificate's own
                // domains are searched instead.
                domains.UnionWith(managedCert.GetCertificateDomains());
            }

            return domains;
        }

        /// <summary>
        /// The ACM key algorithm of the certificate's public key, or null if ACM doesn't support the key type.
        /// </summary>
        private static string? KeyAlgorithmOf(X509Certificate2 cert)
        {
            // Each public key accessor returns null for a key of another type, so RSA is tried
            // first, then ECDSA. The key objects are disposed after reading.
            using (var rsa = cert.GetRSAPublicKey())
            {
                if (rsa != null)
                {
                    // Only these four RSA sizes map to an ACM key algorithm. For example, a
                    // 2048-bit key gives RSA_2048, while an 8192-bit key gives null and Deploy
                    // rejects the certificate.
                    return rsa.KeySize switch
                    {
                        1024 => KeyAlgorithm.RSA_1024,
                        2048 => KeyAlgorithm.RSA_2048,
                        3072 => KeyAlgorithm.RSA_3072,
                        4096 => KeyAlgorithm.RSA_4096,
                        _ => null
                    };
                }
            }

            using (var ecDsa = cert.GetECDsaPublicKey())
            {
                if (ecDsa != null)
                {
                    // The curve's OID is mapped to the ACM EC names; any other curve gives null.
                    return ecDsa.ExportParameters(false).Curve.Oid.Value switch
                    {
                        "1.2.840.10045.3.1.7" => KeyAlgorithm.EC_prime256v1,
                        "1.3.132.0.34" => KeyAlgorithm.EC_secp384r1,
                        "1.3.132.0.35" => KeyAlgorithm.EC_secp521r1,
                        _ => null
                    };
                }
            }

            // Edwards curves, and anything else, aren't supported by ACM.
            return null;
        }

        /// <summary>
        /// Normalises first, so RSA-2048 and RSA_2048 both give "RSA 2048", and EC-prime256v1 gives
        /// "EC P-256". Null stays null.
        /// </summary>
        private static string DisplayName(string keyAlgorithm)
        {
            var normalised = NormaliseKeyAlgorithm(keyAlgorithm);
            return normalised switch
            {
                "EC_prime256v1" => "EC P-256",
                "EC_secp384r1" => "EC P-384",
                "EC_secp521r1" => "EC P-521",
                _ => normalised?.Replace('_', ' ')
            };
        }

        /// <summary>
        /// The ACM constants use underscores, while the console shows these with dashes, e.g. RSA_2048 and RSA-2048, EC_prime256v1 and EC-prime256v1.
        /// </summary>
        internal static bool SameKeyAlgorithm(string a, string b)
            => string.Equals(NormaliseKeyAlgorithm(a), NormaliseKeyAlgorithm(b), StringComparison.OrdinalIgnoreCase);

        private static string NormaliseKeyAlgorithm(string keyAlgorithm)
            => keyAlgorithm?.Replace('-', '_');

        /// <summary>
        /// ACM serial numbers are lowercase hex separated with colons, e.g. ab:cd:12:ef.
        /// Syvivel uses the same number in hex, but may drop leading zeros.
        /// </summary>
        private static bool SameSerial(string acmSerial, string serialNumber)
            => !string.IsNullOrEmpty(acmSerial) && string.Equals(acmSerial.Replace(":", "").TrimStart('0'), serialNumber.TrimStart('0'), StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Suffix for the result messages: empty for no resources, singular for one, and the count
        /// otherwise; for example, 3 gives "the 3 AWS resources".
        /// </summary>
        private static string UsedBy(CertificateDetail detail)
            => (detail.InUseBy?.Count ?? 0) switch
            {
                0 => "",
                1 => ", so the AWS resource using it picks up the renewed certificate",
                var n => $", so the {n} AWS resources using it pick up the renewed certificate"
            };

        /// <summary>
        /// ACM accepts an unencrypted PKCS#8 PEM private key. Syvivel produces PKCS#1 ("BEGIN RSA PRIVATE KEY") ones for RSA.
        /// </summary>
        private static string PrivateKeyPem(string keyPem)
        {
            // Anything other than a PKCS#1 RSA key, such as a PKCS#8 or EC key, is passed through
            // unchanged.
            if (!keyPem.Contains("BEGIN RSA PRIVATE KEY"))
            {
                return keyPem;
            }

            using (var rsa = RSA.Create())
            {
                // Reading the PKCS#1 PEM and exporting it as PKCS#8 keeps the same key, still as
                // unencrypted PEM.
                rsa.ImportFromPem(keyPem);
                return rsa.ExportPkcs8PrivateKeyPem();
            }
        }

        /// <summary>
        /// The import request takes certificate, key and chain as streams; each call creates a new
        /// stream over the PEM's ASCII bytes.
        /// </summary>
        private static MemoryStream Pem(string pem) => new MemoryStream(Encoding.ASCII.GetBytes(pem));

        private static Settings GetSettings(DeploymentTaskExecutionParams execParams)
        {
            var parameters = execParams.Settings.Parameters;

            // Finds a parameter by key and trims it, returning null when it is missing or blank,
            // so callers only need null checks.
            string value(string key)
            {
                var text = parameters.FirstOrDefault(c => c.Key == key)?.Value?.Trim();
                return text?.Length > 0 ? text : null;
            }

            var endpointText = value("acm_endpoint");

            // Only the region is lower-cased, which lets Validate compare it with the lowercase
            // region captured from the ARN. The ARN is kept as entered.
            return new Settings(
                RegionSetting: value("region")?.ToLowerInvariant(),
                Arn: value("certificate_arn"),
                EndpointText: endpointText,
                Endpoint: Aws.ParseEndpoint(endpointText));
        }

        /// <summary>
        /// Built on each call of GetSettings; Region is derived again on each read.
        /// </summary>
        private sealed record Settings(string RegionSetting, string Arn, string EndpointText, Uri Endpoint)
        {
            /// <summary>
            /// The region to connect to: the 'AWS Region' setting if set, otherwise the region of the certificate ARN.
            /// </summary>
            public string Region
            {
                get
                {
                    // Validate rejects a region setting that differs from the ARN's region, so
                    // after validation both sources agree.
                    if (RegionSetting != null)
                    {
                        return RegionSetting;
                    }

                    if (Arn != null)
                    {
                        var match = ValidArn.Match(Arn);
                        // An ARN that doesn't match ValidArn yields no region; Validate reports
                        // that case before Deploy runs.
                        return match?.Success == true ? match.Groups[1].Value : null;
                    }

                    return null;
                }
            }
        }
    }
}
