using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;

namespace Peldera.SourceResolver.Infrastructure.ProjectContextConfiguration
{
    public interface IProjectContext : IScanContext
    {
        /// <summary>
        /// Arguments the scan of this project was started with.
        /// </summary>
        ScanArguments ScanArguments { get; }

        /// <summary>
        /// Enables tuple deconstruction into project path and arguments.
        /// </summary>
        void Deconstruct(out string projectPath, out ScanArguments scanArguments);
    }
}
