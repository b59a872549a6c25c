/*
 * Works out which execution environments a project needs, then starts a sandbox for them. Files
 * matching every resolver's required-file pattern are collected from the project folder, and each
 * analyzer maps them to environments, which are merged into one set. One metric is sent per
 * environment. CreateSandbox writes those environments into the parameters and has the template
 * manager write a template that embeds the compressed parameters. It launches the template with
 * kubectl or docker-compose and, for Docker only, chowns the scan folders in each container. The
 * template file is deleted afterwards even on failure. GetSandboxEvents reads Kubernetes events
 * for a returned resource name.
 */
using System.IO.Abstractions;
using IFileSystem = System.IO.Abstractions.IFileSystem;
using System.Linq;
using Peldera.SourceResolver.CommandExecution;
using Peldera.SourceResolver.CommandExecution.Container;
using Peldera.SourceResolver.CommandExecution.Container.ContainerManagement;
using Peldera.SourceResolver.CommandExecution.ExecutionEnvironments;
using Peldera.SourceResolver.DependenciesResolution;
using Peldera.SourceResolver.FolderAnalysis;
using Peldera.SourceResolver.Infrastructure;
using Peldera.SourceResolver.Infrastructure.FileSystem;
using Peldera.SourceResolver.Infrastructure.MetricsCollectors;
using Peldera.SourceResolver.Infrastructure.ProjectContextConfiguration;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.Infrastructure.ScanConfiguration;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;
using Peldera.SourceResolver.SandboxManagement.Kubernetes.Exceptions;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.Logging.Metrics.Extensions;

namespace Peldera.SourceResolver.SandboxManagement;

using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Newtonsoft.Json;

public class SandboxCreator : ISandboxCreator
{
    private readonly IReadOnlyCollection<IExecutionEnvironmentAnalyzer> _executionEnvironmentAnalyzers;
    private readonly IDependencyResolutionConfigurationManager _dependencyConfigurationManager;
    private readonly IContainerConfig _containerConfig;
    private readonly IContainerNameFactory _containerNameFactory;
    private readonly ICommandExecutor _commandExecutor;
    private readonly ITemplateManager _templateManager;
    private readonly IFolderAnalyzer _folderAnalyzer;
    private readonly IExtendedLogger _logger;
    private readonly IFileSystem _fileSystem;
    /// <summary>
    /// _projectPath and _scanArguments are read once from the project context in the constructor
    /// and reused by every call.
    /// </summary>
    private readonly string _projectPath;
    private readonly IScanArguments _scanArguments;
    private readonly IExecutionTimeCollector _executionTimeCollector;

    public SandboxCreator(IReadOnlyCollection<IExecutionEnvironmentAnalyzer> executionEnvironmentAnalyzers,
        IDependencyResolutionConfigurationManager dependencyConfigurationManager,
        IProjectContextProvider projectContextProvider,
        IContainerConfig containerConfig,
        IContainerNameFactory containerNameFactory,
        ITemplateManager templateManager,
        ICommandExecutor commandExecutor,
        IFolderAnalyzer folderAnalyzer,
        IFileSystem fileSystem,
        IExtendedLogger logger,
        IExecutionTimeCollector executionTimeCollector)
    {
        _dependencyConfigurationManager = dependencyConfigurationManager;
        _executionEnvironmentAnalyzers = executionEnvironmentAnalyzers;
        _containerConfig = containerConfig;
        _containerNameFactory = containerNameFactory;
        _commandExecutor = commandExecutor;
        _templateManager = templateManager;
        _folderAnalyzer = folderAnalyzer;
        _fileSystem = fileSystem;
        _logger = logger;
        _executionTimeCollector = executionTimeCollector;
        (_projectPath, _scanArguments) = projectContextProvider.GetProjectContext();
    }

    /// <summary>
    /// The parameters are changed before ToSandboxParameter runs, so the serialized string embedded
    /// in the template already holds the environment count and names. The resource name returned
    /// comes from the template manager, not from the launch command.
    /// </summary>
    public async Task<string> CreateSandbox(SandboxParameters sandboxParameters)
    {
        var executionEnvironments = await _executionTimeCollector.CollectExecutionTimeAsync(GetExecutionEnvironments, "GetExecutionEnvironments");
        // The path depends only on InternalExecutionId. For example, id "abc" gives
        // source-resolver-abc.yml in the temp folder.
        var templateFilePath = CreateTempFilePath(_scanArguments.InternalExecutionId);

        sandboxParameters.PackageManagersCount = executionEnvironments.Count;
        // Each environment is turned into its string form through the cast that
        // ExecutionEnvironment defines.
        sandboxParameters.ExecutionEnvironments = executionEnvironments.Select(executionEnvironment => (string)executionEnvironment).ToList();
        var resourceName = await _templateManager.CreateSandboxTemplate(executionEnvironments, templateFilePath, sandboxParameters.ToSandboxParameter());
        try
        {
            // ExecuteCreateSandboxCommand throws on a non-zero exit code, so the ownership step
            // only runs after a successful launch.
            await ExecuteCreateSandboxCommand(templateFilePath, _scanArguments.InternalExecutionId);
            await ExecuteSetPermissionsOnVolumeFolders(executionEnvironments);
        }
        finally
        {
            // Runs whether the launch succeeds or throws, so the template file never outlives the
            // call.
            _fileSystem.DeleteFile(templateFilePath, _logger);
        }

        return resourceName;
    }

    /// <summary>
    /// Does nothing under Kubernetes. Under Docker it handles the main container first, then one
    /// container per environment, each named from the environment, ReleaseName and execution id.
    /// </summary>
    private async Task ExecuteSetPermissionsOnVolumeFolders(ISet<ExecutionEnvironment> environments)
    {
        if (!_containerConfig.IsKubernetes)
        {
            var mainContainerName = _templateManager.MainContainerName;
            await SetOwnershipOnScanFolders(mainContainerName);
            foreach (var executionEnvironment in environments)
            {
                var containerName = _containerNameFactory.GetContainerName(executionEnvironment, ContainerInitializer.ReleaseName, _scanArguments.InternalExecutionId);
                await SetOwnershipOnScanFolders(containerName);
            }
        }
    }

    private async Task SetOwnershipOnScanFolders(string containerName)
    {
        // Recursively sets owner and group to 65532 on this execution's scan folder and on
        // /tmp/signal. For example, id "abc" targets /tmp/scans/abc.
        var setPermissionsCommand = "chown -R 65532:65532 /tmp/scans/" + _scanArguments.InternalExecutionId + " /tmp/signal";
        // Runs as root (-u 0) inside the container whose id docker ps returns for the name filter.
        // The command's result is not checked.
        var execCommand = $"docker exec -u 0 $(docker ps -q -f name={containerName}) bash -c '{setPermissionsCommand}'";

        await _commandExecutor.ExecuteCommand(new CommandRequest(string.Empty, execCommand, ExecutionEnvironment.Default));
    }

    private async Task<ISet<ExecutionEnvironment>> GetExecutionEnvironments()
    {
        // The file list feeds the analyzers, and the whole step is timed as a separate
        // measurement.
        var relativeFilePaths = await DependencyResolutionFolderAnalyzerStep(_scanArguments);
        var executionEnvironments = await _executionTimeCollector.CollectExecutionTimeAsync(async () => await GetRequiredExecutionEnvironments(relativeFilePaths, _projectPath), "GetRequiredExecutionEnvironmentsProcess");

        foreach (var executionEnvironment in executionEnvironments)
        {
            // GetImage supplies the package-manager and version dimensions of each per-environment
            // metric.
            var (packageManager, compiledLanguageVersion) = executionEnvironment.GetImage();
            _logger.BuildMetric("ScanExecutionEnvironment")
                .WithDimension("tenant", _scanArguments.TenantId)
                .WithDimension("project", _scanArguments.ProjectId.ToString())
                .WithDimension("scan_id", _scanArguments.ScanId.ToString())
                .WithDimension("package_manager", packageManager)
                .WithDimension("version", compiledLanguageVersion)
                .Send();
        }

        return executionEnvironments;
    }

    private async Task<IEnumerable<string>> DependencyResolutionFolderAnalyzerStep(IScanArguments scanArguments)
    {
        // The include pattern combines the required files of all resolvers, so only files some
        // resolver needs are listed.
        var resolverRequirePattern = _dependencyConfigurationManager.GetAllResolverRequiredFilesPattern();
        var folderAnalyzerParameters = new FolderAnalyzerParameters
        {
            ExcludePattern = DefaultExcludePatterns.GetAdditionalScanExcludePattern(scanArguments),
            UserExcludePattern = scanArguments.ExcludePatterns ?? new ScanFilePattern(),
            IncludePattern = resolverRequirePattern
        };
        return await _executionTimeCollector.CollectExecutionTimeAsync(() => _folderAnalyzer.CollectFilesList(folderAnalyzerParameters), "CollectFileListProcess");
    }

    private async Task<ISet<ExecutionEnvironment>> GetRequiredExecutionEnvironments(IEnumerable<string> relativeFilePaths, string projectPath)
    {
        // A HashSet merges duplicates when several analyzers report the same environment.
        var executionEnvironments = new HashSet<ExecutionEnvironment>();
        foreach (var executionEnvironmentAnalyzer in _executionEnvironmentAnalyzers)
        {
            try
            {
                var executionEnvironmentCollection = await executionEnvironmentAnalyzer
                    .GetExecutionEnvironment(relativeFilePaths, projectPath);

                foreach (var executionEnvironment in executionEnvironmentCollection)
                {
                    executionEnvironments.Add(executionEnvironment);
                }
            }
            catch (Exception ex)
            {
                _logger.Warning($"Could not analyze execution environment with analyzer: {executionEnvironmentAnalyzer.GetType()}", ex);
            }
        }

        return executionEnvironments;
    }

    private async Task ExecuteCreateSandboxCommand(string templateFilePath, string internalExecutionId)
    {
        // Under Docker the compose project is named by the execution id and started detached with
        // up -d.
        var command = _containerConfig.IsKubernetes
            ? $"kubectl apply -f {templateFilePath}"
            : $"docker-compose -p {internalExecutionId} -f {templateFilePath} up -d";
        var sandboxDependenciesManagementOutput = await _commandExecutor.ExecuteCommand(new CommandRequest(string.Empty, command, ExecutionEnvironment.Default));

        // On a non-zero exit a count metric of 1 is sent, then StartingSandboxException carries
        // the full command result to the caller.
        if (sandboxDependenciesManagementOutput.ExitCode != 0)
        {
            _logger.BuildMetric("SandboxFailToStart")
                .WithDimension("tenant", _scanArguments.TenantId)
                .WithDimension("project", _scanArguments.ProjectId.ToString())
                .WithDimension("exit_code", sandboxDependenciesManagementOutput.ExitCode.ToString())
                .WithCountValue(1)
                .Send();

            throw new StartingSandboxException(sandboxDependenciesManagementOutput);
        }
    }

    public async Task<CommandResult> GetSandboxEvents(string resourceName)
    {
        // Outside Kubernetes there are no events to read, so an empty CommandResult is returned.
        if (!_containerConfig.IsKubernetes)
        {
            return new CommandResult();
        }
        // The resource name is quoted before being passed to grep, which keeps it a single
        // argument.
        var kubernetesCommand = $"kubectl get event | grep {QuoteShellArgument(resourceName)}";
        return await _commandExecutor.ExecuteCommand(new CommandRequest("./", kubernetesCommand, ExecutionEnvironment.Default) { Root = true });
    }

    /// <summary>
    /// Wraps the value in single quotes and turns each embedded quote into '\''. For example, a'b
    /// becomes 'a'\''b', and null becomes ''.
    /// </summary>
    private static string QuoteShellArgument(string value) => "'" + (value ?? string.Empty).Replace("'", "'\\''") + "'";

    private string CreateTempFilePath(string internalExecutionId) => _fileSystem.Path.Combine(_fileSystem.Path.GetTempPath(), $"source-resolver-{internalExecutionId}.yml");
}
