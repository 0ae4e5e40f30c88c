/*
 * Shared AWS helpers for deployment tasks. GetAccessKey reads the credential's values into an
 * AccessKey. ValidateAccessKey and ValidateRegion add failing ActionResults to a caller's list
 * instead of throwing, so one check can report several problems. SignIn turns the key into
 * AWSCredentials, first assuming an IAM role through STS when that is enabled. Configure points a
 * client config at a region or a custom endpoint, and LogRequests hooks a client's events so each
 * call reaches the debug log. LogError and DescribeError turn exceptions into log lines and
 * user-facing messages.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Amazon;
using Amazon.Runtime;
using Amazon.SecurityToken;
using Amazon.SecurityToken.Model;
using Syvivel.Models.Config;
using Syvivel.Models.Providers;
using Syvivel.Providers.DeploymentTasks;

namespace Syvivel.Providers.Deployment.Core.Shared
{
    /// <summary>
    /// Signing in to AWS with the AWS access key credential (CredentialTypes.AwsAccessKey), and the
    /// client set up and error reporting the AWS deployment tasks share.
    /// </summary>
    public static class Aws
    {
        /// <summary>
        /// A lowercase prefix of two or more letters, one or more dash-separated word parts, then a
        /// one- or two-digit number. "eu-west-1" and "us-gov-west-1" match; "eu-west" and
        /// "EU-WEST-1" do not.
        /// </summary>
        private static readonly Regex RegionName = new(@"^[a-z]{2,}(-[a-z]+)+-[0-9]{1,2}$", RegexOptions.Compiled);

        /// <summary>The values of the AWS access key credential.</summary>
        public sealed record AccessKey(string AccessKeyId, string SecretAccessKey, bool UseAssumeRole, string RoleArn, string RoleSessionName, string ExternalId);

        public static AccessKey GetAccessKey(DeploymentTaskExecutionParams execParams)
        {
            // Missing, empty and whitespace-only values all become null, and a null Credentials
            // dictionary makes every value null. For example, " " gives null, while " abc " gives
            // "abc".
            string value(string key) => execParams.Credentials?.GetValueOrDefault(key)?.Trim() is { Length: > 0 } v ? v : null;

            // A value that does not parse, such as null or "yes", leaves the flag false.
            // bool.TryParse ignores case, so "True" and "true" both enable role assumption.
            bool.TryParse(value("useassumerole"), out var useAssumeRole);
            return new AccessKey(value("accesskey"), value("secretaccesskey"), useAssumeRole, value("rolearn"), value("rolesessionname"), value("externalid"));
        }

        public static void ValidateAccessKey(AccessKey key, List<ActionResult> results)
        {
            if (key.AccessKeyId == null)
            {
                results.Add(new ActionResult("The AWS credential's Access Key ID is required.", false));
            }

            if (key.SecretAccessKey == null)
            {
                results.Add(new ActionResult("The AWS credential's Secret Access Key is required.", false));
            }

            // The role ARN is only checked when role assumption is on; without it, the ARN is
            // ignored.
            if (key.UseAssumeRole && key.RoleArn == null)
            {
                results.Add(new ActionResult("The AWS credential's Role ARN is required when Assume IAM role is enabled.", false));
            }
        }

        public static void ValidateRegion(string region, List<ActionResult> results)
        {
            // A null region passes this check; only a region that is actually given must match the
            // pattern.
            if (region != null && !RegionName.IsMatch(region))
            {
                results.Add(new ActionResult($"AWS Region '{region}' isn't an AWS region name, e.g. eu-west-1.", false));
            }
        }

        /// <summary>A custom endpoint as a full URL, or null where it is blank or not one.</summary>
        public static Uri ParseEndpoint(string endpoint) =>
            Uri.TryCreate(endpoint?.Trim(), UriKind.Absolute, out var uri) && (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp) ? uri : null;

        /// <summary>The access key's credentials, or with Assume IAM role those of a session of the role.</summary>
        public static async Task<AWSCredentials> SignIn(AccessKey key, string region, CancellationToken cancellationToken, ILog log, string prefix)
        {
            // These base credentials are either returned directly or used only to call STS for the
            // role session.
            var credentials = new BasicAWSCredentials(key.AccessKeyId, key.SecretAccessKey);
            if (!key.UseAssumeRole)
            {
                log?.Debug("{Prefix}: signing in with access key {AccessKeyId:l}", prefix, key.AccessKeyId);
                return credentials;
            }

            log?.Debug("{Prefix}: assuming role {RoleArn:l} with access key {AccessKeyId:l}{ExternalId:l}", prefix, key.RoleArn, key.AccessKeyId, key.ExternalId != null ? ", with an external ID" : "");

            // The STS client uses the given region, or us-east-1 when the region is null. Its
            // requests are logged like any other client's, and the client is disposed when SignIn
            // returns.
            using var sts = LogRequests(new AmazonSecurityTokenServiceClient(credentials, new AmazonSecurityTokenServiceConfig { RegionEndpoint = RegionEndpoint.GetBySystemName(region ?? "us-east-1") }), log, prefix);
            // Without a configured session name, a fixed default name is sent.
            var session = await sts.AssumeRoleAsync(new AssumeRoleRequest
            {
                RoleArn = key.RoleArn,
                RoleSessionName = key.RoleSessionName ?? "SyvivelTheWeb",
                ExternalId = key.ExternalId
            }, cancellationToken);

            log?.Debug("{Prefix}: acting as {AssumedRole:l} until {Expiration:u}", prefix, session.AssumedRoleUser?.Arn, session.Credentials.Expiration);
            // The session's temporary credentials include its token. They are fixed values, and
            // nothing here renews them after the logged expiration.
            return new SessionAWSCredentials(session.Credentials.AccessKeyId, session.Credentials.SecretAccessKey, session.Credentials.SessionToken);
        }

        /// <summary>The config with its region, or for a custom endpoint its URL, signing for the region.</summary>
        public static T Configure<T>(T config, string region, Uri endpoint) where T : ClientConfig
        {
            // With a custom endpoint, requests go to its URL but are still signed for the given
            // region. Without one, the region name alone selects the endpoint.
            if (endpoint != null)
            {
                config.ServiceURL = endpoint.ToString();
                config.AuthenticationRegion = region;
            }
            else
            {
                config.RegionEndpoint = RegionEndpoint.GetBySystemName(region);
            }

            return config;
        }

        /// <summary>The same client, logging each request and response at Debug.</summary>
        public static T LogRequests<T>(T client, ILog log, string prefix) where T : AmazonServiceClient
        {
            // Without a log, no handlers are attached and the client is returned as it is.
            if (log == null)
            {
                return client;
            }

            client.BeforeRequestEvent += (_, e) =>
            {
                if (e is WebServiceRequestEventArgs request)
                {
                    // The operation name is taken from the request's type name with "Request"
                    // removed, so PutObjectRequest is logged as PutObject.
                    log.Debug("{Prefix}: {Operation:l} request to {Endpoint:l}", prefix, request.Request?.GetType().Name.Replace("Request", ""), request.Endpoint);
                }
            };
            client.AfterResponseEvent += (_, e) =>
            {
                if (e is WebServiceResponseEventArgs response)
                {
                    // The status is cast to a nullable int, so a missing response logs null
                    // instead of failing.
                    log.Debug("{Prefix}: {Operation:l} returned HTTP {Status}, request ID {RequestId:l}", prefix, response.Request?.GetType().Name.Replace("Request", ""), (int?)response.Response?.HttpStatusCode, response.Response?.ResponseMetadata?.RequestId);
                }
            };
            client.ExceptionEvent += (_, e) =>
            {
                if (e is WebServiceExceptionEventArgs failure)
                {
                    log.Debug("{Prefix}: {Operation:l} failed: {Error:l}", prefix, failure.Request?.GetType().Name.Replace("Request", ""), DebugLog.Describe(failure.Exception));
                }
            };

            return client;
        }

        public static void LogError(ILog log, string prefix, Exception exception)
        {
            // Service errors are logged with their code, HTTP status and request ID. Any other
            // exception is logged with its message chain.
            log?.Debug("{Prefix}: {Error:l}", prefix, exception is AmazonServiceException service
                ? $"{service.ErrorCode} (HTTP {(int)service.StatusCode}, request ID {service.RequestId}): {service.Message}"
                : DebugLog.Describe(exception));
        }

        /// <summary>The service's message; on access denied, which permissions are needed.</summary>
        public static string DescribeError(AmazonServiceException exception, string[] permissions)
        {
            // Falls back to the error code, then to an empty string. Trailing periods are trimmed
            // so the text appended below does not double them. For example, "The bucket does not
            // exist." with code NoSuchBucket gives "The bucket does not exist (NoSuchBucket)."
            var message = (exception.Message ?? exception.ErrorCode ?? "").TrimEnd('.');
            // Three AWS error codes count as access denied.
            var denied = exception.ErrorCode is "AccessDenied" or "AccessDeniedException" or "UnauthorizedOperation";

            // For example, a denial with permissions s3:PutObject and s3:GetObject produces
            // "access denied (msg). The access key, or the role it assumes, needs the
            // s3:PutObject, s3:GetObject permissions."
            return denied
                ? $"access denied ({message}). The access key, or the role it assumes, needs the {string.Join(", ", permissions)} permissions."
                : message + (exception.ErrorCode != null ? $" ({exception.ErrorCode})." : ".");
        }
    }
}
