namespace DormeVia.Storage.Abstractions;

/// <summary>
/// Object storage addressed by path (a key within the client's bucket).
/// </summary>
public interface IStorageClient
{
    Task UploadStringAsync(string content, string path);

    Task<Stream> GetObjectAsync(string path);
}
