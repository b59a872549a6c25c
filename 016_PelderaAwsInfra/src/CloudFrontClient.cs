using Peldera.Logging.Abstractions.Interfaces;

namespace Peldera.AwsInfra;

/// <summary>
/// The CloudFront client that StorageRegistrar builds per resolve. Nothing in the project calls a
/// member of it yet, so it only keeps what it is given.
/// </summary>
public class CloudFrontClient
{
    private readonly IExtendedLogger _logger;
    private readonly IPresignedUrlGenerator _presignedUrlGenerator;
    private readonly ICloudFrontClientConfiguration _configuration;

    public CloudFrontClient(IExtendedLogger logger, IPresignedUrlGenerator presignedUrlGenerator,
        ICloudFrontClientConfiguration configuration)
    {
        _logger = logger;
        _presignedUrlGenerator = presignedUrlGenerator;
        _configuration = configuration;
    }
}
