using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.Infrastructure.ScanMetadata;

namespace Peldera.SourceResolver.Infrastructure.ProjectContextConfiguration
{
    public interface IProjectContext : IScanContext
    {
        /// <summary>
        /// Arguments the scan of this project was started with.
        /// </summary>
        ScanArguments ScanArguments { get; }

        /// <summary>
        /// The private package the scan was started for; its values are null when there is none.
        /// </summary>
        IPrivateDependencyInfo PrivateDependencyInfo { get; }

        /// <summary>
        /// Enables tuple deconstruction into project path and arguments.
        /// </summary>
        void Deconstruct(out string projectPath, out ScanArguments scanArguments);
    }
}
