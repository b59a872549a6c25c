/*
 * Decorates another ICommandExecutor. Each call runs the inner executor first, then Store builds a
 * log from the request and the result, uploads it and returns the inner result unchanged. The scan
 * id is read when the upload happens, and a fresh GUID gives each command its own key.
 */
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.Infrastructure.S3Storage;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;

namespace Peldera.SourceResolver.CommandExecution.Decorators;

/// <summary>
/// Keeps a copy of each command's output: after the command ran, its command line, exit code,
/// output and error are stored as "{scan id}/commands/{guid}.log" in the configured bucket. A
/// failed upload is logged and leaves the command's result as it is.
/// </summary>
public sealed class WriteToS3 : ICommandExecutor
{
    private readonly ICommandExecutor _commandExecutor;
    private readonly IS3StorageService _s3StorageService;
    private readonly IWriteToS3Configuration _configuration;
    private readonly IScanArgumentsProvider _scanArgumentsProvider;
    private readonly IExtendedLogger _logger;

    public WriteToS3(ICommandExecutor commandExecutor, IS3StorageService s3StorageService, IWriteToS3Configuration configuration,
        IScanArgumentsProvider scanArgumentsProvider, IExtendedLogger logger)
    {
        _commandExecutor = commandExecutor;
        _s3StorageService = s3StorageService;
        _configuration = configuration;
        _scanArgumentsProvider = scanArgumentsProvider;
        _logger = logger;
    }

    public async Task<CommandResult> ExecuteCommand(CommandRequest commandRequest) =>
        await Store(commandRequest, await _commandExecutor.ExecuteCommand(commandRequest));

    /// <summary>
    /// Calls this class's own ExecuteCommand rather than the inner check, so the success check is
    /// stored as well.
    /// </summary>
    public async Task<bool> IsCommandSuccessfullyExecuted(CommandRequest commandRequest) =>
        (await ExecuteCommand(commandRequest)).ExitCode == 0;

    /// <summary>
    /// Here the inner Output is the content of the redirected file, so the file's text is what gets
    /// stored.
    /// </summary>
    public async Task<CommandResult> ExecuteCommandAndReadOutputFile(CommandRequest commandRequest) =>
        await Store(commandRequest, await _commandExecutor.ExecuteCommandAndReadOutputFile(commandRequest));

    private async Task<CommandResult> Store(CommandRequest commandRequest, CommandResult result)
    {
        // Scan id 42 gives 42/commands/{guid}.log. When GetScanArguments returns null the prefix
        // is empty, so the key starts with /commands/.
        var key = $"{_scanArgumentsProvider.GetScanArguments()?.ScanId}/commands/{Guid.NewGuid()}.log";
        // The layout is the command line, then an exit-code line, then the full output and error
        // under their --- markers, in that order.
        var content = $"{commandRequest.Command}{Environment.NewLine}exit code: {result.ExitCode}{Environment.NewLine}" +
                      $"--- output ---{Environment.NewLine}{result.Output}{Environment.NewLine}--- error ---{Environment.NewLine}{result.Error}";
        try
        {
            await _s3StorageService.UploadObjectAsync(content, key, _configuration.BucketName);
        }
        catch (Exception exception)
        {
            // The key is logged so the upload that failed can be matched to its command.
            _logger.Error($"Failed to store the output of '{commandRequest.Command}' as {key}", exception);
        }

        return result;
    }
}
