using Syvivel.Models;
using Syvivel.Models.Config;
using Syvivel.Models.Providers;

namespace Syvivel.Providers.DeploymentTasks
{
    /// <summary>A deployment task the host runs after a certificate is issued.</summary>
    public interface IDeploymentTaskProvider
    {
        DeploymentProviderDefinition GetDefinition(DeploymentProviderDefinition currentDefinition = null);
        Task<List<ActionResult>> Execute(DeploymentTaskExecutionParams execParams);
        Task<List<ActionResult>> Validate(DeploymentTaskExecutionParams execParams);
    }

    /// <summary>What the host hands a deployment task for one run.</summary>
    public class DeploymentTaskExecutionParams
    {
        public DeploymentTaskConfig Settings { get; set; } = new DeploymentTaskConfig();

        /// <summary>The values of the task's credential, or null when it has none.</summary>
        public Dictionary<string, string> Credentials { get; set; }

        public ILog Log { get; set; }
        public CancellationToken CancellationToken { get; set; }
        public bool IsPreviewOnly { get; set; }

        /// <summary>What is deployed: the managed certificate.</summary>
        public object Subject { get; set; }
    }
}
