using System.Threading.Tasks;

namespace Peldera.SourceResolver.Infrastructure.S3Storage
{
    /// <summary>
    /// Stores text as an object of an S3 bucket.
    /// </summary>
    public interface IS3StorageService
    {
        Task UploadObjectAsync(string content, string objectKey, string bucketName);
    }
}
