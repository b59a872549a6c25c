namespace Peldera.Infra;

/// <summary>
/// An S3-compatible server (MinIO) that storage clients talk to instead of AWS S3. Left unset, the
/// clients use AWS itself.
/// </summary>
public interface IMinioStorageConfiguration
{
    [ConfigurationOptions(AllowDefault = true)]
    string MinioServiceUrl { get; }
}
