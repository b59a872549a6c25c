/*
 * The first result form, whose dependencies each list their children as full ids. It is built
 * either from a list or from a loaded JObject, which the converter chooses when no
 * DependenciesPath key is present.
 */
using Peldera.Infra;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan
{

    public sealed class DependencyResolutionResultV1 : DependencyResolutionResult
    {
        [JsonConstructor]
        public DependencyResolutionResultV1(IEnumerable<ResolvedDependencyV1> resolvedDependencies = null)
        {
            // The base constructor has already set an empty list, which stays when
            // resolvedDependencies is null; otherwise the input is copied into a new list.
            Dependencies = resolvedDependencies?.ToList() ?? Dependencies;
        }

        /// <summary>
        /// Used by DependencyResolutionResultConverter. Keys are matched case-insensitively, and a
        /// missing key leaves the default value.
        /// Internal, so that a caller's new(null) outside this assembly takes the list constructor.
        /// </summary>
        internal DependencyResolutionResultV1(JObject jObject)
        {
            Ensure.NotNull(nameof(jObject), jObject);
            JToken token;
            token = jObject.GetValue(nameof(PackageManagerFile), StringComparison.OrdinalIgnoreCase);
            if (token != null)
            {
                PackageManagerFile = token.ToObject<string>();
            }

            token = jObject.GetValue(nameof(ResolvingModuleType), StringComparison.OrdinalIgnoreCase);
            if (token != null)
            {
                // ToObject accepts the enum name that the base property's StringEnumConverter
                // writes, and a number as well.
                ResolvingModuleType = token.ToObject<ResolvingModuleType>();
            }

            token = jObject.GetValue(nameof(Dependencies), StringComparison.OrdinalIgnoreCase);
            if (token != null)
            {
                // Each entry is built through ResolvedDependencyV1's JsonConstructor, and settable
                // properties such as Children are filled afterwards.
                Dependencies = token.ToObject<List<ResolvedDependencyV1>>();
            }

            token = jObject.GetValue(nameof(DependencyResolverStatus), StringComparison.OrdinalIgnoreCase);
            if (token != null)
            {
                DependencyResolverStatus = token.ToObject<DependencyResolverStatus>();
            }

            token = jObject.GetValue(nameof(Message), StringComparison.OrdinalIgnoreCase);
            if (token != null)
            {
                Message = token.ToObject<string>();
            }
        }
    }
}
