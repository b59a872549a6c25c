/*
 * Contract for reinstalling one package.json's dependencies one Yarn package at a time.
 */
using System.Threading.Tasks;

namespace Peldera.SourceResolver.Yarn.Services
{
    public interface IYarnFallbackService
    {
        public Task ApplyFallbackSystem(string packageJsonFilePath, bool ignoreDevDependencies = false);
    }
}
