using System;
using System.IO;
using System.Linq;
using Peldera.SourceResolver.Infrastructure.FileSystem;

namespace Peldera.SourceResolver.PackageManagersDomain.Services
{
    /// <summary>
    /// Finds a package manager's configuration file (nuget.config, settings.xml, …) in the project's
    /// configuration folder, where the registries configuration writes one folder per package
    /// manager; the name matches without regard to case. Null when the project has none.
    /// </summary>
    public sealed class ConfigurationFileProvider : IConfigurationFileProvider
    {
        private readonly IFileSystem _fileSystem;

        public ConfigurationFileProvider(IFileSystem fileSystem)
        {
            _fileSystem = fileSystem;
        }

        public string GetConfigurationFilePath(string baseDirectory, string configurationFileName)
        {
            var configurationFolder = Path.Combine(baseDirectory, ConfigurationsConstants.ConfigurationFolder);

            if (!_fileSystem.DirectoryExists(configurationFolder))
            {
                return null;
            }

            return _fileSystem.EnumerateFiles(configurationFolder, "*", SearchOption.AllDirectories)
                .FirstOrDefault(file => Path.GetFileName(file).Equals(configurationFileName, StringComparison.OrdinalIgnoreCase));
        }
    }
}
