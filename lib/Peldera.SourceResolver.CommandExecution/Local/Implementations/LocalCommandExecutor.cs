/*
 * All three public methods go through Execute. Execute builds the shell call, lets the user
 * context rewrite it unless the request is Root, applies environment variables and passes it to
 * IProcessManager with a newly requested scan token. ExecuteCommandAndReadOutputFile wraps the
 * command in a redirection to a temp file, puts the file's text in Output and deletes the file
 * however the run ends.
 */
using System.Diagnostics;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.CommandExecution.Abstractions;
using Peldera.SourceResolver.Infrastructure.FileSystem;
using Peldera.SourceResolver.Infrastructure.OperatingSystem;
using Peldera.SourceResolver.Infrastructure.ProjectContextConfiguration;
using Peldera.SourceResolver.Infrastructure.ScanConfiguration;
using Peldera.SourceResolver.Infrastructure.UserContextConfiguration;

namespace Peldera.SourceResolver.CommandExecution.Local.Implementations;

/// <summary>
/// Runs commands on this machine through a shell (bash, or cmd on Windows), in the request's
/// working directory or else the project's folder. The user context, when there is one, adapts
/// the process and its environment (e.g. to run as the tenant's user); a Root request and an
/// executor made without a user context run the command as the service's own account, with the
/// service's environment and the request's variables.
/// </summary>
public sealed class LocalCommandExecutor : ICommandExecutor
{
    private readonly IProjectContextProvider _projectContextProvider;
    private readonly IProcessManager _processManager;
    private readonly IFileSystem _fileSystem;
    private readonly IExtendedLogger _logger;
    private readonly IOperatingSystemProvider _operatingSystemProvider;
    private readonly ICancellationTokenProvider _cancellationTokenProvider;
    private readonly IUserContext _userContext;

    public LocalCommandExecutor(IProjectContextProvider projectContextProvider, IProcessManager processManager, IFileSystem fileSystem,
        ISourceResolverConfiguration configuration, IExtendedLogger logger, IOperatingSystemProvider operatingSystemProvider,
        ICancellationTokenProvider cancellationTokenProvider, IUserContext userContext)
    {
        _projectContextProvider = projectContextProvider;
        _processManager = processManager;
        _fileSystem = fileSystem;
        _logger = logger;
        _operatingSystemProvider = operatingSystemProvider;
        _cancellationTokenProvider = cancellationTokenProvider;
        _userContext = userContext;
    }

    public Task<CommandResult> ExecuteCommand(CommandRequest commandRequest) =>
        Execute(commandRequest, commandRequest.Command);

    public async Task<bool> IsCommandSuccessfullyExecuted(CommandRequest commandRequest) =>
        (await ExecuteCommand(commandRequest)).ExitCode == 0;

    public async Task<CommandResult> ExecuteCommandAndReadOutputFile(CommandRequest commandRequest)
    {
        // The temp path comes from the user context when the executor has one, even for Root
        // requests, and from DefaultUserFileSystem otherwise.
        var outputFile = (_userContext ?? (IUserFileSystem)DefaultUserFileSystem.Instance).GetTempFilePath();
        try
        {
            // The parentheses make the redirection cover the whole line. Without them, a && b >
            // file would capture only b. Standard error still comes back through the pipe.
            var result = await Execute(commandRequest, $"({commandRequest.Command}) > \"{outputFile}\"");
            // Only Output is replaced, so ExitCode and Error stay as the process reported them.
            result.Output = _fileSystem.ReadFile(outputFile);
            return result;
        }
        finally
        {
            // Runs whether the command succeeded, failed or threw, including on cancellation or a
            // failed read.
            _fileSystem.DeleteFile(outputFile);
        }
    }

    private async Task<CommandResult> Execute(CommandRequest commandRequest, string command)
    {
        var isWindows = _operatingSystemProvider.IsWindows();
        var processName = isWindows ? "cmd.exe" : "bash";
        // For bash, backslashes are doubled before quotes are escaped, so the backslashes added
        // for quotes are not doubled again. For example, echo "a" becomes -c "echo \"a\"". cmd
        // gets the line unchanged after /c.
        var arguments = isWindows ? $"/c {command}" : $"-c \"{command.Replace("\\", "\\\\").Replace("\"", "\\\"")}\"";
        // Only the CommandRequest constructor that takes env sets Env, so most requests arrive
        // here with null and an empty dictionary.
        var environment = commandRequest.Env ?? new Dictionary<string, string>();

        var startInfo = new ProcessStartInfo(processName, arguments) { WorkingDirectory = GetWorkingDirectory(commandRequest) };
        if (_userContext != null && !commandRequest.Root)
        {
            var (adaptedName, adaptedArguments, adaptedEnvironment) =
                _userContext.AdaptExecutionParams(processName, arguments, environment);
            // The adapted start info keeps only the working directory from the first one.
            startInfo = new ProcessStartInfo(adaptedName, adaptedArguments) { WorkingDirectory = startInfo.WorkingDirectory };
            if (adaptedEnvironment != null)
            {
                // Clear drops the inherited service variables so that only the adapted set reaches
                // the process. A null adapted set keeps the inherited variables and adds the
                // request's.
                startInfo.Environment.Clear();
                environment = adaptedEnvironment;
            }
        }

        foreach (var (name, value) in environment)
        {
            // Assigning through the indexer lets a request value override an inherited variable of
            // the same name instead of failing on the duplicate.
            startInfo.Environment[name] = value;
        }

        _logger.Debug($"Executing '{command}' in '{startInfo.WorkingDirectory}'");
        // A token is requested for each command. With CancellationTokenProvider, the timeout
        // starts at this call, so each command gets the full scan timeout.
        var token = _cancellationTokenProvider.GetScanCancellationToken().ScanCombinedCancellationToken;
        var result = await _processManager.Run(startInfo, token);
        // A non-zero exit is only logged and the result is returned normally, so callers must
        // check ExitCode themselves.
        if (result.ExitCode != 0)
        {
            _logger.Debug($"'{command}' exited with code {result.ExitCode}: {result.Error}");
        }

        return result;
    }

    private string GetWorkingDirectory(CommandRequest commandRequest)
    {
        if (!string.IsNullOrEmpty(commandRequest.WorkingDirectory))
        {
            return commandRequest.WorkingDirectory;
        }

        // Without a project context, the command runs in the process's current directory.
        return _projectContextProvider.GetProjectContext()?.ProjectPath ?? Directory.GetCurrentDirectory();
    }
}
