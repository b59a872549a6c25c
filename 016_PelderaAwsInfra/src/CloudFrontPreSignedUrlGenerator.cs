using Amazon.CloudFront;
using CxSca.Storage.Abstractions;

namespace Peldera.AwsInfra;

/// <summary>
/// Signs download URLs of the CloudFront distribution with its key pair (canned policy); the URL
/// is computed locally, no request is made.
/// </summary>
public class CloudFrontPreSignedUrlGenerator : IPreSignedUrlGenerator
{
    private readonly IPresignedUrlGeneratorConfiguration _configuration;

    public CloudFrontPreSignedUrlGenerator(IPresignedUrlGeneratorConfiguration configuration)
    {
        _configuration = configuration;
    }

    public Task<Uri> GenerateDownloadUrlAsync(string path, TimeSpan validity)
    {
        var url = $"https://{_configuration.CloudFrontDomain}/{path.TrimStart('/')}";
        using var privateKey = File.OpenText(_configuration.CloudFrontPrivateKeyPath);
        var signedUrl = AmazonCloudFrontUrlSigner.GetCannedSignedURL(url, privateKey,
            _configuration.CloudFrontKeyPairId, DateTime.UtcNow.Add(validity));
        return Task.FromResult(new Uri(signedUrl));
    }
}
