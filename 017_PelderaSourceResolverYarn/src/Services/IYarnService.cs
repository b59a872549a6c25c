using System.Threading.Tasks;
using Peldera.SourceResolver.Infrastructure;
using Peldera.SourceResolver.PackageManagersDomain.Services;

namespace Peldera.SourceResolver.Yarn.Services
{
    public interface IYarnService : IDependencyService
    {
        Task RunBuildCommand(string dirPath, bool ignoreDevDependencies = false);
    }
}
