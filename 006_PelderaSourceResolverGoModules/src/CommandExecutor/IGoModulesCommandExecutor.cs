using System.Threading.Tasks;
using Peldera.SourceResolver.CommandExecution;

namespace Peldera.SourceResolver.GoModules.CommandExecutor
{
    public interface IGoModulesCommandExecutor
    {
        Task<bool> IsInstalled();

        /// <summary>
        /// Prints the module requirement graph of the module in workdir.
        /// </summary>
        Task<CommandResult> GenerateGraph(string workdir);

        /// <summary>
        /// Adds one requirement, name at version, to the module in workdir.
        /// </summary>
        Task<CommandResult> InstallDependency(string workdir, string name, string version);
    }
}
