/*
 * Contract that lists the system packages found at an already extracted layer path.
 */
using System.Collections.Generic;
using JetBrains.Annotations;
using Newtonsoft.Json;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.PackageManagersDomain.Exceptions;

namespace Peldera.SourceResolver.Docker.PackageExtractor
{
    public interface ILayerPackageResolver
    {
        IEnumerable<SystemPackageDto> ResolvePackages(string extractedLayerPath);
    }
}
