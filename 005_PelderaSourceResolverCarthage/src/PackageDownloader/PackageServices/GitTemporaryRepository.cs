/*
 * Makes a shallow clone of a remote git repository into a new GUID-named folder under the system
 * temp path, then deletes that folder on disposal. The constructor starts the clone at once and
 * keeps the pending task. Dispose blocks on that task for the path, so a failed clone surfaces
 * there as an exception. Deletion handles subdirectories before their parent.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Peldera.SourceResolver.CommandExecution;

namespace Peldera.SourceResolver.Carthage.PackageDownloader.PackageServices;

public sealed class GitTemporaryRepository : IDisposable {
    /// <summary>
    /// {0} is the remote URL and {1} the destination; "--" makes git treat the URL as a positional
    /// argument even if it starts with a dash.
    /// </summary>
    private const string GitCloneArgs = "git clone --depth=1 -- \"{0}\" \"{1}\"  ";

    private readonly ICommandExecutor _commandExecutor;

    public GitTemporaryRepository(ICommandExecutor commandExecutor, string remoteUrl) {
        RemoteUrl = remoteUrl;
        _commandExecutor = commandExecutor;
        LocalTemporaryFolder = GetLocalTemporaryRepository();
    }


    private string RemoteUrl { get; }
    /// <summary>
    /// The started clone task, not awaited by the constructor.
    /// </summary>
    private Task<string> LocalTemporaryFolder { get; }


    private async Task<string> GetLocalTemporaryRepository() {
        var randomName = Guid.NewGuid().ToString();
        var tempPath = Path.GetTempPath();
        var temporaryRepositoryPath = Path.Combine(tempPath, randomName + ".git");

        // The URL is wrapped in double quotes in the command, so an embedded quote would end that
        // argument early.
        if (RemoteUrl != null && RemoteUrl.Contains('"'))
            throw new ArgumentException("The remote url must not contain quote characters.");

        var command = string.Format(GitCloneArgs, RemoteUrl, temporaryRepositoryPath);

        if (Directory.Exists(temporaryRepositoryPath))
            DeleteRecursivelyRepository(temporaryRepositoryPath);

        // Joins the user and machine Path values with ';' for the child process environment.
        var environmentVariables = Environment.GetEnvironmentVariable("Path", EnvironmentVariableTarget.User) + ";" +
                                   Environment.GetEnvironmentVariable("Path", EnvironmentVariableTarget.Machine);

        var request = new CommandRequest(tempPath, command,
                                         new Dictionary<string, string> { { "Path", environmentVariables } });

        var commandResult = await _commandExecutor.ExecuteCommand(request);

        if (commandResult.ExitCode != 0)
            throw new Exception($"Error: Failed to execute command '{command}' with following error:{commandResult.Error}");

        return temporaryRepositoryPath;
    }

    private static void DeleteRecursivelyRepository(string temporaryPath) {
        DeleteRecursivelyRepository(new DirectoryInfo(temporaryPath));
    }

    /// <summary>
    /// Swallows any failure and returns false so the parent folder is left in place.
    /// </summary>
    private static bool TryDeleteDir(DirectoryInfo dir) {
        try {
            dir.Delete(true);
            return true;
        }
        catch (Exception) {
            return false;
        }
    }

    private static bool DeleteRecursivelyRepository(DirectoryInfo baseDir) {
        if (!baseDir.Exists)
            return true;

        // Uses & rather than && so every child is tried; results true, false, true give false and
        // the base stays.
        var subDirDeleted = baseDir
                           .EnumerateDirectories()
                           .Select(DeleteRecursivelyRepository)
                           .Aggregate(true, (a, b) => a & b);

        return subDirDeleted && TryDeleteDir(baseDir);
    }

    public void Dispose() {
        DeleteRecursivelyRepository(LocalTemporaryFolder.Result);
    }
}
