/*
 * Reads the Alpine apk database at lib/apk/db/installed, taking names from "P:" and versions from
 * "V:" matches. These patterns have no line anchor, so the prefix may match anywhere in a line.
 */
using System.Text.RegularExpressions;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.Infrastructure.FileSystem;

namespace Peldera.SourceResolver.Docker.PackageExtractor.Strategies
{
    public sealed class AlpineResolver : AbstractResolver
    {
        protected override Regex PackageRegex => new("P:(.+)", RegexOptions.Compiled);
        protected override Regex VersionRegex => new("V:(.+)", RegexOptions.Compiled);
        protected override string StatusFile => "lib/apk/db/installed";

        public AlpineResolver(IFileSystem fileSystem, IExtendedLogger logger) : base(fileSystem, logger)
        {
        }
    }
}
