/*
 * Holds the storage bucket name, also read under the RedisSharedS3Bucket alias, and a payload size
 * limit defaulting to 64000 bytes.
 */
using Peldera.Infra;

namespace Peldera.Distributed.Redis.Configuration;

public interface IRedisStorageConfiguration
{
    [ConfigurationOptions(Alias = "RedisSharedS3Bucket")]
    string BucketName { get; }

    [ConfigurationOptions(DefaultValue = 64000L)]
    long MaxPayloadSizeInBytes { get; }
}
