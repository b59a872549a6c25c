using System.Collections.Generic;

namespace Peldera.SourceResolver.PackageManagersDomain.Services
{
    /// <summary>
    /// The messages of the registries-configuration service: a project's package-manager
    /// configuration files.
    /// </summary>
    public static class RegistriesConfiguration
    {
        public sealed class ListOfConfigurationModels
        {
            public List<ConfigurationModel> Configurations { get; set; } = new List<ConfigurationModel>();
        }

        public sealed class ConfigurationModel
        {
            /// <summary>
            /// The package manager, as the key of its execution environment in any case ("npm").
            /// </summary>
            public string PackageManager { get; set; }

            /// <summary>
            /// The content of the configuration file.
            /// </summary>
            public string Content { get; set; }
        }
    }
}
