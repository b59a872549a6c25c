/*
 * Reads the distribution from /etc/lsb-release, taking DISTRIB_ID as the name and DISTRIB_RELEASE
 * as the version.
 */
using System.Text.RegularExpressions;
using JetBrains.Annotations;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.Infrastructure.FileSystem;

namespace Peldera.SourceResolver.Docker.DistributionExtractor.Strategies
{
    public sealed class LsbReleaseParser : AbstractParser
    {
        /// <summary>
        /// The pattern has no line anchor, so it matches the first DISTRIB_ID= anywhere in the
        /// file.
        /// </summary>
        protected override Regex DistributionRegex =>
            new Regex("DISTRIB_ID=(.+)", RegexOptions.Compiled);

        protected override Regex VersionRegex =>
            new Regex("DISTRIB_RELEASE=(.+)", RegexOptions.Compiled);

        protected override string TargetFile => "/etc/lsb-release";

        public LsbReleaseParser(
            [NotNull] IFileSystem fileSystem,
            [NotNull] IExtendedLogger logger) : base(fileSystem, logger)
        {
        }
    }
}
