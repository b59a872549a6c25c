/*
 * Holds the cached result for one layer: the packages found in it and its distribution string,
 * which DockerCacheHandler writes to and reads from the distributed cache.
 */
using System.Collections.Generic;
using Peldera.Infra;
using Peldera.SourceResolver.Docker.PackageExtractor;

namespace Peldera.SourceResolver.Docker.Cache
{
    public sealed class DockerCacheDto
    {
        public IEnumerable<SystemPackageDto> Packages { get; }
        public string Distribution { get; }

        public DockerCacheDto(IEnumerable<SystemPackageDto> packages, string distribution)
        {
            Packages = packages;
            Distribution = distribution;
        }
    }
}
