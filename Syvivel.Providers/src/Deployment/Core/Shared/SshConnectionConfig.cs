using Syvivel.Models.Config;
using Syvivel.Providers.DeploymentTasks;
using Syvivel.Shared.Core.Utils.PKI;
using Renci.SshNet;
using Renci.SshNet.Common;

namespace Syvivel.Providers.Deployment.Core.Shared
{
    /// <summary>
    /// SSH data shared by providers that deploy certificates to network devices:
    /// connection settings and the results of remote commands.
    /// </summary>
    public class SshConnectionConfig
    {
        public string Host { get; set; } = null!;
        /// <summary>
        /// Defaults to the standard SSH port 22.
        /// </summary>
        public int Port { get; set; } = 22;
        /// <summary>
        /// Host and Username are declared non-null but start as null until assigned.
        /// </summary>
        public string Username { get; set; } = null!;
        public string? Password { get; set; }
        public string? PrivateKeyPath { get; set; }
        public string? KeyPassphrase { get; set; }
    }

    public class CommandResult
    {
        public string Command { get; set; } = null!;
        public string Result { get; set; } = null!;
        public bool IsError { get; set; }
    }
}
