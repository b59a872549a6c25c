/*
 * Reads a package manager's status file out of an extracted layer tar and turns it into name and
 * version pairs. Subclasses supply only the status file path and two regexes, one capturing
 * package names and one capturing versions. The n-th name match is paired with the n-th version
 * match.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.Infrastructure.FileSystem;

namespace Peldera.SourceResolver.Docker.PackageExtractor.Strategies
{
    public abstract class AbstractResolver : ILayerPackageResolver
    {
        private readonly IFileSystem _fileSystem;
        private readonly IExtendedLogger _logger;
        
        protected abstract Regex PackageRegex { get; } 
        protected abstract Regex VersionRegex { get; } 
        protected abstract string StatusFile { get; } 

        protected AbstractResolver(IFileSystem fileSystem, IExtendedLogger logger)
        {
            _fileSystem = fileSystem;
            _logger = logger;
        }

        /// <summary>
        /// The type name serves as the resolver's identity. FileSystemPackageExtractor uses it both
        /// to deduplicate resolvers and in log lines.
        /// </summary>
        public override string ToString() => GetType().Name ?? "";

        public IEnumerable<SystemPackageDto> ResolvePackages(string extractedLayerPath)
        {
            var statusFileContent = GetStatusFileContent(extractedLayerPath);
            // When the status file content is null or empty, the layer yields no packages from
            // this resolver rather than an error.
            return string.IsNullOrEmpty(statusFileContent) 
                ? Enumerable.Empty<SystemPackageDto>() 
                : ParseStatusFile(statusFileContent);
        }

        private IEnumerable<SystemPackageDto> ParseStatusFile(string statusFileContent)
        {
            var packages = new List<SystemPackageDto>();
            var packageMatches = PackageRegex.Matches(statusFileContent);
            var versionMatches = VersionRegex.Matches(statusFileContent);

            for (var i = 0; i < packageMatches.Count; i++)
            {
                // Group 1 is the text after the prefix up to the line end, because "." does not
                // match "\n". Trim drops surrounding whitespace, including a trailing "\r".
                var packageName = packageMatches[i].Groups[1].Value.Trim();
                var version = versionMatches[i].Groups[1].Value.Trim();
                
                var dto = new SystemPackageDto(packageName, version);
                _logger.Debug($"Found package {dto}");
                
                packages.Add(dto);
            }
            
            return packages;
        }

        private string GetStatusFileContent(string layerPath)
        {
            return _fileSystem.GetFileFromTar(layerPath, StatusFile);
        }
    }
}
