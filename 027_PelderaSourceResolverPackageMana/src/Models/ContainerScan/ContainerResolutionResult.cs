/*
 * Container scan output: the resolved images plus a map of layers keyed by string.
 */
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Linq;

namespace Peldera.SourceResolver.PackageManagersDomain.Models.ContainerScan
{
    public sealed class ContainerResolutionResult
    {
        [JsonConstructor]
        public ContainerResolutionResult(IEnumerable<ResolvedDockerImage> images = null, IDictionary<string, ContainerLayer>
            layers = null)
        {
            // A missing image list or layer map becomes an empty collection, and a given image
            // sequence is copied into a new list.
            ImagePaths = images?.ToList() ?? new List<ResolvedDockerImage>();
            Layers = layers ?? new Dictionary<string, ContainerLayer>();
        }

        public List<ResolvedDockerImage> ImagePaths { get; set; }
        public IDictionary<string, ContainerLayer> Layers { get; set; }
    }
}
