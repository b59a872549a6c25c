namespace Peldera.AwsInfra;

/// <summary>
/// Settings of the S3 clients. Region, credentials and endpoint come from the SDK's own settings
/// (AWS_REGION, AWS_ACCESS_KEY_ID, AWS_ENDPOINT_URL, ...) unless the configuration is also an
/// IMinioStorageConfiguration that names a server.
/// </summary>
public interface IS3ClientConfiguration : IRemoteStorageServiceClientConfiguration
{
}
