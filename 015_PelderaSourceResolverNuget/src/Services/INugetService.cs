/*
 * Contract for the NuGet dependency service: resolve a project's lock file, optionally with a
 * NuGet config, and report whether neither restore CLI can be run.
 */
using System.Threading.Tasks;
using Peldera.Infra;
using Peldera.SourceResolver.Infrastructure.Diagnostics;
using Peldera.SourceResolver.Nuget.Models;
using Peldera.SourceResolver.PackageManagersDomain.Services;

namespace Peldera.SourceResolver.Nuget.Services
{
    public interface INugetService : IDependencyService
    {
        Task<Maybe<ProjectLockFile>> ResolveDependencies(string fullFilePath, IScanMetadataCollectionScope scope, string nugetConfigPath = null);
        Task<bool> IsUnableToResolveThroughCli();
    }
}
