namespace BusinessLogic.BuiltImagesResolver;

public interface IBuiltImagesResolver
{
    /// <summary>
    /// Saves each image (name:tag) with docker into cacheDir, reads the packages and distribution of
    /// its layers and writes the result as JSON to outputFilePath.
    /// </summary>
    Task GetPackagesFromBuiltImages(ICollection<string> images, string cacheDir, string scanId, string tenantId,
        string outputFilePath);
}
