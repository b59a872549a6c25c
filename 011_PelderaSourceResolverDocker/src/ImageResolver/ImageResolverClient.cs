/*
 * Drives the image resolver CLI end to end: it checks that the executable exists, picks up the
 * client proxy if one is configured, runs the Dockerfile scan into a temporary output file,
 * collects the CLI's log files and deserializes the JSON the CLI wrote. The scan arguments and
 * user context are read once in the constructor and reused on every call. A second run over the
 * scan's image list reuses the same output path after the first result has been read and the file
 * removed. Failures are logged and end in an early return; only a failed read or parse of the
 * output throws.
 */
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.CommandExecution;
using Peldera.SourceResolver.Docker.ImageResolver.CommandExecuter;
using Peldera.SourceResolver.Docker.ImageResolver.CommandGenerator;
using Peldera.SourceResolver.Infrastructure.FileSystem;
using Peldera.SourceResolver.Infrastructure.HttpRequests;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.Infrastructure.UserContextConfiguration;
using Peldera.SourceResolver.Infrastructure.Utils;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;
using Peldera.SourceResolver.PackageManagersDomain.Models;
using Peldera.SourceResolver.PackageManagersDomain.Models.ContainerScan;
using Newtonsoft.Json;
using Peldera.SourceResolver.Docker.ImageResolver.LogHandler;

namespace Peldera.SourceResolver.Docker.ImageResolver;


/// <summary>
/// Runs the external resolver over the given Dockerfiles, then over any images listed in the scan
/// arguments, and returns the parsed result of the last step that completed. It is the scan's
/// container resolver (see DockerRegistrarModule).
/// </summary>
public sealed class ImageResolverClient : IImageResolverClient, IContainerResolver
{
    private readonly IExtendedLogger _logger;
    private readonly IImageResolverCommandExecuter _imageResolverCommandExecuter;
    private readonly IClientProxyService _clientProxyService;
    private readonly IImageResolverCommandGenerator _imageResolverCommandGenerator;
    private readonly IFileSystem _fileSystem;
    private readonly IScanArguments _scanArguments;
    private readonly IImageResolverLogHandler _logHandler;
    private readonly IUserContext _userContext;

    public ImageResolverClient(IExtendedLogger logger, IImageResolverCommandExecuter imageResolverCommandExecuter,
        IUserContextProvider userContextProvider, IClientProxyService clientProxyService,
        IImageResolverCommandGenerator imageResolverCommandGenerator, IFileSystem fileSystem,
        IScanArgumentsProvider scanArgumentsProvider, IImageResolverLogHandler logHandler)
    {
        _logger = logger;
        _imageResolverCommandExecuter = imageResolverCommandExecuter;
        _clientProxyService = clientProxyService;
        _imageResolverCommandGenerator = imageResolverCommandGenerator;
        _fileSystem = fileSystem;
        _scanArguments = scanArgumentsProvider.GetScanArguments();
        _logHandler = logHandler;
        _userContext = userContextProvider.GetUserContext();
    }

    /// <summary>
    /// The Dockerfiles and settings files of the scan's Docker options, for the scan and tenant of
    /// the scan arguments.
    /// </summary>
    public Task<ContainerResolutionResult> ResolveContainers(string baseDirectory, ResolveOptions resolveOptions)
    {
        // Callers must pass DockerResolveOptions; any other ResolveOptions type makes this cast
        // throw InvalidCastException.
        var dockerResolveOptions = (DockerResolveOptions)resolveOptions;
        return ResolveDockerFiles(baseDirectory, _scanArguments.ScanId.ToString(), _scanArguments.TenantId,
            dockerResolveOptions.ContainerFiles, dockerResolveOptions.SettingsFiles);
    }

    public async Task<ContainerResolutionResult> ResolveDockerFiles(string baseDirectory, string scanId,
        string tenantId, IEnumerable<string> dockerFiles, IEnumerable<string>? settingsFiles = null)
    {
        // A result with both parts null is what is returned when the CLI is missing or the
        // Dockerfile step fails.
        ContainerResolutionResult containerResolutionResult = new(null, null);
        Proxy? proxy = null;
        if (!_imageResolverCommandExecuter.IsImageResolverCliExists())
        {
            _logger.Error("image-resolver CLI is not available, image-resolution ignored.");
            _logger.Debug($"image-resolver CLI not found at path {_imageResolverCommandGenerator.ExecutablePath}.");
            return containerResolutionResult;
        }

        // Proxy values are fetched only when a client proxy exists; otherwise proxy stays null and
        // the generator adds no proxy flags.
        if (_clientProxyService.GetClientProxy() != null)
        {
            proxy = _clientProxyService.GetProxyVariables();
        }

        var outputFilePath = _userContext.GetTempFilePath();
        // The action given here deletes the output file only if it exists, so it does nothing when
        // the CLI never wrote one.
        var disposableOutputFilePath = new Disposable(() =>
            {
                if (_fileSystem.FileExists(outputFilePath))
                {
                    _fileSystem.DeleteFile(outputFilePath);
                }
            },
            _logger);
        var command = _imageResolverCommandGenerator.BuildDockerFilesResolutionCommand(baseDirectory, scanId, tenantId,
            outputFilePath, dockerFiles, settingsFiles, proxy);

        // A null result is not treated as failure: logs are not collected and the exit-code check
        // is skipped, and the code still goes on to read the output file.
        var commandResult = await _imageResolverCommandExecuter.InvokeCli(command);
        if (commandResult is not null)
        {
            var logDirectory = _imageResolverCommandGenerator.GetLogsDirectory();
            _logHandler.CollectLogFiles(logDirectory);
        }

        // Only a non-zero exit code counts as failure; the CLI's error text is logged and the
        // empty result returned.
        if (commandResult is not null && commandResult.ExitCode != 0)
        {
            _logger.Error(
                $"ImageResolverCli dependency resolution step has failed with exit code {commandResult.ExitCode}, output error: {commandResult.Error}");
            return containerResolutionResult;
        }

        containerResolutionResult = await ReadContainerResolutionResult(outputFilePath);
        // The first output is removed here, before the image step writes to the same path.
        disposableOutputFilePath.Dispose();

        // ImageScanList is optional; null or empty skips the second run.
        if (_scanArguments.ImageScanList?.Count > 0)
        {
            command = _imageResolverCommandGenerator.BuildImagesResolutionCommand(_scanArguments.ImageScanList,
                outputFilePath, scanId, tenantId, proxy);
            commandResult = await _imageResolverCommandExecuter.InvokeCli(command);
            if (commandResult is not null)
            {
                var logDirectory = _imageResolverCommandGenerator.GetLogsDirectory();
                _logHandler.CollectLogFiles(logDirectory);
            }

            if (commandResult is not null && commandResult.ExitCode != 0)
            {
                _logger.Error(
                    $"ImageResolverCli image resolution step has failed with exit code {commandResult.ExitCode}, output error: {commandResult.Error}");
                // When the image step fails, the Dockerfile result already read is returned, not
                // the empty one.
                return containerResolutionResult;
            }

            // On success, the image result replaces the Dockerfile result instead of merging with
            // it.
            containerResolutionResult = await ReadContainerResolutionResult(outputFilePath);
            disposableOutputFilePath.Dispose();
        }

        return containerResolutionResult;
    }

    /// <summary>
    /// Reads the CLI's output file as JSON and logs the raw text at debug level first. Any read or
    /// parse exception is rethrown as JsonSerializationException naming the path, with the original
    /// as inner exception.
    /// </summary>
    private async Task<ContainerResolutionResult?> ReadContainerResolutionResult(
        string outputFilePath)
    {
        ContainerResolutionResult? consolidatedFromOutput;
        try
        {
            var outputData = await _fileSystem.ReadFileAsync(outputFilePath);
            _logger.Debug($"Response data from image-resolver cli: {outputData}");
            consolidatedFromOutput = JsonConvert.DeserializeObject<ContainerResolutionResult>(outputData);
        }
        catch (Exception ex)
        {
            throw new JsonSerializationException(
                $"Could not deserialize the resolved containers from {outputFilePath}", ex);
        }

        return consolidatedFromOutput;
    }
}
