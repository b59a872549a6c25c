/*
 * Declares the operations for running Maven-related commands in a working directory, checking
 * whether the Maven command line works, and checking whether the native resolver executable is
 * present.
 */
namespace Peldera.SourceResolver.Maven.CommandExecutor
{
    using System.Collections.Generic;
    using System.Threading.Tasks;
    using Peldera.SourceResolver.CommandExecution;
    using Peldera.SourceResolver.PackageManagersDomain;

    public interface IMavenCommandExecutor
    {
        Task<CommandResult> InvokeCliService(string workingDirectory, string command,
            IDictionary<string, string> environmentVariables = default);

        Task<bool> IsMavenInstalled();

        public bool IsNativeMavenApiInstalled();
    }
}
