/*
 * Contract that lists the system packages found in a layer.
 */
using System.Collections.Generic;

namespace Peldera.SourceResolver.Docker.PackageExtractor
{
    public interface IPackageExtractor
    {
        IEnumerable<SystemPackageDto> GetPackages(string layerPath);
    }
}
