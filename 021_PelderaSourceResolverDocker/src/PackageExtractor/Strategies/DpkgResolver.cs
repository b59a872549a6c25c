/*
 * Reads the dpkg status file at var/lib/dpkg/status. Names come from lines starting "Package:" and
 * versions from lines starting "Version:". Multiline makes "^" match at each line start.
 */
using System.Text.RegularExpressions;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.Infrastructure.FileSystem;

namespace Peldera.SourceResolver.Docker.PackageExtractor.Strategies
{
    public sealed class DpkgResolver : AbstractResolver
    {
        protected override Regex PackageRegex => new("^Package:\\s(.+)", RegexOptions.Compiled | RegexOptions.Multiline);
        protected override Regex VersionRegex => new("^Version:\\s(.+)", RegexOptions.Compiled | RegexOptions.Multiline);
        protected override string StatusFile => "var/lib/dpkg/status";

        public DpkgResolver(IFileSystem fileSystem, IExtendedLogger logger) : base(fileSystem, logger)
        {
        }
    }
}
