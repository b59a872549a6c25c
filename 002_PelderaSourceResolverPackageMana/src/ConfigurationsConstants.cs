using System.IO;

namespace Peldera.SourceResolver.PackageManagersDomain
{
    public static class ConfigurationsConstants
    {
        /// <summary>
        /// The folder, relative to the project, that holds the package managers' configuration
        /// files; it lies under the folder the folder analysis leaves out.
        /// </summary>
        public static readonly string ConfigurationFolder = Path.Combine(".belvelio", "sca", "configurations");
    }
}
