/*
 * Counts the distinct packages across all layers of a container result, treating a package that
 * appears in several layers as one by its name@version key.
 */
using Peldera.Infra;
using Peldera.SourceResolver.PackageManagersDomain.Models.ContainerScan;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using System;
using System.Collections.Generic;

namespace Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan
{
    public static class SourceResolverResultExtensions
    {
        public static int CountContainerPackages(this ContainerResolutionResult containerResolutionResult)
        {
            var dependencies = new List<string>();
            foreach (var layer in containerResolutionResult.Layers.Values)
            {
                foreach (var package in layer.Packages)
                {
                    // Layer one with x 1 and y 2 plus layer two with x 1 gives the keys x@1 and
                    // y@2, for a count of 2.
                    var id = package.Name + "@" + package.Version;
                    if (!dependencies.Contains(id))
                        dependencies.Add(id);
                }
            }

            return dependencies.Count;
        }
    }
}
