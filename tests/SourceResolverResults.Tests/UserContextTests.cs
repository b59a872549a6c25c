/*
 * Drives the user-context and permission services against the real operating system. A tenant ID
 * yields a created user, the project folder is handed over to that user, and commands then run as
 * it. Each test builds a host, a random tenant and a temp folder holding src/package.json. Dispose
 * removes the user with its home, then the folder, then the host.
 */
using System.Diagnostics;
using Autofac;
using Peldera.SourceResolver;
using Peldera.SourceResolver.CommandExecution;
using Peldera.SourceResolver.Infrastructure.OperatingSystem;
using Peldera.SourceResolver.Infrastructure.PermissionsManagement;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.Infrastructure.UserContextConfiguration;
using Xunit;

namespace SourceResolverResults.Tests;

/// <summary>
/// UserContextsManager and PermissionsManager as the container joins them: real users, groups and
/// owners through the scripts beside the test assembly (useradd, chown), run as root.
/// </summary>
public sealed class UserContextTests : IDisposable
{
    private readonly ResultsHost _host = new();
    /// <summary>
    /// '4' plus seven hex digits gives an eight-character tenant, so the user name 'u' + tenant is
    /// new for every test.
    /// </summary>
    private readonly string _tenant = "4" + Guid.NewGuid().ToString("N")[..7];
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "user-context-tests-" + Guid.NewGuid().ToString("N"));

    public UserContextTests()
    {
        Directory.CreateDirectory(Path.Combine(_folder, "src"));
        File.WriteAllText(Path.Combine(_folder, "src", "package.json"), "{}");
    }

    public void Dispose()
    {
        // This runs even if no user was created. Run ignores the exit code, so that case does not
        // make Dispose throw.
        Run("userdel", "-r", "u" + _tenant);
        Directory.Delete(_folder, true);
        _host.Dispose();
    }

    [Fact]
    public async Task ATenantGetsItsOwnUserOnceAndTheProjectFolderIsHandedToItAlone()
    {
        var scanArguments = _host.StartScan(new ScanArguments { TenantId = _tenant });
        var manager = _host.Scope.Resolve<IUserContextsManager>();
        var operatingSystem = _host.Scope.Resolve<IOperatingSystemProvider>();

        var userContext = manager.GetUserContext(_tenant, scanArguments, operatingSystem);
        await _host.Scope.Resolve<IPermissionsManager>().AssignExclusivePermissions(_folder, userContext);

        Assert.Equal("u" + _tenant, userContext.Username);
        // id prints the UID, the primary GID and the primary group's name. The context's IDs must
        // match the system's, and the group must be 'resolvers'.
        Assert.Equal($"{userContext.UserId} {userContext.GroupId} resolvers", Run("id", "-u", userContext.Username) + " " +
                                                                               Run("id", "-g", userContext.Username) + " " + Run("id", "-gn", userContext.Username));
        // A second request for the same tenant must return the same object rather than create
        // another user.
        Assert.Same(userContext, manager.GetUserContext(_tenant, scanArguments, operatingSystem));
        // Files inside must be owned by the user's UID:GID with mode 600. The folder itself must
        // get 700.
        Assert.Equal($"{userContext.UserId}:{userContext.GroupId} 600", Run("stat", "-c", "%u:%g %a", Path.Combine(_folder, "src", "package.json")));
        Assert.Equal("700", Run("stat", "-c", "%a", _folder));

        // The tenant's commands run as its user, inside the folder now its own.
        var executor = _host.Scope.Resolve<Func<IUserContext, ICommandExecutor>>()(userContext);
        var whoami = await executor.ExecuteCommand(new CommandRequest(_folder, "id -un && cat src/package.json"));
        // The output is the user name, a newline, then the file's '{}'.
        Assert.Equal($"u{_tenant}\n{{}}", whoami.Output.Trim());
    }

    [Fact]
    public async Task HandingOverAMissingFolderFails()
    {
        // This context for an existing account uses fixed IDs, so only the missing path can make
        // the handover throw.
        var userContext = new UserContext(1, 1, "daemon", new ScanArguments(), _host.Scope.Resolve<IOperatingSystemProvider>());

        await Assert.ThrowsAsync<UserManagementException>(() =>
            _host.Scope.Resolve<IPermissionsManager>().AssignExclusivePermissions(Path.Combine(_folder, "missing"), userContext));
    }

    /// <summary>
    /// Runs the command directly, with no shell, and returns trimmed standard output. Standard
    /// error is redirected but never read, and the exit code is not checked.
    /// </summary>
    private static string Run(string command, params string[] arguments)
    {
        var start = new ProcessStartInfo(command) { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var argument in arguments)
        {
            start.ArgumentList.Add(argument);
        }

        using var process = Process.Start(start)!;
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return output.Trim();
    }
}
