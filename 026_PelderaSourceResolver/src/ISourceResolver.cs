/*
 * Declares the entry point that scans a project directory with client scan arguments and returns
 * the resolver result.
 */
using System.Threading.Tasks;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.PackageManagersDomain.Models;

namespace Peldera.SourceResolver
{
    public interface ISourceResolver
    {
        Task<SourceResolverResult> ScanProjectAsync(string projectPath, ScanArguments clientScanArguments);
    }
}
