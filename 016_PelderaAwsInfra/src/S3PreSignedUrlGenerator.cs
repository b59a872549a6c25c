using Amazon.S3;
using Amazon.S3.Model;
using CxSca.Storage.Abstractions;

namespace Peldera.AwsInfra;

/// <summary>
/// Signs S3 download URLs for objects of the configured bucket; the URL is computed locally, no
/// request is made.
/// </summary>
public class S3PreSignedUrlGenerator : IPreSignedUrlGenerator
{
    private readonly IAmazonS3 _client;
    private readonly string _bucketName;

    public S3PreSignedUrlGenerator(IS3ClientConfiguration configuration)
    {
        _client = AwsClientFactory.AmazonS3Client(configuration);
        _bucketName = configuration.BucketName;
    }

    public async Task<Uri> GenerateDownloadUrlAsync(string path, TimeSpan validity)
    {
        var url = await _client.GetPreSignedURLAsync(new GetPreSignedUrlRequest
        {
            BucketName = _bucketName,
            Key = path,
            Verb = HttpVerb.GET,
            Expires = DateTime.UtcNow.Add(validity),
            // The SDK signs https URLs unless told otherwise, also for a server reached over http.
            Protocol = _client.Config.ServiceURL?.StartsWith("http://") == true ? Protocol.HTTP : Protocol.HTTPS
        });
        return new Uri(url);
    }
}
