/*
 * One image layer read from JSON: the id of its parent layer and the packages found in it.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace Peldera.SourceResolver.PackageManagersDomain.Models.ContainerScan
{
    public sealed class ContainerLayer
    {
        public string ParentLayerId { get; }

        public IEnumerable<ContainerPackage> Packages { get; }

        [JsonConstructor]
        public ContainerLayer(string parentLayerId, IEnumerable<ContainerPackage> packages = null)
        {
            // Null inputs become an empty id and an empty list, so readers of a constructed layer
            // get no null here.
            ParentLayerId = parentLayerId ?? string.Empty;
            Packages = packages ?? new List<ContainerPackage>();
        }
    }
}
