using System.Text;
using System.Text.Json.Nodes;
using Syvivel.Providers.DeploymentTasks;
using Syvivel.StandIns;
using Xunit;

namespace Syvivel.Tests
{
    public class GoogleCloudTests
    {
        private const string Project = "my-project-123456";
        private const string Email = "deployer@my-project-123456.iam.gserviceaccount.com";
        private const string CertificateName = "projects/my-project-123456/locations/global/certificates/www-example-com";
        private const string SecretName = "projects/my-project-123456/secrets/www-example-com-tls";

        private static async Task<(GoogleCloudStandIn Cloud, Microsoft.AspNetCore.Builder.WebApplication App, Dictionary<string, string> Credentials, string Endpoint)> Start()
        {
            var port = TestDeployment.FreePort();
            var (keyJson, publicKeyPem) = GoogleCloudStandIn.NewServiceAccountKey(Project, Email, $"http://127.0.0.1:{port}/token");
            var cloud = new GoogleCloudStandIn(Project, Email, publicKeyPem);
            var app = await cloud.Start(port);
            return (cloud, app, new Dictionary<string, string> { ["service_account_key"] = keyJson }, $"http://127.0.0.1:{port}");
        }

        private static Dictionary<string, string> CertificateSettings(string endpoint) => new() { ["certificate_id"] = "www-example-com", ["location"] = "global", ["api_endpoint"] = endpoint };

        private static Dictionary<string, string> SecretSettings(string endpoint) => new() { ["secret_id"] = "www-example-com-tls", ["api_endpoint"] = endpoint };

        private static string Chain(string pfx) =>
            string.Concat(System.Security.Cryptography.X509Certificates.X509CertificateLoader.LoadPkcs12Collection(File.ReadAllBytes(pfx), null).OrderBy(c => !c.HasPrivateKey).Select(c => c.ExportCertificatePem() + "\n"));

        [Fact]
        public async Task CertificateManager_CreatesTheSelfManagedCertificate()
        {
            var (cloud, app, credentials, endpoint) = await Start();
            await using var _ = app;
            var pfx = TestDeployment.MakePfx("www.example.com");

            var results = await TestDeployment.Run(new GoogleCertificateManager(), pfx, CertificateSettings(endpoint), credentials);

            Assert.StartsWith($"Google Certificate Manager: created certificate {CertificateName}.", Assert.Single(results).Message);
            var certificate = cloud.Certificates[CertificateName];
            Assert.Equal(Chain(pfx), (string)certificate["pemCertificate"]);
            Assert.Equal("managed-1", (string)certificate["labels"]![GoogleCertificateManager.ManagedCertificateLabel]);
        }

        [Fact]
        public async Task CertificateManager_RenewalUpdatesTheSameCertificate()
        {
            var (cloud, app, credentials, endpoint) = await Start();
            await using var _ = app;
            await TestDeployment.Run(new GoogleCertificateManager(), TestDeployment.MakePfx("www.example.com"), CertificateSettings(endpoint), credentials);
            var renewed = TestDeployment.MakePfx("www.example.com");

            var results = await TestDeployment.Run(new GoogleCertificateManager(), renewed, CertificateSettings(endpoint), credentials);

            Assert.Equal($"Google Certificate Manager: updated certificate {CertificateName}, so the load balancers using it pick up the renewed certificate.", Assert.Single(results).Message);
            Assert.Equal(Chain(renewed), (string)cloud.Certificates[CertificateName]["pemCertificate"]);
            Assert.Equal("managed-1", (string)cloud.Certificates[CertificateName]["labels"]![GoogleCertificateManager.ManagedCertificateLabel]);
        }

        [Fact]
        public async Task CertificateManager_CertificateOfAnotherOwnerIsRefused()
        {
            var (cloud, app, credentials, endpoint) = await Start();
            await using var _ = app;
            await TestDeployment.Run(new GoogleCertificateManager(), TestDeployment.MakePfx("www.example.com"), CertificateSettings(endpoint), credentials, managedCertificateId: "other");
            var before = (string)cloud.Certificates[CertificateName]["pemCertificate"];

            var results = await TestDeployment.Run(new GoogleCertificateManager(), TestDeployment.MakePfx("www.example.com"), CertificateSettings(endpoint), credentials);

            Assert.StartsWith($"Google Certificate Manager: certificate {CertificateName} holds the certificate of a different managed certificate", Assert.Single(results).Message);
            Assert.Equal(before, (string)cloud.Certificates[CertificateName]["pemCertificate"]);
        }

        [Fact]
        public async Task SecretManager_CreatesTheSecretWithTheCertificateJsonAsItsLatestVersion()
        {
            var (cloud, app, credentials, endpoint) = await Start();
            await using var _ = app;
            var pfx = TestDeployment.MakePfx("www.example.com");

            var results = await TestDeployment.Run(new GoogleSecretManager(), pfx, SecretSettings(endpoint), credentials);

            Assert.Equal($"Google Secret Manager: created secret and added the certificate as {SecretName}/versions/1, now the latest version.", Assert.Single(results).Message);
            var value = JsonNode.Parse(Encoding.UTF8.GetString(Assert.Single(cloud.Versions[SecretName]).Data))!;
            using var leaf = TestDeployment.Leaf(pfx);
            Assert.StartsWith(leaf.ExportCertificatePem(), (string)value["certificate"]);
            Assert.Equal(Chain(pfx), (string)value["fullchain"]);
            var annotations = cloud.Secrets[SecretName]["annotations"]!;
            Assert.Equal("managed-1", (string)annotations[GoogleSecretManager.ManagedCertificateAnnotation]);
            Assert.Equal($"{SecretName}/versions/1", (string)annotations[GoogleSecretManager.VersionAnnotation]);
        }

        [Fact]
        public async Task SecretManager_AddsAVersionOnlyWhenTheValueChanged()
        {
            var (cloud, app, credentials, endpoint) = await Start();
            await using var _ = app;
            var pfx = TestDeployment.MakePfx("www.example.com");
            await TestDeployment.Run(new GoogleSecretManager(), pfx, SecretSettings(endpoint), credentials);

            var same = await TestDeployment.Run(new GoogleSecretManager(), pfx, SecretSettings(endpoint), credentials);
            var renewed = await TestDeployment.Run(new GoogleSecretManager(), TestDeployment.MakePfx("www.example.com"), SecretSettings(endpoint), credentials);

            Assert.Equal($"Google Secret Manager: secret {SecretName} is already up to date.", Assert.Single(same).Message);
            Assert.Equal($"Google Secret Manager: added the certificate as {SecretName}/versions/2, now the latest version.", Assert.Single(renewed).Message);
            Assert.Equal(2, cloud.Versions[SecretName].Count);
        }

        [Fact]
        public async Task SecretManager_PreviewReportsAMissingPermission()
        {
            var (cloud, app, credentials, endpoint) = await Start();
            await using var _ = app;
            await TestDeployment.Run(new GoogleSecretManager(), TestDeployment.MakePfx("www.example.com"), SecretSettings(endpoint), credentials);
            cloud.SecretPermissions.Remove("secretmanager.versions.add");

            var results = await TestDeployment.Run(new GoogleSecretManager(), TestDeployment.MakePfx("www.example.com"), SecretSettings(endpoint), credentials, preview: true);

            Assert.Equal("Google Secret Manager: the service account doesn't have the secretmanager.versions.add permission for secret www-example-com-tls, which deploying needs.", Assert.Single(results, r => !r.IsSuccess).Message);
            Assert.Single(cloud.Versions[SecretName]);
        }

        [Fact]
        public async Task KeySignedByAnotherKey_IsRefusedAtSignIn()
        {
            var (cloud, app, credentials, endpoint) = await Start();
            await using var _ = app;
            credentials["service_account_key"] = GoogleCloudStandIn.NewServiceAccountKey(Project, Email, endpoint + "/token").KeyJson;

            var results = await TestDeployment.Run(new GoogleSecretManager(), TestDeployment.MakePfx("www.example.com"), SecretSettings(endpoint), credentials);

            Assert.StartsWith("Google Secret Manager: Google Cloud didn't accept the service account key (Invalid JWT Signature).", Assert.Single(results).Message);
            Assert.Empty(cloud.Secrets);
        }

        [Fact]
        public async Task ProjectIdNotOfGooglesForm_IsRefusedBeforeAnyCall()
        {
            var (cloud, app, credentials, endpoint) = await Start();
            await using var _ = app;
            var settings = CertificateSettings(endpoint);
            settings["project_id"] = "My_Project";

            var results = await TestDeployment.Run(new GoogleCertificateManager(), TestDeployment.MakePfx("www.example.com"), settings, credentials);

            Assert.Equal("Project ID 'My_Project' isn't a Google Cloud project ID, e.g. my-project-123456.", Assert.Single(results).Message);
            Assert.Equal(0, cloud.TokensIssued);
        }
    }
}
