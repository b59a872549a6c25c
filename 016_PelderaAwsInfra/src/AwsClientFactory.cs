using Amazon;
using Amazon.Runtime;
using Amazon.S3;
using Amazon.SecurityToken;
using Peldera.Infra;

namespace Peldera.AwsInfra;

/// <summary>
/// Builds the SDK clients. Whatever is not given here (endpoint, region, credentials) comes from
/// the SDK's own settings, e.g. AWS_ENDPOINT_URL to send every client to another server.
/// </summary>
public static class AwsClientFactory
{
    /// <summary>
    /// Null credentials leave them to the SDK's default chain (environment, profile, instance
    /// profile).
    /// </summary>
    public static AmazonSecurityTokenServiceClient AmazonSecurityTokenServiceClient(RegionEndpoint region,
        AWSCredentials credentials)
    {
        return credentials == null
            ? new AmazonSecurityTokenServiceClient(region)
            : new AmazonSecurityTokenServiceClient(credentials, region);
    }

    /// <summary>
    /// A configuration that is also an IMinioStorageConfiguration naming a server sends the
    /// requests there, addressing buckets by path as MinIO expects.
    /// </summary>
    public static AmazonS3Client AmazonS3Client(IS3ClientConfiguration configuration)
    {
        var config = new AmazonS3Config();
        var serviceUrl = (configuration as IMinioStorageConfiguration)?.MinioServiceUrl;
        if (!serviceUrl.IsNullOrEmpty())
        {
            config.ServiceURL = serviceUrl;
            config.ForcePathStyle = true;
        }

        return new AmazonS3Client(config);
    }
}
