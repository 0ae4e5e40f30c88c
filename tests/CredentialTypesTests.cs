using Syvivel.Providers.DeploymentTasks;
using Xunit;

namespace Syvivel.Tests
{
    public class CredentialTypesTests
    {
        [Fact]
        public void GetAll_ListsTheFiveKindsInOrderWithTheirKeys()
        {
            var kinds = CredentialTypes.GetAll();

            string Describe(string id) => string.Join(",", kinds.Single(k => k.Id == id).ProviderParameters.Select(p => p.Key + (p.IsRequired ? "*" : "")));

            Assert.Equal(new[] { CredentialTypes.KempLoadMaster, CredentialTypes.AwsAccessKey, CredentialTypes.KubernetesToken, CredentialTypes.GoogleServiceAccountKey, CredentialTypes.ConjurApiKey }, kinds.Select(k => k.Id));
            Assert.Equal("api_key,username,password", Describe(CredentialTypes.KempLoadMaster));
            Assert.Equal("accesskey*,secretaccesskey*,useassumerole,rolearn,rolesessionname,externalid", Describe(CredentialTypes.AwsAccessKey));
            Assert.Equal("server*,token*,ca_data,allow_invalid_tls", Describe(CredentialTypes.KubernetesToken));
            Assert.Equal("service_account_key*", Describe(CredentialTypes.GoogleServiceAccountKey));
            Assert.Equal("url*,account*,login*,api_key*,ca_data,allow_invalid_tls", Describe(CredentialTypes.ConjurApiKey));
        }
    }
}
