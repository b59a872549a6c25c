using System;
using System.Threading.Tasks;
using Peldera.SourceResolver.Infrastructure.Diagnostics;
using Peldera.SourceResolver.PackageManagersDomain.Models;
using Peldera.SourceResolver.Pip.Models;

namespace Peldera.SourceResolver.Pip.Services
{
    /// <summary>
    /// Installs one requirements file in a virtual environment of its own and reads the installed
    /// tree; disposing removes the environment.
    /// </summary>
    public interface IPipService : IDisposable
    {
        Task<bool> IsInstalled();

        Task<DependencyServiceResolutionResult<PipTextTreeRow>> ResolveDependencies(string requirementsFilePath, IScanMetadataCollectionScope scope);
    }
}
