namespace Peldera.AwsInfra;

/// <summary>
/// The CloudFront distribution and key pair with which CloudFrontPreSignedUrlGenerator signs URLs.
/// </summary>
public interface IPresignedUrlGeneratorConfiguration
{
    /// <summary>
    /// Host of the distribution, e.g. d111111abcdef8.cloudfront.net.
    /// </summary>
    string CloudFrontDomain { get; }

    string CloudFrontKeyPairId { get; }

    /// <summary>
    /// PEM file holding the RSA private key of the key pair.
    /// </summary>
    string CloudFrontPrivateKeyPath { get; }
}
