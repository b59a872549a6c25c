/*
 * Clones a remote Git repository shallowly into a uniquely named temporary folder and deletes that
 * folder on disposal. The clone starts in the constructor and runs as a task. Dispose waits for
 * that task and removes the folder bottom-up, swallowing deletion failures.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Peldera.SourceResolver.CommandExecution;

namespace Peldera.SourceResolver.Carthage.PackageDownloader.PackageServices
{
    public sealed class GitTemporaryRepository : IDisposable
    {
        /// <summary>
        /// A shallow clone of depth 1. Both the URL and the target path sit inside double quotes,
        /// and the -- keeps the URL from being read as an option.
        /// </summary>
        private const string GitCloneArgs = "git clone --depth=1 -- \"{0}\" \"{1}\"  ";

        /// <summary>
        /// These characters could close the quoted URL or be expanded or split by a shell, so any
        /// one of them fails the clone before a command runs.
        /// </summary>
        private static readonly char[] UnsafeUrlCharacters = { '"', '`', '$', '\r', '\n', '\0' };

        private readonly ICommandExecutor _commandExecutor;

        string RemoteUrl { get; }

        Task<string> LocalTemporaryFolder { get; }

        public GitTemporaryRepository(ICommandExecutor commandExecutor, string remoteUrl)
        {
            RemoteUrl = remoteUrl;
            _commandExecutor = commandExecutor;
            // An exception for a bad URL or a failed clone is stored in this task. It surfaces
            // only when the task is awaited or its Result is read, as in Dispose, where it arrives
            // wrapped in an AggregateException.
            LocalTemporaryFolder = GetLocalTemporaryRepository();
        }

        private async Task<string> GetLocalTemporaryRepository()
        {
            if (RemoteUrl != null && RemoteUrl.IndexOfAny(UnsafeUrlCharacters) >= 0)
            {
                throw new Exception("Error: The remote repository url contains characters that are not allowed.");
            }

            var randomName = Guid.NewGuid().ToString();
            var tempFolder = Path.GetTempPath();
            var temporaryRepositoryPath = Path.Combine(tempFolder, randomName + ".git");
            var command = string.Format(GitCloneArgs, RemoteUrl, temporaryRepositoryPath);

            if (Directory.Exists(temporaryRepositoryPath))
            {
                DeleteRecursivelyRepository(temporaryRepositoryPath);
            }
                        
            // Joins the user and machine Path values with a semicolon and passes the result as the
            // command's Path.
            var path = Environment.GetEnvironmentVariable("Path", EnvironmentVariableTarget.User) + 
                       ";" + 
                       Environment.GetEnvironmentVariable("Path", EnvironmentVariableTarget.Machine);
            
            var result = await _commandExecutor.ExecuteCommand(new CommandRequest(tempFolder, command, new Dictionary<string, string>(){{"Path", path}}));

            return result.ExitCode != 0 
                ? throw new Exception($"Error: Failed to execute command '{command}' with following error:{result.Error}") 
                : temporaryRepositoryPath;
        }

        static void DeleteRecursivelyRepository(string temporaryPath)
        {
            var directoryInfo = new DirectoryInfo(temporaryPath);
            DeleteRecursivelyRepository(directoryInfo);   
        }

        static bool TryDeleteDir(DirectoryInfo dir)
        {
            try
            {
                dir.Delete(true);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
        
        static bool DeleteRecursivelyRepository(DirectoryInfo baseDir)
        {
            if (!baseDir.Exists)
            {
                return true;
            }

            // Children are deleted first, and the non-short-circuit & makes sure every sibling is
            // tried even after one fails. The folder itself is deleted only when all its children
            // succeeded.
            return baseDir.EnumerateDirectories().
                Select(dir => DeleteRecursivelyRepository(dir))
                .Aggregate(true, (a, b) => a & b) 
                    && TryDeleteDir(baseDir);
        }

        public void Dispose()
        {
            DeleteRecursivelyRepository(LocalTemporaryFolder.Result);
        }
    }
}
