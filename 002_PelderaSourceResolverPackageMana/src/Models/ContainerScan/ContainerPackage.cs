/*
 * Immutable name and version pair that Json.NET fills through its constructor; unlike the layer,
 * null values pass through unchanged.
 */
using Newtonsoft.Json;

namespace Peldera.SourceResolver.PackageManagersDomain.Models.ContainerScan
{
    public sealed class ContainerPackage
    {
        public string Name { get; }
        public string Version { get; }

        [JsonConstructor]
        public ContainerPackage(string name, string version)
        {
            Name = name;
            Version = version;
        }
    }
}
