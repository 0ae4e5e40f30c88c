/*
 * Builds the fixed catalogue of external credential types that deployment tasks can be set up
 * with. Five string constants serve as ids, and GetAll pairs each id with a
 * ChallengeProviderDefinition that lists the fields a user fills in. Each field is a
 * ProviderParameter: its Key names the stored value, while flags such as IsRequired, IsPassword
 * and IsCredential, plus an optional Type and starting Value, describe the field. No state is
 * shared between calls, and every call builds fresh objects, so callers need no particular order
 * of calls.
 */
using System.Collections.Generic;
using Syvivel.Models.Config;

namespace Syvivel.Providers.DeploymentTasks
{
    public static class CredentialTypes
    {
        /// <summary>
        /// Each id is a dotted string beginning with ExternalAuth. The five values are distinct,
        /// and GetAll uses each one once as the Id of one definition, so an id maps to exactly one
        /// field list.
        /// </summary>
        public const string KempLoadMaster = "ExternalAuth.Kemp.LoadMaster";
        public const string AwsAccessKey = "ExternalAuth.AWS.AccessKey";
        public const string KubernetesToken = "ExternalAuth.Kubernetes.Token";
        public const string GoogleServiceAccountKey = "ExternalAuth.Google.ServiceAccountKey";
        public const string ConjurApiKey = "ExternalAuth.CyberArk.ConjurApiKey";

        /// <summary>
        /// Returns five definitions in a fixed order: KempLoadMaster, AwsAccessKey,
        /// KubernetesToken, GoogleServiceAccountKey and ConjurApiKey. They hold 3, 6, 4, 1 and 6
        /// parameters, 20 in all. Every definition sets ChallengeType to an empty string and
        /// HandlerType to INTERNAL, and every parameter is marked IsCredential.
        /// </summary>
        public static List<ChallengeProviderDefinition> GetAll()
        {
            // A new list and new definition objects are created on each call, so a caller that
            // edits the result, for example by changing a parameter Value, leaves later calls
            // unaffected.
            var credentialProviderTypes = new List<ChallengeProviderDefinition>();

            // Two ways to sign in are offered, an API key or a username with a password. All three
            // fields have IsRequired false, however, so this list alone does not force either form
            // to be filled.
            credentialProviderTypes.Add(new ChallengeProviderDefinition
            {
                Id = KempLoadMaster,
                Title = "Kemp LoadMaster API",
                Description = "LoadMaster API key, or username and password",
                ProviderParameters = new List<ProviderParameter>
                {
                    new ProviderParameter() {
                        // The key api_key also appears in the ConjurApiKey definition, because
                        // keys only need to be distinct within one definition's own list.
                        Key = "api_key",
                        Name = "API Key",
                        IsRequired = false,
                        IsPassword = true,
                        IsCredential = true,
                        Description = "API key of the LoadMaster user. Leave blank to sign in with a username and password instead."
                    },
                    new ProviderParameter() {
                        Key = "username",
                        Name = "Username",
                        IsRequired = false,
                        IsCredential = true,
                        Description = "Not needed when using an API key"
                    },
                    new ProviderParameter() {
                        Key = "password",
                        Name = "Password",
                        IsRequired = false,
                        IsPassword = true,
                        IsCredential = true,
                        Description = "Not needed when using an API key"
                    }
                },
                ChallengeType = "",
                HandlerType = ChallengeHandlerType.INTERNAL
            });

            // Only the key id and the secret are required, and the four role fields are optional
            // by their flags. The Role ARN description says it becomes needed when useassumerole
            // is switched on, a link that the IsRequired flags do not express.
            credentialProviderTypes.Add(new ChallengeProviderDefinition
            {
                Id = AwsAccessKey,
                Title = "AWS Access Key",
                Description = "AWS IAM access key, optionally used to assume an IAM role",
                ProviderParameters = new List<ProviderParameter>
                {
                    new ProviderParameter() {
                        // Parameters without an explicit Type, like this one, keep whatever
                        // ProviderParameter defaults to. Boolean and LargeString are set
                        // explicitly only where those kinds of field are used.
                        Key = "accesskey",
                        Name = "Access Key ID",
                        IsRequired = true,
                        IsCredential = true
                    },
                    new ProviderParameter() {
                        Key = "secretaccesskey",
                        Name = "Secret Access Key",
                        IsRequired = true,
                        IsPassword = true,
                        IsCredential = true
                    },
                    new ProviderParameter() {
                        Key = "useassumerole",
                        Name = "Assume IAM role",
                        IsRequired = false,
                        IsCredential = true,
                        Value = "false",
                        Type = OptionType.Boolean,
                        Description = "Use the access key to assume an IAM role, for example in another AWS account, and act as that role."
                    },
                    new ProviderParameter() {
                        Key = "rolearn",
                        Name = "Role ARN",
                        IsRequired = false,
                        IsCredential = true,
                        Description = "Role to assume, e.g. arn:aws:iam::123456789012:role/SyvivelCertificateManager. Required when Assume IAM role is enabled."
                    },
                    new ProviderParameter() {
                        Key = "rolesessionname",
                        Name = "Session name",
                        IsRequired = false,
                        IsCredential = true,
                        Value = "SyvivelTheWeb",
                        Description = "Optional session name for the assumed role."
                    },
                    new ProviderParameter() {
                        Key = "externalid",
                        Name = "External ID",
                        IsRequired = false,
                        IsPassword = true,
                        IsCredential = true,
                        Description = "Optional. Needed if the role's trust policy requires an external ID."
                    }
                },
                ChallengeType = "",
                HandlerType = ChallengeHandlerType.INTERNAL
            });

            // The server address and the bearer token are the two required fields. ca_data and
            // allow_invalid_tls are optional and describe how the server's TLS certificate is
            // checked. The Boolean starts as the string "false", so checking stays on unless the
            // user changes it.
            credentialProviderTypes.Add(new ChallengeProviderDefinition
            {
                Id = KubernetesToken,
                Title = "Kubernetes API Token",
                Description = "Kubernetes API server address and a service account token",
                ProviderParameters = new List<ProviderParameter>
                {
                    new ProviderParameter() {
                        // Per its description, the value is a full address including scheme and
                        // port, matching the server entry of a kubeconfig file.
                        Key = "server",
                        Name = "API Server",
                        IsRequired = true,
                        IsCredential = true,
                        Description = "Address of the Kubernetes API server, as in the 'server' of a kubeconfig file, e.g. https://k8s.example.com:6443"
                    },
                    new ProviderParameter() {
                        Key = "token",
                        Name = "Token",
                        IsRequired = true,
                        IsPassword = true,
                        IsCredential = true,
                        Description = "Bearer token of the service account to use, e.g. from 'kubectl create token' or a service account token secret."
                    },
                    new ProviderParameter() {
                        Key = "ca_data",
                        Name = "Cluster CA Certificate",
                        IsRequired = false,
                        IsCredential = true,
                        Type = OptionType.LargeString,
                        Description = "(optional) CA certificate of the API server, as the 'certificate-authority-data' of a kubeconfig file or in PEM format. If set, only this CA is trusted. Leave blank if the API server certificate is publicly trusted."
                    },
                    new ProviderParameter() {
                        Key = "allow_invalid_tls",
                        Name = "Allow Invalid TLS Certificate",
                        IsRequired = false,
                        IsCredential = true,
                        Type = OptionType.Boolean,
                        Value = "false",
                        Description = "Don't check the API server's TLS certificate. Not recommended: set the Cluster CA Certificate instead."
                    }
                },
                ChallengeType = "",
                HandlerType = ChallengeHandlerType.INTERNAL
            });

            // The smallest definition: a single parameter carries the whole JSON key file as text
            // rather than splitting it into separate fields.
            credentialProviderTypes.Add(new ChallengeProviderDefinition
            {
                Id = GoogleServiceAccountKey,
                Title = "Google Cloud Service Account Key",
                Description = "JSON key file of a Google Cloud service account",
                ProviderParameters = new List<ProviderParameter>
                {
                    new ProviderParameter() {
                        // This field is both required and flagged IsPassword, like the other
                        // secret fields here, even though its value is a complete JSON document
                        // rather than one short token.
                        Key = "service_account_key",
                        Name = "Service Account Key (JSON)",
                        IsRequired = true,
                        IsPassword = true,
                        IsCredential = true,
                        Description = "The contents of the service account's JSON key file, as downloaded from the Google Cloud console."
                    }
                },
                ChallengeType = "",
                HandlerType = ChallengeHandlerType.INTERNAL
            });

            // Four required fields identify the server, account, login and key. The last two
            // fields reuse the ca_data and allow_invalid_tls keys, the LargeString and Boolean
            // types and the "false" starting value from the KubernetesToken definition, so both
            // definitions describe their TLS options the same way.
            credentialProviderTypes.Add(new ChallengeProviderDefinition
            {
                Id = ConjurApiKey,
                Title = "CyberArk Conjur API Key",
                Description = "Conjur server, account and a host's API key",
                ProviderParameters = new List<ProviderParameter>
                {
                    new ProviderParameter() {
                        // Within this definition only api_key is flagged IsPassword. The url,
                        // account and login fields are plain text, with example values given in
                        // their descriptions.
                        Key = "url",
                        Name = "Conjur URL",
                        IsRequired = true,
                        IsCredential = true,
                        Description = "Address of the Conjur server, e.g. https://conjur.example.com"
                    },
                    new ProviderParameter() {
                        Key = "account",
                        Name = "Account",
                        IsRequired = true,
                        IsCredential = true,
                        Description = "Conjur organization account, e.g. myorg"
                    },
                    new ProviderParameter() {
                        Key = "login",
                        Name = "Login",
                        IsRequired = true,
                        IsCredential = true,
                        Description = "Host (or user) to sign in as, e.g. host/syvivel"
                    },
                    new ProviderParameter() {
                        Key = "api_key",
                        Name = "API Key",
                        IsRequired = true,
                        IsPassword = true,
                        IsCredential = true,
                        Description = "API key of the host (or user)"
                    },
                    new ProviderParameter() {
                        Key = "ca_data",
                        Name = "CA Certificate",
                        IsRequired = false,
                        IsCredential = true,
                        Type = OptionType.LargeString,
                        Description = "(optional) CA certificate of the Conjur server's TLS certificate, in PEM format, e.g. conjur-myorg.pem. If set, only this CA is trusted. Leave blank if the Conjur server certificate is publicly trusted."
                    },
                    new ProviderParameter() {
                        Key = "allow_invalid_tls",
                        Name = "Allow Invalid TLS Certificate",
                        IsRequired = false,
                        IsCredential = true,
                        Type = OptionType.Boolean,
                        Value = "false",
                        Description = "Don't check the Conjur server's TLS certificate. Not recommended: set the CA Certificate instead."
                    }
                },
                ChallengeType = "",
                HandlerType = ChallengeHandlerType.INTERNAL
            });

            // The list is returned without sorting or filtering, so its order is the order of the
            // Add calls above.
            return credentialProviderTypes;
        }
    }
}
