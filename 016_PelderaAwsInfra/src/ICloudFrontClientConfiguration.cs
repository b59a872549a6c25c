namespace Peldera.AwsInfra;

/// <summary>
/// Settings of CloudFrontClient; StorageRegistrar loads it from the environment. None of its values
/// is read yet.
/// </summary>
public interface ICloudFrontClientConfiguration
{
}
