/*
 * Holds one package name and version found in a layer, shown as name@version in logs. Converts
 * sequences of them into ContainerPackage for the scan result.
 */
using System.Collections.Generic;
using System.Linq;
using Peldera.SourceResolver.PackageManagersDomain.Models.ContainerScan;

namespace Peldera.SourceResolver.Docker.PackageExtractor
{
    public sealed class SystemPackageDto
    {
        public string Package { get; }
        public string Version { get; }

        public SystemPackageDto(string package, string version)
        {
            Package = package;
            Version = version;
        }

        public override string ToString()
        {
            return $"{Package}@{Version}";
        }

        /// <summary>
        /// The Select is lazy, so each enumeration creates new ContainerPackage objects.
        /// </summary>
        public static IEnumerable<ContainerPackage> ToPackage(IEnumerable<SystemPackageDto> packages)
        {
            return packages.Select(x => new ContainerPackage(x.Package, x.Version));
        }
    }
}
