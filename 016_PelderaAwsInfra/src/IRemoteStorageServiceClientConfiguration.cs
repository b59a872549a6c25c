namespace Peldera.AwsInfra;

/// <summary>
/// Where a storage client keeps its objects.
/// </summary>
public interface IRemoteStorageServiceClientConfiguration
{
    string BucketName { get; }
}
