/*
 * Adapts an S3 client to the distributed storage client interface, configured through one
 * interface that combines the S3, Minio and remote-storage settings and adds a bucket name.
 */
using System.Threading;
using Peldera.AwsInfra;
using Peldera.Infra;

namespace Peldera.Distributed.Redis.Storage;

public sealed class DistributedS3Client : S3Client, IDistributedStorageServiceClient
{
    /// <summary>
    /// The cancellation token is optional and goes to the base constructor as given.
    /// </summary>
    public DistributedS3Client(IS3DistributedConfigProxy remoteStorageServiceClientConfiguration, CancellationToken cancellationToken=default)
        : base(remoteStorageServiceClientConfiguration, null, cancellationToken)
    {
    }
}

public interface IS3DistributedConfigProxy : IS3ClientConfiguration, IMinioStorageConfiguration, IRemoteStorageServiceClientConfiguration
{
    [ConfigurationOptions(Alias = "RedisSharedS3Bucket")]
    string BucketName { get; }
}
