/*
 * Immutable name and version of a package found in a container layer, filled from JSON through its
 * constructor.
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
