using System.Threading.Tasks;
using Peldera.SourceResolver.CommandExecution;

namespace Peldera.SourceResolver.Bower.Services
{
    public interface IBowerCommandExecutor
    {
        Task<bool> IsInstalled();

        /// <summary>
        /// The dependency tree of the bower.json in the folder; throws when the command fails.
        /// </summary>
        Task<CommandResult> GetDependencyTree(string workingDirectory, string bowerAdditionalParameters);

        /// <summary>
        /// The dependency tree of one endpoint (name#version); the caller reads the exit code.
        /// </summary>
        Task<CommandResult> GetDependencyTreeForDependency(string workingDirectory, string dependency, string version, string bowerAdditionalParameters);

        Task CheckBowerDependencyTreeIsInstalled(string workingDirectory);

        Task<CommandResult> IsResolverInstalled(string resolver);
    }
}
