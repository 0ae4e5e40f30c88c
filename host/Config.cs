/*
 * Holds the plain data that the host and its providers pass to each other: step outcomes with an
 * optional typed value, the enums saying where a deployment task applies, and the definitions and
 * entered values of provider parameters. Nothing here checks its members; apart from the lists,
 * which start empty, strings and other members stay null or default until set.
 */
namespace Syvivel.Models.Config
{
    /// <summary>The outcome of one step, as the host shows it to the user.</summary>
    public class ActionResult
    {
        /// <summary>
        /// Leaves IsSuccess false, so an outcome built this way reads as a failure until it is set.
        /// </summary>
        public ActionResult()
        {
        }

        public ActionResult(string message, bool isSuccess)
        {
            Message = message;
            IsSuccess = isSuccess;
        }

        public bool IsSuccess { get; set; }
        /// <summary>
        /// Independent of IsSuccess; both may be true at once.
        /// </summary>
        public bool IsWarning { get; set; }
        public string Message { get; set; }
    }

    /// <summary>An outcome carrying a value.</summary>
    public class ActionResult<T> : ActionResult
    {
        public ActionResult()
        {
        }

        public ActionResult(string message, bool isSuccess) : base(message, isSuccess)
        {
        }

        /// <summary>
        /// Holds default(T) until set, for example null for a string or 0 for an int.
        /// </summary>
        public T Result { get; set; }
    }

    public enum OptionType
    {
        String,
        Boolean,
        LargeString
    }

    /// <summary>Where the host offers a deployment task.</summary>
    [Flags]
    public enum DeploymentProviderUsage
    {
        /// <summary>
        /// Each value is its own bit, so usages combine: DeploymentTask | PostRequest is 2 + 16 =
        /// 18, and HasFlag(PostRequest) on it is true.
        /// </summary>
        Deployment = 1,
        DeploymentTask = 2,
        Instance = 4,
        ManagementHub = 8,
        PostRequest = 16,
        PostRequestOnly = 32,
        PullDeployment = 64,
        System = 128
    }

    public enum DeploymentContextType
    {
        CertificateManager,
        ExternalCredential,
        Host,
        LocalServer,
        PrimaryCertificate,
        Standalone,
        SyvivelManager
    }

    public enum ChallengeHandlerType
    {
        INTERNAL
    }

    /// <summary>One setting or credential value a provider asks for.</summary>
    public class ProviderParameter
    {
        public string Key { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public bool IsRequired { get; set; }
        public bool IsCredential { get; set; }
        public bool IsPassword { get; set; }
        /// <summary>
        /// When unset this is String, the enum's first member.
        /// </summary>
        public OptionType Type { get; set; }
        /// <summary>
        /// Kept as text whatever the Type, so a Boolean parameter's value is a string that the
        /// reader has to parse.
        /// </summary>
        public string Value { get; set; }
    }

    public class DeploymentProviderDefinition
    {
        public string Id { get; set; }
        public string Title { get; set; }
        public string Description { get; set; }
        public string ProviderCategoryId { get; set; }
        public string Icon { get; set; }
        public bool IsExperimental { get; set; }
        public DeploymentProviderUsage UsageType { get; set; }
        /// <summary>
        /// DeploymentContextType is not a flags enum, so this holds one context; an unset
        /// definition reads as CertificateManager, whose value is 0.
        /// </summary>
        public DeploymentContextType SupportedContexts { get; set; }
        public string ExternalCredentialType { get; set; }
        public bool RequiresManagementHub { get; set; }
        /// <summary>
        /// Starts empty rather than null, so a definition without parameters can be enumerated
        /// safely.
        /// </summary>
        public List<ProviderParameter> ProviderParameters { get; set; } = new List<ProviderParameter>();
    }

    /// <summary>A kind of credential, with the values it holds.</summary>
    public class ChallengeProviderDefinition
    {
        public string Id { get; set; }
        public string Title { get; set; }
        public string Description { get; set; }
        public string ChallengeType { get; set; }
        public ChallengeHandlerType HandlerType { get; set; }
        public List<ProviderParameter> ProviderParameters { get; set; } = new List<ProviderParameter>();
    }

    /// <summary>A setting of a deployment task, as the user entered it.</summary>
    public class ProviderParameterSetting
    {
        public ProviderParameterSetting(string key, string value)
        {
            Key = key;
            Value = value;
        }

        public string Key { get; set; }
        public string Value { get; set; }
    }

    /// <summary>The settings of one deployment task.</summary>
    public class DeploymentTaskConfig
    {
        /// <summary>
        /// A list rather than a dictionary, so the same key may appear more than once; any code
        /// looking up a key decides which entry wins.
        /// </summary>
        public List<ProviderParameterSetting> Parameters { get; set; } = new List<ProviderParameterSetting>();
    }
}
