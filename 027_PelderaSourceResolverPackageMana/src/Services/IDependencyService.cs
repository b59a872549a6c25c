/*
 * Pairs a dependency type with an asynchronous check of whether it is installed.
 */
using Peldera.SourceResolver.Infrastructure;
using System.Threading.Tasks;

namespace Peldera.SourceResolver.PackageManagersDomain.Services
{
    public interface IDependencyService
    {
        DependencyType DependencyType { get; }

        Task<bool> IsInstalled();
    }
}
