using System.Text.Json.Nodes;
using Amazon.CertificateManager;
using Amazon.CertificateManager.Model;
using Amazon.Runtime;
using Amazon.SecretsManager;
using Amazon.SecretsManager.Model;
using Syvivel.Providers.DeploymentTasks;
using Xunit;

namespace Syvivel.Tests
{
    public class AwsTests : IClassFixture<MotoServer>
    {
        private readonly MotoServer _moto;
        private readonly Dictionary<string, string> _key = new() { ["accesskey"] = "AKIATEST", ["secretaccesskey"] = "secret" };

        public AwsTests(MotoServer moto) => _moto = moto;

        private Dictionary<string, string> Acm(string region = "eu-west-1") => new() { ["region"] = region, ["acm_endpoint"] = _moto.Url };

        private Dictionary<string, string> Secrets(string secretId, bool includePfx = false) =>
            new() { ["region"] = "eu-west-1", ["secret_id"] = secretId, ["include_pfx"] = includePfx.ToString(), ["secretsmanager_endpoint"] = _moto.Url };

        private AmazonCertificateManagerClient AcmClient() =>
            new(new BasicAWSCredentials("AKIATEST", "secret"), new AmazonCertificateManagerConfig { ServiceURL = _moto.Url, AuthenticationRegion = "eu-west-1" });

        private async Task<JsonNode> SecretValue(string secretId)
        {
            using var client = new AmazonSecretsManagerClient(new BasicAWSCredentials("AKIATEST", "secret"), new AmazonSecretsManagerConfig { ServiceURL = _moto.Url, AuthenticationRegion = "eu-west-1" });
            return JsonNode.Parse((await client.GetSecretValueAsync(new GetSecretValueRequest { SecretId = secretId })).SecretString)!;
        }

        private static string Arn(string message) => System.Text.RegularExpressions.Regex.Match(message, @"arn:aws:acm:\S+?(?=[.\s]|$)").Value;

        [Fact]
        public async Task Acm_Deploy_ImportsTheCertificateTaggedWithTheManagedCertificate()
        {
            var log = new ListLog();
            var id = Guid.NewGuid().ToString();

            var results = await TestDeployment.Run(new AwsCertificateManager(), TestDeployment.MakePfx("acm1.example.com"), Acm(), _key, managedCertificateId: id, log: log);

            Assert.True(results.Single().IsSuccess, results.Single().Message);
            using var client = AcmClient();
            var tags = await client.ListTagsForCertificateAsync(new ListTagsForCertificateRequest { CertificateArn = Arn(results.Single().Message) });
            Assert.Contains(tags.Tags, t => t.Key == AwsCertificateManager.ManagedCertificateTag && t.Value == id);
            Assert.Contains(log.Lines, l => l.Contains("ImportCertificate") && l.Contains("returned HTTP"));
        }

        [Fact]
        public async Task Acm_Renewal_IsReimportedUnderTheArnFoundByTheTag()
        {
            var id = Guid.NewGuid().ToString();
            var first = await TestDeployment.Run(new AwsCertificateManager(), TestDeployment.MakePfx("acm2.example.com"), Acm(), _key, managedCertificateId: id);
            var renewed = TestDeployment.MakePfx("acm2.example.com");

            var second = await TestDeployment.Run(new AwsCertificateManager(), renewed, Acm(), _key, managedCertificateId: id);

            Assert.StartsWith("AWS Certificate Manager: re-imported certificate " + Arn(first.Single().Message), second.Single().Message);
            using var client = AcmClient();
            var detail = (await client.DescribeCertificateAsync(new DescribeCertificateRequest { CertificateArn = Arn(first.Single().Message) })).Certificate;
            using var leaf = TestDeployment.Leaf(renewed);
            Assert.Equal(leaf.NotAfter.ToUniversalTime(), detail.NotAfter!.Value, TimeSpan.FromSeconds(1));
        }

        [Fact]
        public async Task Acm_UnknownCertificateArn_IsReported()
        {
            var settings = Acm();
            settings["certificate_arn"] = "arn:aws:acm:eu-west-1:123456789012:certificate/00000000-0000-0000-0000-000000000000";

            var results = await TestDeployment.Run(new AwsCertificateManager(), TestDeployment.MakePfx("acm3.example.com"), settings, _key);

            Assert.Contains("there is no certificate arn:aws:acm:eu-west-1:123456789012:certificate/00000000", results.Single().Message);
        }

        [Fact]
        public async Task Acm_RegionNotMatchingTheArn_IsRefusedBeforeAnyCall()
        {
            var settings = Acm("us-east-1");
            settings["acm_endpoint"] = "http://127.0.0.1:9";
            settings["certificate_arn"] = "arn:aws:acm:eu-west-1:123456789012:certificate/abc";

            var results = await TestDeployment.Run(new AwsCertificateManager(), TestDeployment.MakePfx("acm4.example.com"), settings, _key);

            Assert.Contains("doesn't match the region of the Certificate ARN (eu-west-1)", Assert.Single(results).Message);
        }

        [Fact]
        public async Task SecretsManager_CreatesTheSecretThenAddsAVersionOnRenewal_AndLeavesAnUnchangedCertificateAlone()
        {
            var secretId = "tls/" + Guid.NewGuid();
            var pfx = TestDeployment.MakePfx("sm1.example.com");

            var created = await TestDeployment.Run(new AwsSecretsManager(), pfx, Secrets(secretId), _key);
            var again = await TestDeployment.Run(new AwsSecretsManager(), pfx, Secrets(secretId), _key);
            var renewed = TestDeployment.MakePfx("sm1.example.com");
            var added = await TestDeployment.Run(new AwsSecretsManager(), renewed, Secrets(secretId), _key);

            Assert.StartsWith("AWS Secrets Manager: created secret", created.Single().Message);
            Assert.EndsWith("is already up to date.", again.Single().Message);
            Assert.StartsWith("AWS Secrets Manager: added the certificate to secret", added.Single().Message);
            var value = await SecretValue(secretId);
            using var leaf = TestDeployment.Leaf(renewed);
            Assert.Equal(leaf.ExportCertificatePem() + "\n", (string)value["certificate"]);
            Assert.StartsWith("-----BEGIN PRIVATE KEY-----", (string)value["private_key"]);
            Assert.Equal((string)value["certificate"] + (string)value["chain"], (string)value["fullchain"]);
            Assert.Null(value["pfx"]);
        }

        [Fact]
        public async Task SecretsManager_IncludePfx_AddsThePfx()
        {
            var secretId = "tls/" + Guid.NewGuid();
            var pfx = TestDeployment.MakePfx("sm2.example.com");

            await TestDeployment.Run(new AwsSecretsManager(), pfx, Secrets(secretId, includePfx: true), _key);

            Assert.Equal(Convert.ToBase64String(File.ReadAllBytes(pfx)), (string)(await SecretValue(secretId))["pfx"]);
        }

        [Fact]
        public async Task SignIn_AssumesTheRole()
        {
            var log = new ListLog();
            var credentials = new Dictionary<string, string>(_key) { ["useassumerole"] = "true", ["rolearn"] = "arn:aws:iam::123456789012:role/deployer" };

            var results = await TestDeployment.Run(new AwsSecretsManager(), TestDeployment.MakePfx("sm3.example.com"), Secrets("tls/" + Guid.NewGuid()), credentials, log: log);

            Assert.True(results.Single().IsSuccess, results.Single().Message);
            Assert.Contains(log.Lines, l => l.Contains("acting as") && l.Contains("deployer"));
        }

        [Fact]
        public async Task MissingSecretAccessKeyOrRoleArn_IsRefusedBeforeAnyCall()
        {
            var settings = Secrets("tls/never");
            settings["secretsmanager_endpoint"] = "http://127.0.0.1:9";

            var results = await TestDeployment.Run(new AwsSecretsManager(), TestDeployment.MakePfx("sm4.example.com"), settings,
                new Dictionary<string, string> { ["accesskey"] = "AKIATEST", ["useassumerole"] = "true" });

            Assert.Equal(new[] { "The AWS credential's Secret Access Key is required.", "The AWS credential's Role ARN is required when Assume IAM role is enabled." }, results.Select(r => r.Message));
        }
    }
}
