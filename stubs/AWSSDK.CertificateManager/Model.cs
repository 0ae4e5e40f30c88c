// Replacement for the AWSSDK.CertificateManager package (no registry here serves it): the request,
// response and value types of the ACM operations the AWS Certificate Manager task calls.
using Amazon.Runtime;

namespace Amazon.CertificateManager
{
    public class KeyAlgorithm : ConstantClass
    {
        public static readonly KeyAlgorithm RSA_1024 = new KeyAlgorithm("RSA_1024");
        public static readonly KeyAlgorithm RSA_2048 = new KeyAlgorithm("RSA_2048");
        public static readonly KeyAlgorithm RSA_3072 = new KeyAlgorithm("RSA_3072");
        public static readonly KeyAlgorithm RSA_4096 = new KeyAlgorithm("RSA_4096");
        public static readonly KeyAlgorithm EC_prime256v1 = new KeyAlgorithm("EC_prime256v1");
        public static readonly KeyAlgorithm EC_secp384r1 = new KeyAlgorithm("EC_secp384r1");
        public static readonly KeyAlgorithm EC_secp521r1 = new KeyAlgorithm("EC_secp521r1");

        public KeyAlgorithm(string value) : base(value)
        {
        }
    }

    public class CertificateType : ConstantClass
    {
        /// <summary>
        /// Only IMPORTED is defined in this stub, while the SDK's CertificateType also declares
        /// AMAZON_ISSUED and PRIVATE.
        /// </summary>
        public static readonly CertificateType IMPORTED = new CertificateType("IMPORTED");

        public CertificateType(string value) : base(value)
        {
        }
    }

    public class CertificateStatus : ConstantClass
    {
        /// <summary>
        /// This stub declares no status constants, unlike the SDK, which has ones such as ISSUED
        /// and EXPIRED, so a status here exists only as the string it was built from.
        /// </summary>
        public CertificateStatus(string value) : base(value)
        {
        }
    }

    public class AmazonCertificateManagerException : AmazonServiceException
    {
        public AmazonCertificateManagerException(string message, Exception innerException, ErrorType errorType, string errorCode, string requestId, System.Net.HttpStatusCode statusCode)
            : base(message, innerException, errorType, errorCode, requestId, statusCode)
        {
        }
    }
}

namespace Amazon.CertificateManager.Model
{
    public class ResourceNotFoundException : AmazonCertificateManagerException
    {
        public ResourceNotFoundException(string message, Exception innerException, ErrorType errorType, string errorCode, string requestId, System.Net.HttpStatusCode statusCode)
            : base(message, innerException, errorType, errorCode, requestId, statusCode)
        {
        }
    }

    public class Tag
    {
        public string Key { get; set; }
        public string Value { get; set; }
    }

    public class Filters
    {
        public List<string> KeyTypes { get; set; }
    }

    /// <summary>
    /// This stub keeps only a few of the SDK's CertificateDetail properties. Ones such as Issuer
    /// and SubjectAlternativeNames do not appear.
    /// </summary>
    public class CertificateDetail
    {
        public string CertificateArn { get; set; }
        public string DomainName { get; set; }
        public CertificateType Type { get; set; }
        public CertificateStatus Status { get; set; }
        public KeyAlgorithm KeyAlgorithm { get; set; }
        public string Serial { get; set; }
        public DateTime? NotAfter { get; set; }
        public List<string> InUseBy { get; set; }
    }

    public class CertificateSummary
    {
        public string CertificateArn { get; set; }
        public string DomainName { get; set; }
        public List<string> SubjectAlternativeNameSummaries { get; set; }
        public CertificateType Type { get; set; }
        public DateTime? ImportedAt { get; set; }
    }

    public class ImportCertificateRequest : AmazonWebServiceRequest
    {
        public string CertificateArn { get; set; }
        public MemoryStream Certificate { get; set; }
        public MemoryStream PrivateKey { get; set; }
        public MemoryStream CertificateChain { get; set; }
        public List<Tag> Tags { get; set; }
    }

    public class ImportCertificateResponse : AmazonWebServiceResponse
    {
        public string CertificateArn { get; set; }
    }

    public class DescribeCertificateRequest : AmazonWebServiceRequest
    {
        public string CertificateArn { get; set; }
    }

    public class DescribeCertificateResponse : AmazonWebServiceResponse
    {
        public CertificateDetail Certificate { get; set; }
    }

    public class ListCertificatesRequest : AmazonWebServiceRequest
    {
        public Filters Includes { get; set; }
        public string NextToken { get; set; }
    }

    public class ListCertificatesResponse : AmazonWebServiceResponse
    {
        public List<CertificateSummary> CertificateSummaryList { get; set; }
        public string NextToken { get; set; }
    }

    public class ListTagsForCertificateRequest : AmazonWebServiceRequest
    {
        public string CertificateArn { get; set; }
    }

    public class ListTagsForCertificateResponse : AmazonWebServiceResponse
    {
        public List<Tag> Tags { get; set; }
    }
}
