namespace CxSca.Storage.Abstractions;

/// <summary>
/// Hands out a URL through which a stored object can be downloaded without credentials until the
/// validity runs out.
/// </summary>
public interface IPreSignedUrlGenerator
{
    Task<Uri> GenerateDownloadUrlAsync(string path, TimeSpan validity);
}
