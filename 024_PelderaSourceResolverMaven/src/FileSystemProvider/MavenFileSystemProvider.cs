/*
 * Places the dependency tree text output in the given working directory under one fixed file name.
 */
namespace Peldera.SourceResolver.Maven.FileSystemProvider
{
    using System.IO;

    public sealed class MavenFileSystemProvider : IMavenFileSystemProvider
    {
        private const string MavenDependencyTreeOutputFile = "dependency_tree.txt";

        public string GetOutputFile(string workingDirectory)
        {
            return Path.Combine(workingDirectory, MavenDependencyTreeOutputFile);
        }
    }
}
