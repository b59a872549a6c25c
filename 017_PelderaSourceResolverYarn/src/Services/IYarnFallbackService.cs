using System.Threading.Tasks;

namespace Peldera.SourceResolver.Yarn.Services
{
    public interface IYarnFallbackService
    {
        Task ApplyFallbackSystem(string packageJsonFilePath, bool ignoreDevDependencies = false);
    }
}
