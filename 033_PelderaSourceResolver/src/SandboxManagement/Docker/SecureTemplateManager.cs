/*
 * Writes Docker Compose files for the secure sandbox from templates embedded in the assembly.
 * CreateSandboxTemplate fills the main compose template with the execution id, image, non-root
 * user and groups, parameters, GitHub token, registry and debugger settings, then writes it to the
 * given path. CreatePackageManagersTemplate builds one container block per execution environment
 * from a per-container template, inserts the blocks into a second template, and writes that file.
 * Both methods return the name of the container they describe, log failures, rethrow them, and
 * cancel the write with the scan's combined token. Container names are built from the release name
 * and the internal execution id.
 */
using System.IO.Abstractions;
using System.Text;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.CommandExecution.Abstractions;
using Peldera.SourceResolver.CommandExecution.Container;
using Peldera.SourceResolver.CommandExecution.Container.ContainerManagement;
using Peldera.SourceResolver.CommandExecution.ExecutionEnvironments;
using Peldera.SourceResolver.Infrastructure.EmbeddedResources;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.Infrastructure.ScanConfiguration;
using Peldera.SourceResolver.Infrastructure.Utils;

namespace Peldera.SourceResolver.SandboxManagement.Docker;

public sealed class SecureTemplateManager : ITemplateManager
{
    /// <summary>
    /// Written into the compose "user:" entry and as the first "group_add" entry.
    /// </summary>
    private const int NonRootUserId = 65532;
    private const int NonRootGroupId = 65532;

    private readonly IExecutionEnvironmentDataProvider _executionEnvironmentDataProvider;
    private readonly IDebuggerConfiguration _debuggerConfiguration;
    private readonly IContainerConfig _containerConfig;
    private readonly IContainerNameFactory _containerNameFactory;
    private readonly CancellationTokenContext _scanCancellationToken;
    private readonly IScanArguments _scanArguments;
    private readonly IExtendedLogger _logger;
    private readonly IFileSystem _fileSystem;

    public SecureTemplateManager(
        IExecutionEnvironmentDataProvider executionEnvironmentDataProvider,
        ICancellationTokenProvider cancellationTokenProvider,
        IDebuggerConfiguration debuggerConfiguration,
        IContainerConfig containerConfig,
        IContainerNameFactory containerNameFactory,
        IScanArgumentsProvider scanArgumentsProvider,
        IFileSystem fileSystem,
        IExtendedLogger logger)
    {
        // The scan token and scan arguments are read once here and reused for every template
        // written by this instance.
        _scanCancellationToken = cancellationTokenProvider.GetScanCancellationToken();
        _executionEnvironmentDataProvider = executionEnvironmentDataProvider;
        _scanArguments = scanArgumentsProvider.GetScanArguments();
        _debuggerConfiguration = debuggerConfiguration;
        _containerConfig = containerConfig;
        _containerNameFactory = containerNameFactory;
        _fileSystem = fileSystem;
        _logger = logger;
    }

    public async Task<string> CreateSandboxTemplate(IEnumerable<ExecutionEnvironment> executionEnvironments, string templateFilePath, string parameters)
    {
        string mainContainerName;
        try
        {
            var readTemplate = await ReadTemplateAsync("Resources.composeTemplate.yml");
            mainContainerName = MainContainerName;
            // For example, DockerGroupId "999" yields group_add: [ "65532", "999" ]; a blank id
            // leaves only the non-root group.
            var groupAddEntry = string.IsNullOrWhiteSpace(_containerConfig.DockerGroupId) ? string.Empty : $", \"{_containerConfig.DockerGroupId}\"";
            var containerUser   = $"user: \"{NonRootUserId}:{NonRootGroupId}\"";
            var containerGroups = $"group_add: [ \"{NonRootGroupId}\"{groupAddEntry} ]";
            // Read from the process environment on each call and written unmasked into the compose
            // file.
            var githubToken     = Environment.GetEnvironmentVariable("GithubToken");

            // Each Replace changes every occurrence of the placeholder in the same StringBuilder.
            readTemplate = readTemplate.Replace("{InternalExecutionId}", _scanArguments.InternalExecutionId);
            readTemplate = readTemplate.Replace("{ContainerImage}", ContainerInitializer.Image);
            readTemplate = readTemplate.Replace("{MainContainerName}", mainContainerName);
            readTemplate = readTemplate.Replace("{SandboxParameters}", parameters);
            readTemplate = readTemplate.Replace("{ContainerUser}", containerUser);
            readTemplate = readTemplate.Replace("{ContainerGroupList}", containerGroups);
            // The sandbox template leaves these two placeholders empty; package manager services
            // go in the separate file written by CreatePackageManagersTemplate.
            readTemplate = readTemplate.Replace("{DependsOn}", string.Empty);
            readTemplate = readTemplate.Replace("{PackageManagers}", string.Empty);
            readTemplate = readTemplate.Replace("{GithubToken}", githubToken);
            readTemplate = readTemplate.Replace("{ImageRegistry}", _containerConfig.SourceResolverEcr);
            readTemplate = ReplaceDebuggerSection(readTemplate);

            // Ensure the parent directory exists before writing the template.
            _fileSystem.FileInfo.New(templateFilePath).Directory?.Create();

            var dockerComposeFileContent = readTemplate.ToString();
            // The token is masked only in the debug log. The guard is needed because
            // string.Replace throws on an empty search value.
            var loggedContent = string.IsNullOrEmpty(githubToken) ? dockerComposeFileContent : dockerComposeFileContent.Replace(githubToken, "***");
            _logger.Debug($"Using secure sandbox template {loggedContent}");

            await _fileSystem.File.WriteAllTextAsync(templateFilePath, dockerComposeFileContent, _scanCancellationToken.ScanCombinedCancellationToken);
        }
        catch (Exception ex)
        {
            _logger.Error("Failed to create secure sandbox template.", ex);
            throw;
        }

        // Returned after the try block; the catch always rethrows, so this is reached only when
        // the file was written.
        return mainContainerName;
    }

    /// <summary>
    /// Unlike the sandbox template, this output contains no token, so it is logged in full.
    /// </summary>
    public async Task<string> CreatePackageManagersTemplate(IEnumerable<ExecutionEnvironment> executionEnvironments, string templateFilePath)
    {
        try
        {
            var packageManagersTemplate = await ReadTemplateAsync("Resources.packageManagersComposeTemplate.yml");
            // Built before any placeholder is replaced, so a failure in one environment stops the
            // file from being written.
            var packageManagersSection = await CreatePackageManagersSection(executionEnvironments);

            packageManagersTemplate = packageManagersTemplate.Replace("{PackageManagers}", packageManagersSection);
            packageManagersTemplate = packageManagersTemplate.Replace("{InternalExecutionId}", _scanArguments.InternalExecutionId);

            _fileSystem.FileInfo.New(templateFilePath).Directory?.Create();

            var dockerComposeFileContent = packageManagersTemplate.ToString();
            _logger.Debug($"Using package managers template {dockerComposeFileContent}");

            await _fileSystem.File.WriteAllTextAsync(templateFilePath, dockerComposeFileContent, _scanCancellationToken.ScanCombinedCancellationToken);
        }
        catch (Exception ex)
        {
            _logger.Error("Failed to create package managers template.", ex);
            throw;
        }

        // Returns a name that depends only on the release name and execution id, not on the
        // environments passed in.
        return PackageManagersContainerName;
    }

    /// <summary>
    /// For example, release "rel-" and execution "abc" give "rel-source-resolver-abc".
    /// </summary>
    public string MainContainerName => $"{ContainerInitializer.ReleaseName}source-resolver-{_scanArguments.InternalExecutionId}";

    public string PackageManagersContainerName => $"{ContainerInitializer.ReleaseName}package-managers-{_scanArguments.InternalExecutionId}";

    public bool SecureSandbox => true;

    public Task<string> CreatePullImagesTemplate(string templateFilePath)
    {
        // This manager cannot build a pull-images template, so callers must not request one from
        // it.
        throw new NotImplementedException("There is no need to pull images on docker context");
    }

    private async Task<string> CreatePackageManagersSection(IEnumerable<ExecutionEnvironment> executionEnvironments)
    {
        var packageManagers = new StringBuilder();
        // The leading line break puts the first container block on its own line after the
        // placeholder.
        packageManagers.AppendLine(string.Empty);
        foreach (var executionEnvironment in executionEnvironments)
        {
            // Environments are handled one at a time, and the embedded template is read again for
            // each one.
            var section = await CreatePackageManagerContainer(executionEnvironment);

            // Each block is passed to AppendIndentString with 2 before being added to the section.
            packageManagers.AppendIndentString(section, 2);
        }

        return packageManagers.ToString();
    }

    private async Task<string> CreatePackageManagerContainer(ExecutionEnvironment executionEnvironment)
    {
        var containerImage = _executionEnvironmentDataProvider.GetPackageManagerImage(executionEnvironment);
        var readTemplate = await ReadTemplateAsync("Resources.packageManagerContainer.yml");
        // The container name comes from the name factory for this environment, release and
        // execution, so each environment's container gets its own name.
        var packageManagerContainerName = _containerNameFactory.GetContainerName(
            executionEnvironment,
            ContainerInitializer.ReleaseName,
            _scanArguments.InternalExecutionId);

        return readTemplate
            .Replace("{ContainerImage}", containerImage)
            .Replace("{ContainerName}", packageManagerContainerName)
            .ToString();
    }

    private static async Task<StringBuilder> ReadTemplateAsync(string resourceName)
    {
        // The resource is found by the given name relative to SecureTemplateManager.
        EmbeddedResourceKey resourceKey = new EmbeddedResourceKey<SecureTemplateManager>(resourceName);
        await using var workflowFile = resourceKey.OpenResourceStream();
        using var reader = new StreamReader(workflowFile);
        var content = await reader.ReadToEndAsync();
        // Returns a StringBuilder so callers can replace placeholders in place.
        return new StringBuilder(content);
    }

    private StringBuilder ReplaceDebuggerSection(StringBuilder sandboxTemplate)
    {
        // When disabled, the delay is set to "0" so that no placeholder is left unfilled in the
        // compose file.
        if (_debuggerConfiguration.DebuggerEnabled)
        {
            sandboxTemplate = sandboxTemplate.Replace("{DebuggerEnabled}", "true");
            sandboxTemplate = sandboxTemplate.Replace("{DebuggerDelay}", $"{_debuggerConfiguration.DebuggerDelay}");
        }
        else
        {
            sandboxTemplate = sandboxTemplate.Replace("{DebuggerEnabled}", "false");
            sandboxTemplate = sandboxTemplate.Replace("{DebuggerDelay}", "0");
        }

        return sandboxTemplate;
    }
}
