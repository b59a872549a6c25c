/*
 * Extension that counts the distinct name@version strings across every layer of a container
 * result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Peldera.SourceResolver.PackageManagersDomain.Models.ContainerScan;

namespace Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan
{
    public static class SourceResolverResultExtensions
    {
        /// <summary>
        /// Count container packages from all layers, ignoring duplicates.
        /// </summary>
        public static int CountContainerPackages(this ContainerResolutionResult containerResolutionResult)
        {
            // Contains on a List is a linear scan, so each insert costs time proportional to the
            // packages already seen.
            var allPackages = new List<string>();

            foreach (var layer in containerResolutionResult.Layers.Values)
            {
                foreach (var package in layer.Packages)
                {
                    // Keying on name and version counts a package only once across layers: curl
                    // 7.0 in layers A and B gives 1, while curl 7.0 and curl 7.1 give 2.
                    var packageAndVersion = $"{package.Name}@{package.Version}";
                    if (!allPackages.Contains(packageAndVersion))
                    {
                        allPackages.Add(packageAndVersion);
                    }
                }
            }

            return allPackages.Count;
        }
    }
}
