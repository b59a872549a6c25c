namespace Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration
{
    /// <summary>
    /// The project's own settings for its scans. The text form holds every setting, so it can take
    /// part in a hash of the scan's inputs.
    /// </summary>
    public sealed class ProjectSettings
    {
        /// <summary>
        /// Packages whose names match this regular expression are reported under hidden names.
        /// </summary>
        public string ObfuscatePackagesPattern { get; set; }

        public override string ToString() => $"{nameof(ObfuscatePackagesPattern)}={ObfuscatePackagesPattern}";
    }
}
