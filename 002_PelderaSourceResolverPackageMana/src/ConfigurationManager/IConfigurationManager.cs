using System.Collections.Generic;
using System.Threading.Tasks;
using Peldera.SourceResolver.CommandExecution.ExecutionEnvironments;

namespace Peldera.SourceResolver.PackageManagersDomain.ConfigurationManager
{
    /// <summary>
    /// Applies the configuration files found in a project to a package manager's settings in the
    /// execution environments that run it.
    /// </summary>
    public interface IConfigurationManager
    {
        Task ApplyTransformations(string projectPath, IReadOnlyCollection<ExecutionEnvironment> executionEnvironments,
            IReadOnlyCollection<string> configurationFiles);
    }
}
