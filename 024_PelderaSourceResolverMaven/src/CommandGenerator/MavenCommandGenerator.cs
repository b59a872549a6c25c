/*
 * Builds command strings by inserting sanitized file paths into fixed templates.
 */
namespace Peldera.SourceResolver.Maven.CommandGenerator
{
    using Peldera.SourceResolver.PackageManagersDomain;

    public sealed class MavenCommandGenerator : IMavenCommandGenerator
    {
        private const string MavenDependencyTreeCommandFormat =
            "mvn dependency:tree {0} -DoutputType=text -DoutputFile={1} {2}";

        /// <summary>
        /// With config "s.xml", arguments "-U" and output "o.txt", this gives "mvn dependency:tree
        /// -s &lt;s.xml&gt; -DoutputType=text -DoutputFile=&lt;o.txt&gt; -U". A null config leaves
        /// an inner double space. Trim removes only the trailing space left when the additional
        /// arguments are empty.
        /// </summary>
        public string BuildArgs(string configFilePath, string additionalArguments, string outputFilePath) =>
            string.Format(MavenDependencyTreeCommandFormat,
                configFilePath == null ? string.Empty : "-s " + PathUtil.SanitizeFilePath(configFilePath),
                PathUtil.SanitizeFilePath(outputFilePath),
                additionalArguments).Trim();

        public string BuildNativeApiArgs(string relativeFilePath, string localRepositoryFolder, string outputFilePath)
        {
            string sanitizedRelativePath = PathUtil.SanitizeFilePath(relativeFilePath);
            // The parts are the executable path, then -p for the manifest path relative to the
            // working directory, -l for the local repository folder and -o for the file the
            // resolver writes.
            return MavenResolution.MavenResolverExecutablePath +
                   " -p " + sanitizedRelativePath +
                   " -l " + PathUtil.SanitizeFilePath(localRepositoryFolder) +
                   " -o " + PathUtil.SanitizeFilePath(outputFilePath);
        }
    }
}
