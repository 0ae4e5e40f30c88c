using System.Text;
using System.Text.Json.Nodes;
using Syvivel.Providers.DeploymentTasks;
using Syvivel.StandIns;
using Xunit;

namespace Syvivel.Tests
{
    public class KubernetesSecretTests
    {
        private const string SecretPath = "/api/v1/namespaces/default/secrets/www-tls";
        private const string WebPath = "/apis/apps/v1/namespaces/default/deployments/web";

        private static async Task<(KubernetesStandIn Server, Microsoft.AspNetCore.Builder.WebApplication App, Dictionary<string, string> Credentials)> Start(IEnumerable<string> permissions = null)
        {
            var server = new KubernetesStandIn("token-1", permissions);
            var port = TestDeployment.FreePort();
            var caPem = Path.GetTempFileName();
            var app = await server.Start(port, caPem);
            return (server, app, new Dictionary<string, string> { ["server"] = $"https://127.0.0.1:{port}", ["token"] = "token-1", ["ca_data"] = File.ReadAllText(caPem) });
        }

        private static readonly Dictionary<string, string> Settings = new() { ["namespace"] = "default", ["secret_name"] = "www-tls", ["restart_workloads"] = "web" };

        private static int Generation(KubernetesStandIn server) => (int)server.Objects[WebPath]["metadata"]!["generation"]!;

        [Fact]
        public async Task Deploy_AppliesTheTlsSecretTrustingTheClusterCaAndRestartsTheWorkload()
        {
            var (server, app, credentials) = await Start();
            await using var _ = app;
            var pfx = TestDeployment.MakePfx("www.example.com");

            var results = await TestDeployment.Run(new KubernetesSecret(), pfx, Settings, credentials);

            Assert.Equal(new[] { "Kubernetes: created TLS secret default/www-tls.", "Kubernetes: restarted deployment/web." }, results.Select(r => r.Message));
            var secret = server.Objects[SecretPath];
            using var leaf = TestDeployment.Leaf(pfx);
            var tlsCrt = Encoding.ASCII.GetString(Convert.FromBase64String((string)secret["data"]!["tls.crt"]!));
            Assert.StartsWith(leaf.ExportCertificatePem(), tlsCrt);
            Assert.Equal(2, tlsCrt.Split("BEGIN CERTIFICATE").Length - 1);
            Assert.StartsWith("-----BEGIN PRIVATE KEY-----", Encoding.ASCII.GetString(Convert.FromBase64String((string)secret["data"]!["tls.key"]!)));
            var annotations = secret["metadata"]!["annotations"]!;
            Assert.Equal("managed-1", (string)annotations[KubernetesSecret.ManagedCertificateAnnotation]!);
            Assert.Equal(leaf.SerialNumber, (string)annotations[KubernetesSecret.SerialAnnotation]!);
            Assert.Equal(leaf.SerialNumber, (string)annotations[KubernetesSecret.RestartedSerialAnnotation]!);
            Assert.Equal(2, Generation(server));
        }

        [Fact]
        public async Task Renewal_UpdatesAndRestartsOnce_AndTheSameCertificateRestartsNothing()
        {
            var (server, app, credentials) = await Start();
            await using var _ = app;
            await TestDeployment.Run(new KubernetesSecret(), TestDeployment.MakePfx("www.example.com"), Settings, credentials);
            var renewed = TestDeployment.MakePfx("www.example.com");
            await Task.Delay(1100); // restartedAt is down to the second, and the same value rolls out nothing

            var results = await TestDeployment.Run(new KubernetesSecret(), renewed, Settings, credentials);
            var again = await TestDeployment.Run(new KubernetesSecret(), renewed, Settings, credentials);

            Assert.Equal(new[] { "Kubernetes: updated TLS secret default/www-tls.", "Kubernetes: restarted deployment/web." }, results.Select(r => r.Message));
            Assert.Equal("Kubernetes: secret default/www-tls is already up to date.", Assert.Single(again).Message);
            Assert.Equal(3, Generation(server));
            using var leaf = TestDeployment.Leaf(renewed);
            Assert.Equal(leaf.SerialNumber, (string)server.Objects[SecretPath]["metadata"]!["annotations"]![KubernetesSecret.RestartedSerialAnnotation]!);
        }

        [Fact]
        public async Task SecretOfCertManager_IsRefused()
        {
            var (server, app, credentials) = await Start();
            await using var _ = app;
            server.Objects[SecretPath] = new JsonObject
            {
                ["metadata"] = new JsonObject { ["name"] = "www-tls", ["annotations"] = new JsonObject { ["cert-manager.io/certificate-name"] = "www" } },
                ["type"] = "kubernetes.io/tls"
            };

            var results = await TestDeployment.Run(new KubernetesSecret(), TestDeployment.MakePfx("www.example.com"), Settings, credentials);

            Assert.StartsWith("Kubernetes: secret default/www-tls is managed by cert-manager (Certificate www)", Assert.Single(results).Message);
            Assert.Null(server.Objects[SecretPath]["data"]);
            Assert.Equal(1, Generation(server));
        }

        [Fact]
        public async Task Preview_ReportsAChangeTheTokenMayNotMake()
        {
            var (server, app, credentials) = await Start(KubernetesStandIn.AllPermissions.Where(p => p != "patch deployments"));
            await using var _ = app;

            var results = await TestDeployment.Run(new KubernetesSecret(), TestDeployment.MakePfx("www.example.com"), Settings, credentials, preview: true);

            Assert.Equal("Connected to the Kubernetes API server at " + credentials["server"] + "/. Would create TLS secret default/www-tls, then restart deployment/web.", results[0].Message);
            Assert.Equal("Kubernetes: the service account isn't allowed to patch deployment/web in namespace default, which deploying needs. Add the permission to its Role.", Assert.Single(results, r => !r.IsSuccess).Message);
            Assert.False(server.Objects.ContainsKey(SecretPath));
        }

        [Fact]
        public async Task AnotherCa_IsRefused()
        {
            var (server, app, credentials) = await Start();
            await using var _ = app;
            var (_, other, otherCredentials) = await Start();
            await using var __ = other;
            credentials["ca_data"] = otherCredentials["ca_data"];

            var results = await TestDeployment.Run(new KubernetesSecret(), TestDeployment.MakePfx("www.example.com"), Settings, credentials);

            Assert.StartsWith("Kubernetes: could not connect to the API server at https://127.0.0.1:", Assert.Single(results).Message);
            Assert.EndsWith("as its TLS certificate isn't trusted. Set the Cluster CA Certificate of the credential to the cluster's CA certificate.", results[0].Message);
            Assert.False(server.Objects.ContainsKey(SecretPath));
        }
    }
}
