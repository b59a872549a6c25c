/*
 * Checks the command executor on this machine: the working folder, environment merging, exit
 * codes, and separate standard output and error. The constructor makes a project folder with a
 * module subfolder. It then starts a scan for that folder with two scan-level variables through
 * StartScanWithUser, so every command runs in that scan's context.
 */
using Autofac;
using Peldera.SourceResolver.CommandExecution;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Xunit;

namespace SourceResolverFoundation.Tests;

/// <summary>
/// Commands run on this machine through bash, as the resolvers run their package managers.
/// </summary>
public sealed class CommandExecutionTests : IDisposable
{
    private readonly string _project = Path.Combine(Path.GetTempPath(), "command-execution-" + Guid.NewGuid());
    private readonly IContainer _container = FoundationContainer.Build();

    public CommandExecutionTests()
    {
        Directory.CreateDirectory(Path.Combine(_project, "module"));
        var scanArguments = new ScanArguments
        {
            EnvironmentVariables = new Dictionary<string, string> { ["SCAN_VARIABLE"] = "from-scan", ["SHARED"] = "scan" }
        };
        FoundationContainer.StartScanWithUser(_container, _project, scanArguments);
    }

    public void Dispose()
    {
        _container.Dispose();
        Directory.Delete(_project, true);
    }

    [Fact]
    public async Task RunsInItsFolderWithItsEnvironmentThroughTheUserContext()
    {
        var executor = _container.Resolve<ICommandExecutor>();

        // The script prints its working folder and three variables, writes to standard error and
        // exits with 3, so one call checks the folder, the environment, the error stream and the
        // exit code.
        var result = await executor.ExecuteCommand(new CommandRequest(Path.Combine(_project, "module"),
            "pwd; echo \"$SCAN_VARIABLE $SHARED $REQUEST_VARIABLE\"; echo oops >&2; exit 3",
            new Dictionary<string, string> { ["REQUEST_VARIABLE"] = "from-request", ["SHARED"] = "request" }));

        Assert.Equal(3, result.ExitCode);
        // SHARED is set by both the scan and the request, and the request's value is expected to
        // win; variables set in only one of them pass through unchanged.
        Assert.Equal(new[] { Path.Combine(_project, "module"), "from-scan request from-request" },
            result.Output.Split('\n', StringSplitOptions.RemoveEmptyEntries));
        Assert.Equal("oops", result.Error.Trim());
    }

    [Fact]
    public async Task ACommandWithoutAFolderRunsInTheProject()
    {
        var result = await _container.Resolve<ICommandExecutor>().ExecuteCommand(new CommandRequest("pwd"));

        Assert.Equal(0, result.ExitCode);
        // Without a folder, the command runs in the project folder given to StartScanWithUser.
        Assert.Equal(_project, result.Output.Trim());
    }

    [Fact]
    public async Task AFailingCommandIsReportedByItsExitCode()
    {
        var executor = _container.Resolve<ICommandExecutor>();

        Assert.True(await executor.IsCommandSuccessfullyExecuted(new CommandRequest("true")));
        Assert.False(await executor.IsCommandSuccessfullyExecuted(new CommandRequest("false")));
        var missing = await executor.ExecuteCommand(new CommandRequest("no-such-tool-h5 --version"));
        // 127 is the exit code bash gives for a command it cannot find, and the command's name is
        // expected in the error text.
        Assert.Equal(127, missing.ExitCode);
        Assert.Contains("no-such-tool-h5", missing.Error);
    }

    [Fact]
    public async Task TheOutputCanComeThroughAFile()
    {
        var result = await _container.Resolve<ICommandExecutor>().ExecuteCommandAndReadOutputFile(
            new CommandRequest(_project, "printf 'a \"quoted\" line'; echo warning >&2"));

        Assert.Equal(0, result.ExitCode);
        // printf writes no trailing newline and the quotes must survive the trip through the file,
        // so the output is compared exactly.
        Assert.Equal("a \"quoted\" line", result.Output);
        Assert.Equal("warning", result.Error.Trim());
    }
}
