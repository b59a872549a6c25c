namespace Peldera.AwsInfra;

/// <summary>
/// Settings shared by the clients that hand out pre-signed URLs; StorageRegistrar loads it from
/// the environment. None of its values is read yet.
/// </summary>
public interface IPresignedUrlGenerator
{
}
