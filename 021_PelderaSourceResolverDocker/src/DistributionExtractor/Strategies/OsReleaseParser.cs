/*
 * Reads the distribution from /etc/os-release, taking ID as the name and VERSION_ID as the
 * version.
 */
using System.Text.RegularExpressions;
using JetBrains.Annotations;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.Infrastructure.FileSystem;

namespace Peldera.SourceResolver.Docker.DistributionExtractor.Strategies
{
    public sealed class OsReleaseParser : AbstractParser
    {
        /// <summary>
        /// Multiline lets ^ match at each line start, so ID= matches only at the start of its own
        /// line and never inside VERSION_ID=.
        /// </summary>
        protected override Regex DistributionRegex => 
            new Regex("^ID=(.+)", RegexOptions.Compiled | RegexOptions.Multiline);

        protected override Regex VersionRegex => 
            new Regex("VERSION_ID=(.+)", RegexOptions.Compiled);

        protected override string TargetFile => "/etc/os-release";

        public OsReleaseParser(
            [NotNull] IFileSystem fileSystem,
            [NotNull] IExtendedLogger logger) : base(fileSystem, logger)
        {
        }
    }
}
