/*
 * Immutable layer record that Json.NET fills through its constructor, which turns a null parent ID
 * into an empty string and null packages into an empty list, so neither property is null.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Peldera.SourceResolver.PackageManagersDomain.Models.ContainerScan
{
    public sealed class ContainerLayer
    {
        public string ParentLayerId { get; }
        public IEnumerable<ContainerPackage> Packages { get; }

        [JsonConstructor]
        public ContainerLayer(string parentLayerId, IEnumerable<ContainerPackage> packages = null)
        {
            ParentLayerId = parentLayerId ?? string.Empty;
            Packages = packages ?? new List<ContainerPackage>();
        }
    }
}
