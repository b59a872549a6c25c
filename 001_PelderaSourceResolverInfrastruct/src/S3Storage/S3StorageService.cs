using System;
using System.Threading.Tasks;
using Amazon.S3;
using Amazon.S3.Model;

namespace Peldera.SourceResolver.Infrastructure.S3Storage
{
    /// <summary>
    /// Stores the text with the AWS SDK's S3 client. Region, credentials and endpoint come from the
    /// SDK's own settings (AWS_REGION, AWS_ACCESS_KEY_ID, AWS_SECRET_ACCESS_KEY, AWS_ENDPOINT_URL); the
    /// client is made on the first upload.
    /// </summary>
    public sealed class S3StorageService : IS3StorageService
    {
        private readonly Lazy<IAmazonS3> _client = new(() => new AmazonS3Client());

        public async Task UploadObjectAsync(string content, string objectKey, string bucketName)
        {
            await _client.Value.PutObjectAsync(new PutObjectRequest
            {
                BucketName = bucketName,
                Key = objectKey,
                ContentBody = content
            });
        }
    }
}
