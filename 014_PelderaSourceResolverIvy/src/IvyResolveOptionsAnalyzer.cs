/*
 * Pairs each ivy.xml among the scanned relative paths with an Ant build.xml that resolves it, and
 * builds a dependency-resolution configuration keyed by the ivy file's path.
 * GenerateResolveOptions sorts the paths into ivy and build lists. For each ivy file,
 * RelateBuildFileToIvyFile tries the build files in input order: a build file in the same
 * directory is accepted at once. Otherwise ParseBuildFileToFindIvyFile reads the build XML and
 * compares the ivy file's directory with directories named in it, resolved by
 * ResolveDirFromBuildFile. Ivy files with no matching build file get no entry.
 */
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Xml;
using Peldera.Infra;
using Peldera.Logging.Abstractions;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.Logging.Logger;
using Peldera.SourceResolver.Infrastructure.FileSystem;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.Infrastructure.Utils;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;
using Peldera.SourceResolver.PackageManagersDomain.Models;
using Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;
using System.Collections.Generic;

namespace Peldera.SourceResolver.Ivy
{
    public sealed class IvyResolveOptionsAnalyzer : IResolveOptionsAnalyzer
    {
        public IvyResolveOptionsAnalyzer(IFileSystem fileSystem)  
        {
            _fileSystem = fileSystem;
        }

        private static readonly IExtendedLogger Logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Used only to read build file contents; every file access in this class goes through it.
        /// </summary>
        private readonly IFileSystem _fileSystem;

        public Task<DependencyResolutionConfiguration> GenerateResolveOptions(IEnumerable<string> relativeFilePaths,
            string baseDirectory,
            IScanArguments scanArguments)
        {
            var result = new DependencyResolutionConfiguration();
            var buildFileRelativePaths = new List<string>();
            var ivyFileRelativePaths = new List<string>();
            // Only the file name is compared, case-insensitively, so "IVY.XML" in any folder
            // counts; all other files are ignored.
            foreach (var relativeFilePath in relativeFilePaths)
            {
                if (Path.GetFileName(relativeFilePath).EqualsIgnoreCase("ivy.xml"))
                {
                    Logger.Debug("Found ivy.xml file: " + relativeFilePath);
                    ivyFileRelativePaths.Add(relativeFilePath);
                } 
                else if (Path.GetFileName(relativeFilePath).EqualsIgnoreCase("build.xml"))
                {
                    Logger.Debug("Found build.xml file: " + relativeFilePath);
                    buildFileRelativePaths.Add(relativeFilePath);
                }
            }

            foreach (var ivyFileRelativePath in ivyFileRelativePaths)
            {
                // Returns the first build file that matches, so input order decides between
                // several candidates.
                var (reportFilesDir, buildFileRelativePath) =
                    RelateBuildFileToIvyFile(baseDirectory, ivyFileRelativePath, buildFileRelativePaths);

                if (reportFilesDir != null && buildFileRelativePath != null)
                {
                    Logger.Debug("build.xml file: " + buildFileRelativePath + " resolves ivy.xml file: " +
                                 ivyFileRelativePath);
                    // Replace leaves a path without baseDirectory in it unchanged except for a
                    // trimmed leading separator, so already-relative inputs keep their form.
                    var reportFilesDirRelativePath = RemoveBaseDirectory(baseDirectory, reportFilesDir);
                    var buildFileRelativePathRelativePath =
                        RemoveBaseDirectory(baseDirectory, buildFileRelativePath);
                    var ivyFileRelativePathRelativePath =
                        RemoveBaseDirectory(baseDirectory, ivyFileRelativePath);
                    
                    var ivyData =
                        new IvyResolveOptions(buildFileRelativePathRelativePath, reportFilesDirRelativePath);
                    result.FileResolveConfigurations.Add(ivyFileRelativePathRelativePath, ivyData);
                }
            }

            // No asynchronous work is done; the finished result is wrapped in a completed task.
            return result.ToTask();
        }
        
        private string RemoveBaseDirectory(string baseDirectory, string fullFilePath)
        {
            // Replace removes every occurrence of baseDirectory, not just a prefix; e.g. base
            // "/src" and "/src/a/ivy.xml" give "/a/ivy.xml", then "a/ivy.xml" after trimming.
            return fullFilePath.Replace(baseDirectory, string.Empty).TrimStart(Path.DirectorySeparatorChar);
        }

        private (string reportFilesDir, string buildFileRelativeFilePath) RelateBuildFileToIvyFile(string baseDirectory,
            string ivyFileRelativePath,
            ICollection<string> buildFilesRelativePaths)
        {
            // A file at the root has an empty directory name, so root-level ivy and build files
            // compare equal as "".
            var ivyFileDir = Path.GetDirectoryName(ivyFileRelativePath) ?? string.Empty;
            foreach (var buildFileRelativePath in buildFilesRelativePaths)
            {
                var buildFileDir = Path.GetDirectoryName(buildFileRelativePath) ?? string.Empty;
                // Ordinal, case-sensitive comparison of the relative directories.
                if (ivyFileDir.Equals(buildFileDir))
                {
                    return (buildFileDir, buildFileRelativePath);
                }

                // Parsing happens only for build files in other directories; a failed or unmatched
                // parse moves on to the next build file.
                var (dir, matchedBuildFile) = ParseBuildFileToFindIvyFile(baseDirectory, ivyFileRelativePath, buildFileRelativePath);
                if (dir != null && matchedBuildFile != null)
                {
                    return (dir, matchedBuildFile);
                }
            }

            return (null, null);
        }

        private (string affectedDirFullPath, string buildFileRelativeFilePath) ParseBuildFileToFindIvyFile(
            string baseDirectory, string ivyFileRelativePath,
            string buildFileRelativePath)
        {
            try
            {
                var buildFileFullPath = Path.Combine(baseDirectory, buildFileRelativePath);
                var buildFileParentDir =  Path.GetDirectoryName(buildFileRelativePath) ?? string.Empty;
                var ivyFileParentDir = Path.GetDirectoryName(ivyFileRelativePath) ?? string.Empty;

                // The base directory is joined back on for reading, while the comparisons below
                // use relative directories.
                var buildFileContent = _fileSystem.ReadFile(buildFileFullPath);
                var document = new XmlDocument();

                // Malformed XML throws here and ends up in the catch, which counts as no match.
                document.LoadXml(buildFileContent);

                var xRoot = document.DocumentElement;

                if (xRoot != null)
                {
                    
                    var baseDirAtt = xRoot.Attributes["basedir"]?.InnerText;
                    if (baseDirAtt != null)
                    {
                        // Dropping a trailing '/' keeps the split below from adding an empty
                        // segment, e.g. "../lib/" becomes "../lib".
                        baseDirAtt = baseDirAtt.TrimEnd('/');
                        // Example: build file "app/build/build.xml" with basedir "../lib" gives
                        // path [app, build], then [app], then "app/lib".
                        var ivyParentDirOfBuildFile = ResolveDirFromBuildFile(buildFileParentDir, baseDirAtt);
                        
                        if (ivyFileParentDir.Equals(ivyParentDirOfBuildFile))
                        {
                            return (ivyParentDirOfBuildFile, buildFileRelativePath);
                        }
                    }
                    
                    // GetElementsByTagName searches at any depth, and "ivy:resolve" is matched by
                    // its literal qualified name, so a different namespace prefix is not found.
                    var ivyResolutions = xRoot.GetElementsByTagName("target");

                    foreach (XmlElement node in ivyResolutions)
                    {
                        var ivyResolveNodes = node.GetElementsByTagName("ivy:resolve");
                        foreach (XmlElement ivyResolveNode in ivyResolveNodes)
                        {

                            var fileAtt = ivyResolveNode.Attributes["file"]?.InnerText;

                            // Values that use Ant property references ('$') are skipped, because
                            // they cannot be resolved from the file alone.
                            if (fileAtt!= null && !fileAtt.Contains('$'))
                            {
                                //remove trailing ivy.xml
                                fileAtt = fileAtt.Replace("/ivy.xml", string.Empty);
                                
                                // Example: build file in "web" with file "../deps/ivy.xml" becomes
                                // "../deps" and resolves to "deps".
                                var ivyParentDirOfBuildFile = ResolveDirFromBuildFile(buildFileParentDir, fileAtt);
                                if (ivyFileParentDir.Equals(ivyParentDirOfBuildFile))
                                {
                                    return (ivyParentDirOfBuildFile, buildFileRelativePath);
                                }
                            }
                        }
                    }

                }
            }
            catch (System.Exception e)
            {
                // Any failure, including a read error, is logged, and the build file is treated as
                // not matching.
                Logger.Error("Could not parse " + buildFileRelativePath + " file", e);
            }
            
            return (null, null);
        }

        private static string ResolveDirFromBuildFile(string buildFileParentDir, string dirAtt)
        {
            // Empty entries are removed so leading or doubled separators do not produce blank
            // segments.
            var path = buildFileParentDir.Split(Path.DirectorySeparatorChar, StringSplitOptions.RemoveEmptyEntries).ToList();
            // Splits on '/' as well as the platform separator, since Ant attributes may use '/' on any platform.
            foreach(var att in dirAtt.Split('/', Path.DirectorySeparatorChar).ToList())
            {
                // A ".." that would climb above the root is ignored, so the path stays at the
                // root.
                if (att.Equals(".."))
                {
                    if (path.Count > 0)
                    {
                        path.RemoveAt(path.Count - 1);
                    }

                }
                else
                {
                    path.Add(att);
                }
            }
            // An empty result becomes "", matching how root directories are represented, and the
            // parts are joined with the platform separator so that the result compares with
            // GetDirectoryName output.
            return path.ToArray().Length == 0 ? string.Empty : string.Join(Path.DirectorySeparatorChar, path.ToArray());
        }
    }
}
