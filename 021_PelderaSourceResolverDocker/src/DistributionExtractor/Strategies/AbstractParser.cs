/*
 * Base for parsers that read one release file out of a layer tar and extract a distribution name
 * and version from it using two regular expressions supplied by subclasses. A missing or empty
 * file and a file that does not match are reported as different exceptions.
 * FileSystemDistributionExtractor catches both and moves on to the next parser.
 */
using System.IO;
using System.Text.RegularExpressions;
using JetBrains.Annotations;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.Infrastructure.FileSystem;
using Peldera.SourceResolver.PackageManagersDomain.Exceptions;

namespace Peldera.SourceResolver.Docker.DistributionExtractor.Strategies
{
    public abstract class AbstractParser : IDistributionFileParser
    {
        private readonly IFileSystem _fileSystem;
        private readonly IExtendedLogger _logger;

        protected abstract Regex DistributionRegex { get; }
        protected abstract Regex VersionRegex { get; }
        protected abstract string TargetFile { get; }

        protected AbstractParser(
            [NotNull] IFileSystem fileSystem,
            [NotNull] IExtendedLogger logger)
        {
            _fileSystem = fileSystem;
            _logger = logger;
        }

        /// <summary>
        /// The type name is the identity used to de-duplicate parsers.
        /// </summary>
        public override string ToString() => GetType().Name ?? "";

        public DistributionDto ParseDistribution(string layerPath)
        {
            // An empty result is treated the same as a missing file.
            var fsReleaseRawString = _fileSystem.GetFileFromTar(layerPath, TargetFile);
            if (string.IsNullOrEmpty(fsReleaseRawString))
            {
                throw new FileNotFoundException($"Could not find {TargetFile} in {layerPath}");
            }

            var distMatch = DistributionRegex.Match(fsReleaseRawString);
            var versionMatch = VersionRegex.Match(fsReleaseRawString);

            // Both patterns must match, and the first capture group of each is used.
            if (!distMatch.Success || !versionMatch.Success)
            {
                throw new InvalidOsFileException($"Invalid {TargetFile} file found in {layerPath}");
            }

            // Surrounding double quotes are stripped, so ID="ubuntu" gives ubuntu.
            var distributionName = distMatch.Groups[1].Value.Trim('\"');
            var distributionVersion = versionMatch.Groups[1].Value.Trim('\"');
            var distribution = new DistributionDto(distributionName, distributionVersion);

            _logger.Debug($"Found distribution {distribution}");

            return distribution;
        }
    }
}
