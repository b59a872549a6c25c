/*
 * Declares an asynchronous project scan that produces a source resolver result.
 */
using System.Threading.Tasks;
using Peldera.SourceResolver.PackageManagersDomain.Models;

namespace Peldera.SourceResolver
{
    public interface IScanExecutor
    {
        Task<SourceResolverResult> ScanProjectAsync();
    }
}
