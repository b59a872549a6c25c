/*
 * Changes folder ownership and sets execute bits on non-Windows hosts by running shell commands
 * through a local executor. Both public methods return at once on Windows. Otherwise they quote
 * the path with EscapeForDoubleQuotes and run the command from the working directory. A nonzero
 * exit code throws UserManagementException with the command's error text.
 */
using System;
using System.Threading.Tasks;
using Peldera.Logging;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.CommandExecution;
using Peldera.SourceResolver.CommandExecution.Abstractions;
using Peldera.SourceResolver.CommandExecution.Local.Implementations;
using Peldera.SourceResolver.Infrastructure;
using Peldera.SourceResolver.Infrastructure.FileSystem;
using Peldera.SourceResolver.Infrastructure.OperatingSystem;
using Peldera.SourceResolver.Infrastructure.PermissionsManagement;
using Peldera.SourceResolver.Infrastructure.ProjectContextConfiguration;
using Peldera.SourceResolver.Infrastructure.ScanConfiguration;
using Peldera.SourceResolver.Infrastructure.UserContextConfiguration;

namespace Peldera.SourceResolver.PermissionsManagement;

public sealed class PermissionsManager : IPermissionsManager
{
    private readonly IExtendedLogger _logger;
    private readonly ICommandExecutor _commandExecutor;
    private readonly IOperatingSystemProvider _operatingSystemProvider;

    public PermissionsManager(IProjectContextProvider projectContextProvider, IProcessManager processManager, IFileSystem fileSystem,
        ISourceResolverConfiguration configuration, IExtendedLogger logger, ICancellationTokenProvider cancellationTokenProvider,
        IOperatingSystemProvider operatingSystemProvider)
    {
        _logger = logger;
        _operatingSystemProvider = operatingSystemProvider;
        // The executor is built here from the injected services, so every command this class runs
        // goes through this one local executor.
        _commandExecutor = new LocalCommandExecutor(projectContextProvider, processManager,
            fileSystem, configuration, logger, operatingSystemProvider, cancellationTokenProvider, null);
    }

    public async Task AssignExclusivePermissions(string path, IUserContext userContext)
    {
        if (_operatingSystemProvider.IsWindows())
        {
            return;
        }

        // The quoted path and the context's numeric uid and gid are passed to the script. Output
        // is logged only after a zero exit code; a failure surfaces as the exception instead.
        var chOwnResult = await _commandExecutor.ExecuteCommand(new CommandRequest("./",
            $"./scripts/set-folder-permissions.sh \"{EscapeForDoubleQuotes(path)}\" {userContext.UserId} {userContext.GroupId}")).ConfigureAwait(false);
        if (chOwnResult.ExitCode != 0)
        {
            throw new UserManagementException(
                $"Failed to assign exclusive permissions on folder '{path}' to user '{userContext.Username}': ${chOwnResult.Error}");
        }
        _logger.Debug("Applying exclusive user permissions:"+Environment.NewLine+chOwnResult.Output);
    }

    /// <summary>
    /// Lets the file be run (chmod +x); on Windows it returns without changing anything.
    /// </summary>
    public async Task MakeFileExecutable(string path, IUserContext userContext)
    {
        if (_operatingSystemProvider.IsWindows())
        {
            return;
        }

        // Here userContext appears only in the error message; the command itself uses just the
        // path.
        var chmodResult = await _commandExecutor.ExecuteCommand(new CommandRequest("./",
            $"chmod +x \"{EscapeForDoubleQuotes(path)}\"")).ConfigureAwait(false);
        if (chmodResult.ExitCode != 0)
        {
            throw new UserManagementException(
                $"Failed to make file '{path}' executable for user '{userContext.Username}': {chmodResult.Error}");
        }
    }

    /// <summary>
    /// Null becomes an empty string, and backslashes are escaped first so later added ones stay
    /// single. For example, a"$b becomes a\"\$b inside the double-quoted argument.
    /// </summary>
    private static string EscapeForDoubleQuotes(string value) =>
        (value ?? string.Empty).Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("$", "\\$").Replace("`", "\\`");
}
