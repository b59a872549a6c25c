/*
 * Implements those operations by passing command requests to the shared command executor. Only the
 * native-API check skips that executor: it tests the file system directly.
 */
namespace Peldera.SourceResolver.Maven.CommandExecutor
{
    using System.Collections.Generic;
    using System.Threading.Tasks;
    using Peldera.SourceResolver.CommandExecution;
    using Peldera.SourceResolver.Infrastructure.Utils;
    using Peldera.SourceResolver.PackageManagersDomain;

    public sealed class MavenCommandExecutor : IMavenCommandExecutor
    {
        private readonly ICommandExecutor _commandExecutor;
        /// <summary>
        /// Runs as a probe whose only role is to report whether it succeeds, so any failure reads
        /// as "Maven not installed".
        /// </summary>
        private const string CheckMavenInstallCommand = "mvn --version";

        public MavenCommandExecutor(ICommandExecutor commandExecutor)
        {
            _commandExecutor = commandExecutor;
        }

        public Task<CommandResult> InvokeCliService(string workingDirectory, string command,
            IDictionary<string, string> environmentVariables = default)
        {
            // The environment variables may be null (the default), and are passed through
            // unchanged.
            return _commandExecutor.ExecuteCommand(new CommandRequest(workingDirectory, command,
                environmentVariables));
        }

        public Task<bool> IsMavenInstalled()
        {
            return _commandExecutor.IsCommandSuccessfullyExecuted(new CommandRequest(CheckMavenInstallCommand));
        }

        public bool IsNativeMavenApiInstalled()
        {
            // Short-circuits, so on any non-Linux system the executable path is never checked and
            // the result is false.
            return OperatingSystem.IsLinux() && System.IO.File.Exists(MavenResolution.MavenResolverExecutablePath);
        }
    }
}
