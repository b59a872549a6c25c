/*
 * Runs the SwiftPM dependency resolution command for a manifest path under a diagnostics scope and
 * returns its CommandResult asynchronously.
 */
using System.Threading.Tasks;
using Peldera.SourceResolver.CommandExecution;
using Peldera.SourceResolver.Infrastructure.Diagnostics;

namespace Peldera.SourceResolver.SwiftPm.DependencyResolution
{
    public interface ISwiftPmCommandExecutor
    {
        Task<CommandResult> ExecuteDependencyResolutionCommand(IScanMetadataCollectionScope swiftScope, string manifestFileRelativePath);
    }
}
