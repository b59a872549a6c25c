namespace Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration
{
    /// <summary>
    /// Python major version for resolving a Python project.
    /// </summary>
    public enum PythonVersion
    {
        V2,
        V3,

        /// <summary>
        /// No version could be read from the project.
        /// </summary>
        Unknown,

        // The names the pip resolvers use for the versions above.
        Version2 = V2,
        Version3 = V3,
        Python3 = V3
    }
}
