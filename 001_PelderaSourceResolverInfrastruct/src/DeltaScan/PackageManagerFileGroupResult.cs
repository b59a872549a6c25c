namespace Peldera.SourceResolver.Infrastructure.DeltaScan
{
    public sealed class PackageManagerFileGroupResult
    {
        public string PackageManager { get; set; }

        /// <summary>
        /// The hash of the group's files.
        /// </summary>
        public string Hash { get; set; }

        /// <summary>
        /// Every package version in the group's files is pinned, so the same files give the same
        /// dependencies.
        /// </summary>
        public bool FixedPackagesVersions { get; set; }
    }
}
