namespace CxSca.Storage.Abstractions;

/// <summary>
/// Object storage addressed by path (a key within the client's bucket).
/// </summary>
public interface IStorageClient
{
    Task<bool> ExistsAsync(string path);

    Task<Stream> GetObjectAsync(string path);

    Task UploadFileAsync(string localFilePath, string path);
}
