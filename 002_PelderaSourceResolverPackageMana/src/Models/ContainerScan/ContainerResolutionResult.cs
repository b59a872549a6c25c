/*
 * Holds the resolved images and a map from layer ID to layer; the constructor substitutes empty
 * collections for null arguments, so a parameterless call yields an empty result.
 */
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace Peldera.SourceResolver.PackageManagersDomain.Models.ContainerScan
{
    public sealed class ContainerResolutionResult
    {
        public List<ResolvedDockerImage> ImagePaths { get; set; }

        /// <summary>Layer ID to layer.</summary>
        public IDictionary<string, ContainerLayer> Layers { get; set; }

        [JsonConstructor]
        public ContainerResolutionResult(
            IEnumerable<ResolvedDockerImage> images = null,
            IDictionary<string, ContainerLayer> layers = null)
        {
            // ToList builds a new list, so later edits to ImagePaths leave the caller's sequence
            // alone, while Layers keeps the dictionary passed in.
            ImagePaths = images?.ToList() ?? new List<ResolvedDockerImage>();
            Layers = layers ?? new Dictionary<string, ContainerLayer>();
        }
    }
}
