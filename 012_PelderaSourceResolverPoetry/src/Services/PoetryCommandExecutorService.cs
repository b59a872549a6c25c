/*
 * Builds Poetry command lines and hands them to the command executor, returning the raw result;
 * callers are left to check exit codes.
 */
using CleanArchitecture.Attributes;
using Peldera.SourceResolver.CommandExecution;

namespace Peldera.SourceResolver.Poetry.Services;

[UseCase]
public sealed class PoetryCommandExecutorService : IPoetryCommandExecutorService
{
    private const string PoetryPath = "poetry";

    // Commands
    private const string CommandInstallDependencies = "install";
    private const string CommandGetDependencies = "show";

    // Flags
    private const string FlagVersion = "--version";
    private const string FlagNoDev = "--no-dev";
    private const string FlagTree = "--tree";

    private readonly ICommandExecutor _commandExecutor;

    public PoetryCommandExecutorService(ICommandExecutor commandExecutor)
    {
        _commandExecutor = commandExecutor;
    }

    public Task<bool> IsPoetryInstalled()
    {
        // Runs poetry --version without a working directory, and IsPoetryInstalled reports whether
        // that command succeeded.
        var commandRequest = new CommandRequest($"{PoetryPath} {FlagVersion}");

        return _commandExecutor.IsCommandSuccessfullyExecuted(commandRequest);
    }

    public Task<CommandResult> InstallDependencies(string workingDirectory)
    {
        var commandRequest = new CommandRequest(workingDirectory,
            $"{PoetryPath} {CommandInstallDependencies}");
        return _commandExecutor.ExecuteCommand(commandRequest);
    }

    public Task<CommandResult> GenerateDependenciesVersions(string workingDirectory, bool dev = true)
    {
        // With dev true the flag slot is empty and TrimEnd removes the trailing space, so the
        // command is poetry show; with dev false it becomes poetry show --no-dev.
        var shouldNotBeDev = dev ? string.Empty : FlagNoDev;
        var commandRequest = new CommandRequest(
            workingDirectory,
            $"{PoetryPath} {CommandGetDependencies} {shouldNotBeDev}".TrimEnd());
        return _commandExecutor.ExecuteCommand(commandRequest);
    }

    public Task<CommandResult> GenerateDependencyTree(string workingDirectory, bool dev = true)
    {
        // Follows the same pattern with the tree flag: poetry show --tree, or poetry show --tree
        // --no-dev when dev is false.
        var shouldNotBeDev = dev ? string.Empty : FlagNoDev;
        var commandRequest = new CommandRequest(
            workingDirectory,
            $"{PoetryPath} {CommandGetDependencies} {FlagTree} {shouldNotBeDev}".TrimEnd());
        return _commandExecutor.ExecuteCommand(commandRequest);
    }
}
