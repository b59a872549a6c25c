using System.Net;
using Amazon.S3;
using Amazon.S3.Model;

namespace Peldera.AwsInfra;

/// <summary>
/// Stores objects in the configured bucket, keyed by the path the caller gives.
/// </summary>
public class S3Client : DormeVia.Storage.Abstractions.IStorageClient, CxSca.Storage.Abstractions.IStorageClient
{
    private readonly IAmazonS3 _client;
    private readonly string _bucketName;
    private readonly CancellationToken _cancellationToken;

    /// <summary>
    /// The cancellation token applies to every request this client makes. The pre-signed URL
    /// settings may be null; none of them is read yet.
    /// </summary>
    public S3Client(IS3ClientConfiguration configuration, IPresignedUrlGenerator presignedUrlGenerator,
        CancellationToken cancellationToken = default)
    {
        _client = AwsClientFactory.AmazonS3Client(configuration);
        _bucketName = configuration.BucketName;
        _cancellationToken = cancellationToken;
    }

    public async Task UploadStringAsync(string content, string path)
    {
        await _client.PutObjectAsync(new PutObjectRequest
        {
            BucketName = _bucketName,
            Key = path,
            ContentBody = content
        }, _cancellationToken);
    }

    public async Task UploadFileAsync(string localFilePath, string path)
    {
        await _client.PutObjectAsync(new PutObjectRequest
        {
            BucketName = _bucketName,
            Key = path,
            FilePath = localFilePath
        }, _cancellationToken);
    }

    /// <summary>
    /// The whole object is read into memory, so the stream returned can seek and tell its length.
    /// </summary>
    public async Task<Stream> GetObjectAsync(string path)
    {
        using var response = await _client.GetObjectAsync(_bucketName, path, _cancellationToken);
        var content = new MemoryStream();
        await response.ResponseStream.CopyToAsync(content, _cancellationToken);
        content.Position = 0;
        return content;
    }

    public async Task<bool> ExistsAsync(string path)
    {
        try
        {
            await _client.GetObjectMetadataAsync(_bucketName, path, _cancellationToken);
            return true;
        }
        catch (AmazonS3Exception e) when (e.StatusCode == HttpStatusCode.NotFound)
        {
            return false;
        }
    }
}
