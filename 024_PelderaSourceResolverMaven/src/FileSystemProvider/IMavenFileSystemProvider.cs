/*
 * Declares how to find the dependency tree output file.
 */
namespace Peldera.SourceResolver.Maven.FileSystemProvider
{
    public interface IMavenFileSystemProvider
    {
        string GetOutputFile(string workingDirectory);
    }
}
