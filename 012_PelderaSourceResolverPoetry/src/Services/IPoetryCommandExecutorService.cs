/*
 * Poetry command-line operations used by the resolver services; dev defaults to true, which keeps
 * development dependencies in the output.
 */
using System.Threading.Tasks;
using Peldera.SourceResolver.CommandExecution;

namespace Peldera.SourceResolver.Poetry.Services;

public interface IPoetryCommandExecutorService
{
    Task<bool> IsPoetryInstalled();
    Task<CommandResult> InstallDependencies(string workingDirectory);
    Task<CommandResult> GenerateDependenciesVersions(string workingDirectory, bool dev = true);
    Task<CommandResult> GenerateDependencyTree(string workingDirectory, bool dev = true);
}
