/*
 * Collects a layer's packages by running every distinct layer resolver over the layer file and
 * concatenating their results in resolver order.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Peldera.Logging.Abstractions.Interfaces;
using MoreLinq;

namespace Peldera.SourceResolver.Docker.PackageExtractor
{
    public sealed class FileSystemPackageExtractor : IPackageExtractor
    {
        private readonly IEnumerable<ILayerPackageResolver> _resolvers;
        private readonly IExtendedLogger _logger;

        public FileSystemPackageExtractor(IEnumerable<ILayerPackageResolver> resolvers, IExtendedLogger logger)
        {
            // Resolvers are deduplicated by ToString, which AbstractResolver defines as the type
            // name. Two registrations of the same resolver type therefore run once, and the first
            // one is kept.
            _resolvers = resolvers.DistinctBy(x => x.ToString());
            _logger = logger;
        }

        public IEnumerable<SystemPackageDto> GetPackages(string layerPath)
        {
            // The layer file name without its extension is used only in the log line.
            var layerFileName = Path.GetFileNameWithoutExtension(layerPath);
            var packages = new List<SystemPackageDto>();
            
            foreach (var resolver in _resolvers)
            {
                var resolverPackages = resolver.ResolvePackages(layerPath);
                
                _logger.Info($"Found {resolverPackages.Count()} packages for layer {layerFileName} with {resolver}");
                packages.AddRange(resolverPackages);
            }
            
            return packages;
        }
    }
}
