/*
 * Contract for sbt resolution: ResolveDependencies returns parsed dependency trees for a build
 * file path, and IsInstalled checks sbt against a given project directory.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Peldera.SourceResolver.PackageManagersDomain.Models;
using Peldera.SourceResolver.PackageManagersDomain.Services;
using Peldera.SourceResolver.Sbt.Models;

namespace Peldera.SourceResolver.Sbt.Services
{
    public interface ISbtService : IDependencyService
    {
        Task<IEnumerable<DependencyServiceResolutionResult<SbtTextTreeRow>>> ResolveDependencies(string fullFilePath);
        Task<bool> IsInstalled(string projectDirectory);
    }
}
