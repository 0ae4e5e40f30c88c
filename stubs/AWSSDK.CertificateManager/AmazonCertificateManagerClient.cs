// Replacement for the AWSSDK.CertificateManager package (no registry here serves it): an ACM client
// on AWSSDK.Core's own pipeline (credentials, endpoint, SigV4 signing, retries, request events),
// speaking ACM's JSON protocol (POST /, X-Amz-Target: CertificateManager.<Operation>).
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Amazon.CertificateManager.Model;
using Amazon.Runtime;
using Amazon.Runtime.Credentials.Internal;
using Amazon.Runtime.Endpoints;
using Amazon.Runtime.Internal;
using Amazon.Runtime.Internal.Auth;
using Amazon.Runtime.Internal.Transform;

namespace Amazon.CertificateManager
{
    public class AmazonCertificateManagerConfig : ClientConfig
    {
        public AmazonCertificateManagerConfig()
            : base(new DefaultConfigurationProvider(new[] { new DefaultConfiguration { Name = DefaultConfigurationMode.Standard, RetryMode = RequestRetryMode.Standard } }))
        {
            ServiceId = "ACM";
            AuthenticationServiceName = "acm";
            EndpointProvider = new Endpoints();
        }

        public override string RegionEndpointServiceName => "acm";
        public override string ServiceVersion => "2015-12-08";
        public override string UserAgent => "aws-sdk-dotnet-acm-replacement";

        public override Endpoint DetermineServiceOperationEndpoint(ServiceOperationEndpointParameters parameters) =>
            EndpointProvider.ResolveEndpoint(Endpoints.Parameters(this));

        /// <summary>The custom endpoint (ServiceURL) where one is set, else ACM's endpoint of the region.</summary>
        internal sealed class Endpoints : IEndpointProvider
        {
            public static EndpointParameters Parameters(IClientConfig config)
            {
                var parameters = new EndpointParameters();
                parameters["Region"] = config.RegionEndpoint?.SystemName;
                parameters["Endpoint"] = config.ServiceURL;
                return parameters;
            }

            /// <summary>
            /// This stub always builds acm.&lt;region&gt;.amazonaws.com and ignores FIPS,
            /// dual-stack and other partitions, unlike the real endpoint rules.
            /// </summary>
            public Endpoint ResolveEndpoint(EndpointParameters parameters) =>
                parameters["Endpoint"] is string url
                    ? new Endpoint(url)
                    : new Endpoint($"https://acm.{parameters["Region"] ?? throw new AmazonClientException("No region is set for ACM.")}.amazonaws.com");
        }
    }

    /// <summary>
    /// This stub offers only four ACM operations; the real client also has others, such as
    /// RequestCertificate and DeleteCertificate.
    /// </summary>
    public class AmazonCertificateManagerClient : AmazonServiceClient
    {
        public AmazonCertificateManagerClient(AWSCredentials credentials, AmazonCertificateManagerConfig clientConfig) : base(credentials, clientConfig)
        {
        }

        protected override IServiceMetadata ServiceMetadata { get; } = new Metadata();

        protected override void CustomizeRuntimePipeline(RuntimePipeline pipeline)
        {
            pipeline.AddHandlerAfter<Marshaller>(new EndpointResolver());
            pipeline.AddHandlerAfter<Marshaller>(new AuthResolver());
        }

        public Task<ImportCertificateResponse> ImportCertificateAsync(ImportCertificateRequest request, CancellationToken cancellationToken = default) =>
            Call<ImportCertificateResponse>("ImportCertificate", request, new JsonObject
            {
                ["CertificateArn"] = request.CertificateArn,
                ["Certificate"] = Blob(request.Certificate),
                ["PrivateKey"] = Blob(request.PrivateKey),
                ["CertificateChain"] = Blob(request.CertificateChain),
                ["Tags"] = request.Tags == null ? null : new JsonArray(request.Tags.Select(t => (JsonNode)new JsonObject { ["Key"] = t.Key, ["Value"] = t.Value }).ToArray())
            }, json => new ImportCertificateResponse { CertificateArn = (string)json["CertificateArn"] }, cancellationToken);

        /// <summary>
        /// This stub reads only the listed fields; the real client also fills the others, such as
        /// NotBefore, Issuer and SubjectAlternativeNames.
        /// </summary>
        public Task<DescribeCertificateResponse> DescribeCertificateAsync(DescribeCertificateRequest request, CancellationToken cancellationToken = default) =>
            Call<DescribeCertificateResponse>("DescribeCertificate", request, new JsonObject { ["CertificateArn"] = request.CertificateArn },
                json => new DescribeCertificateResponse
                {
                    Certificate = json["Certificate"] is JsonObject c ? new CertificateDetail
                    {
                        CertificateArn = (string)c["CertificateArn"],
                        DomainName = (string)c["DomainName"],
                        Type = Constant<CertificateType>(c["Type"]),
                        Status = Constant<CertificateStatus>(c["Status"]),
                        KeyAlgorithm = Constant<KeyAlgorithm>(c["KeyAlgorithm"]),
                        Serial = (string)c["Serial"],
                        NotAfter = Date(c["NotAfter"]),
                        InUseBy = Strings(c["InUseBy"])
                    } : null
                }, cancellationToken);

        /// <summary>
        /// This stub sends only keyTypes and NextToken and reads five summary fields; the real
        /// client also sends other filters, statuses and MaxItems when they are set, and reads
        /// every summary field.
        /// </summary>
        public Task<ListCertificatesResponse> ListCertificatesAsync(ListCertificatesRequest request, CancellationToken cancellationToken = default) =>
            Call<ListCertificatesResponse>("ListCertificates", request, new JsonObject
            {
                ["Includes"] = request.Includes?.KeyTypes == null ? null : new JsonObject { ["keyTypes"] = new JsonArray(request.Includes.KeyTypes.Select(k => (JsonNode)k).ToArray()) },
                ["NextToken"] = request.NextToken
            }, json => new ListCertificatesResponse
            {
                NextToken = (string)json["NextToken"],
                CertificateSummaryList = (json["CertificateSummaryList"] as JsonArray ?? new JsonArray()).OfType<JsonObject>().Select(c => new CertificateSummary
                {
                    CertificateArn = (string)c["CertificateArn"],
                    DomainName = (string)c["DomainName"],
                    SubjectAlternativeNameSummaries = Strings(c["SubjectAlternativeNameSummaries"]),
                    Type = Constant<CertificateType>(c["Type"]),
                    ImportedAt = Date(c["ImportedAt"])
                }).ToList()
            }, cancellationToken);

        public Task<ListTagsForCertificateResponse> ListTagsForCertificateAsync(ListTagsForCertificateRequest request, CancellationToken cancellationToken = default) =>
            Call<ListTagsForCertificateResponse>("ListTagsForCertificate", request, new JsonObject { ["CertificateArn"] = request.CertificateArn },
                json => new ListTagsForCertificateResponse
                {
                    Tags = (json["Tags"] as JsonArray ?? new JsonArray()).OfType<JsonObject>().Select(t => new Tag { Key = (string)t["Key"], Value = (string)t["Value"] }).ToList()
                }, cancellationToken);

        private Task<T> Call<T>(string operation, AmazonWebServiceRequest request, JsonObject body, Func<JsonObject, T> read, CancellationToken cancellationToken)
            where T : AmazonWebServiceResponse, new()
        {
            // members left null are not sent
            foreach (var empty in body.Where(p => p.Value == null).Select(p => p.Key).ToList())
            {
                body.Remove(empty);
            }

            var options = new InvokeOptions
            {
                RequestMarshaller = new JsonMarshaller(operation, body),
                ResponseUnmarshaller = new JsonUnmarshaller(json => read(json))
            };

            return InvokeAsync<T>(request, options, cancellationToken);
        }

        private static string Blob(MemoryStream stream) => stream == null ? null : Convert.ToBase64String(stream.ToArray());

        private static T Constant<T>(JsonNode value) where T : ConstantClass =>
            value == null ? null : (T)Activator.CreateInstance(typeof(T), (string)value);

        private static DateTime? Date(JsonNode value) =>
            value == null ? null : DateTimeOffset.FromUnixTimeMilliseconds((long)((double)value * 1000)).UtcDateTime;

        private static List<string> Strings(JsonNode value) => (value as JsonArray)?.Select(v => (string)v).ToList();

        private sealed class Metadata : IServiceMetadata
        {
            public string ServiceId => "ACM";
            public IDictionary<string, string> OperationNameMapping { get; } = new Dictionary<string, string>();
        }

        private sealed class EndpointResolver : BaseEndpointResolver
        {
            protected override EndpointParameters MapEndpointsParameters(IRequestContext requestContext) =>
                AmazonCertificateManagerConfig.Endpoints.Parameters(requestContext.ClientConfig);
        }

        private sealed class AuthResolver : BaseAuthResolverHandler
        {
            protected override List<IAuthSchemeOption> ResolveAuthOptions(IExecutionContext executionContext) => AuthSchemeOption.DEFAULT_SIGV4;
        }

        private sealed class JsonMarshaller : IMarshaller<IRequest, AmazonWebServiceRequest>
        {
            private readonly string _operation;
            private readonly JsonObject _body;

            public JsonMarshaller(string operation, JsonObject body)
            {
                _operation = operation;
                _body = body;
            }

            public IRequest Marshall(AmazonWebServiceRequest input)
            {
                var request = new DefaultRequest(input, "Amazon.CertificateManager");
                request.Headers["X-Amz-Target"] = "CertificateManager." + _operation;
                request.Headers["Content-Type"] = "application/x-amz-json-1.1";
                request.HttpMethod = "POST";
                request.ResourcePath = "/";
                request.Content = Encoding.UTF8.GetBytes(_body.ToJsonString());
                return request;
            }
        }

        private sealed class JsonUnmarshaller : JsonResponseUnmarshaller
        {
            private readonly Func<JsonObject, AmazonWebServiceResponse> _read;

            public JsonUnmarshaller(Func<JsonObject, AmazonWebServiceResponse> read) => _read = read;

            public override AmazonWebServiceResponse Unmarshall(JsonUnmarshallerContext context) =>
                _read(Parse(context) ?? new JsonObject());

            public override AmazonServiceException UnmarshallException(JsonUnmarshallerContext context, Exception innerException, HttpStatusCode statusCode)
            {
                var body = Parse(context);
                // __type may carry a namespace before '#'
                var code = ((string)body?["__type"])?.Split('#').Last() ?? statusCode.ToString();
                var message = (string)(body?["message"] ?? body?["Message"]) ?? code;
                var requestId = context.ResponseData?.GetHeaderValue("x-amzn-RequestId");
                var type = (int)statusCode >= 500 ? ErrorType.Receiver : ErrorType.Sender;

                // This stub maps only ResourceNotFoundException to its own type; every other error
                // code becomes AmazonCertificateManagerException, whereas the real client has a
                // separate exception type for each modeled error.
                return code == "ResourceNotFoundException"
                    ? new ResourceNotFoundException(message, innerException, type, code, requestId, statusCode)
                    : new AmazonCertificateManagerException(message, innerException, type, code, requestId, statusCode);
            }

            private static JsonObject Parse(JsonUnmarshallerContext context)
            {
                using var reader = new StreamReader(context.Stream, Encoding.UTF8, false, 4096, leaveOpen: true);
                var text = reader.ReadToEnd();
                try
                {
                    return string.IsNullOrWhiteSpace(text) ? null : JsonNode.Parse(text) as JsonObject;
                }
                catch (JsonException)
                {
                    return null;
                }
            }
        }
    }
}
