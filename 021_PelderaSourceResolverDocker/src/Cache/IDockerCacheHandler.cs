/*
 * Contract for the per-layer cache. GetData returns the cached entries for the given layer hashes,
 * and PutData stores new package and distribution results keyed by layer hash.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Peldera.SourceResolver.Docker.PackageExtractor;
using Peldera.Distributed.Cache;
using Peldera.Logging.Abstractions.Interfaces;

namespace Peldera.SourceResolver.Docker.Cache
{
    public interface IDockerCacheHandler
    {
        Task<IDictionary<string, DockerCacheDto>> GetData(IEnumerable<string> allExistingLayers);

        Task PutData(
            IDictionary<string, IEnumerable<SystemPackageDto>> packages,
            IDictionary<string, string> distributions);
    }
}
