/*
 * Pulls a project's package-manager configurations from the registries configuration client and
 * writes them as config files into the project. For each configuration it finds execution
 * environments whose key matches the configuration's package manager. It writes the content to
 * ConfigurationFolder/<lowercased key>/<known file name> under the project path. Those files are
 * then found by the normal custom-configuration search.
 */
using System.IO.Abstractions;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.CommandExecution.ExecutionEnvironments;
using Peldera.SourceResolver.Infrastructure;
using Peldera.SourceResolver.Infrastructure.ProjectContextConfiguration;
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.Services;

namespace Peldera.SourceResolver;

public sealed class RegistriesConfigurationHelper
{
    private readonly IRegistriesConfiguration _registriesConfigurationClient;
    private readonly IFileSystem _fileSystem;
    private readonly IProjectContext _projectContext;
    private readonly IExtendedLogger _logger;
    /// <summary>
    /// Fixed file names each package manager reads from its configuration folder. Only NuGet, Maven
    /// and npm get a file name.
    /// </summary>
    private const string NugetConfigFileName = "NuGet.Config";
    private const string MavenConfigFileName = "settings.xml";
    private const string NpmConfigFileName = ".npmrc";
    /// <summary>
    /// Lowercase keys compared with == against the lowercased environment key in
    /// CombineConfigurationFilePath.
    /// </summary>
    private readonly string _nuget = "Nuget".ToLower();
    private readonly string _maven = "Maven".ToLower();
    private readonly string _npm = "Npm".ToLower();

    public RegistriesConfigurationHelper(IRegistriesConfiguration registriesConfigurationClient, IFileSystem fileSystem
        , IProjectContext projectContext, IExtendedLogger logger)
    {
        _registriesConfigurationClient = registriesConfigurationClient;
        _fileSystem = fileSystem;
        _projectContext = projectContext;
        _logger = logger;
    }
    
    public async Task<RegistriesConfiguration.ListOfConfigurationModels> GetConfigurationsForProject_Grpc(string projectId)
    {
        return await _registriesConfigurationClient.GetConfigurationsForProject_Grpc(projectId);
    }
    
    public async Task TryToUseConfigurationsFromRegistriesConfiguration(string projectPath,
        IReadOnlyCollection<ExecutionEnvironment> executionEnvironments)
    {
        // The project ID from the scan arguments is sent as a string to select which
        // configurations are returned.
        RegistriesConfiguration.ListOfConfigurationModels configurations = GetConfigurationsForProject_Grpc(_projectContext.ScanArguments.ProjectId.ToString()).Result;
        // With an empty result no folder or file is created.
        if (configurations.Configurations.Count == 0)
        {
            _logger.Debug("No configurations found in Registries Configuration");
            return;
        }

        // Each file lands under the project's configuration folder, where the caller's later file
        // search looks.
        var configurationPath = _fileSystem.Path.Combine(projectPath, ConfigurationsConstants.ConfigurationFolder);

        foreach (var configuration in configurations.Configurations)
        {
            await AddConfigurationFile(configuration, executionEnvironments, configurationPath);
        }
    }

    private async Task AddConfigurationFile(RegistriesConfiguration.ConfigurationModel configuration,
        IReadOnlyCollection<ExecutionEnvironment> executionEnvironments, string path)
    {
        foreach (var executionEnvironment in executionEnvironments)
        {
            string packageManager = executionEnvironment.Key.ToLower();
            // Matching ignores case, so a configuration for "NPM" also applies to an environment
            // keyed "Npm".
            if (configuration.PackageManager.Equals(packageManager, StringComparison.OrdinalIgnoreCase))
            {
                var packageManagerPath = _fileSystem.Path.Combine(path, packageManager);
                // The folder is created before the file name is known, so it is made even for a
                // package manager without a file name.
                _fileSystem.Directory.CreateDirectory(packageManagerPath);
                string configurationFilePath = CombineConfigurationFilePath(packageManagerPath, packageManager);
                // An unchanged path means CombineConfigurationFilePath knew no file name, so
                // nothing is written for that manager.
                if (configurationFilePath == packageManagerPath)
                {
                    _logger.Debug($"No configuration file name known for package manager {packageManager}");
                    continue;
                }
                // The file is overwritten if it exists, so with two configurations for the same
                // package manager the later one wins.
                await _fileSystem.File.WriteAllTextAsync(configurationFilePath, configuration.Content);
            }
        }
    }

    /// <summary>
    /// Appends the known file name for packageManager, or returns filePath unchanged if there is
    /// none. For example, ".../npm" with "npm" gives ".../npm/.npmrc", while ".../pip" with "pip"
    /// comes back as ".../pip".
    /// </summary>
    private string CombineConfigurationFilePath(string filePath, string packageManager)
    {
        if (packageManager == _nuget)
        {
            filePath = _fileSystem.Path.Combine(filePath, NugetConfigFileName);
        } 
        else if (packageManager == _maven)
        {
            filePath = _fileSystem.Path.Combine(filePath, MavenConfigFileName);
        } 
        else if (packageManager == _npm)
        {
            filePath = _fileSystem.Path.Combine(filePath, NpmConfigFileName);
        }

        return filePath;
    }
}
