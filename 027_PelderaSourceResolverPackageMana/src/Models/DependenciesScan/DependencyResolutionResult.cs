using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan
{
    /// <summary>
    /// Reading picks V1 or V2 from the JSON shape; writing goes through the default serializer.
    /// </summary>
    [JsonConverter(typeof(DependencyResolutionResultConverter))]
    public class DependencyResolutionResult
    {
        /// <summary>
        /// A result with the given dependencies in the first tree form (none when null).
        /// </summary>
        public DependencyResolutionResult(IEnumerable<ResolvedDependencyV1> resolvedDependencies = null)
        {
            Dependencies = resolvedDependencies?.ToList() ?? Dependencies;
        }

        /// <summary>
        /// The dependencies in the first tree form, each with its children's ids. A result in the
        /// path form (V2) holds its own list; GetDependencies reads either.
        /// </summary>
        public List<ResolvedDependencyV1> Dependencies { get; protected set; } = new List<ResolvedDependencyV1>();

        public string PackageManagerFile { get; set; }

        [JsonConverter(typeof(StringEnumConverter))]
        public ResolvingModuleType ResolvingModuleType { get; set; }

        [JsonConverter(typeof(StringEnumConverter))]
        public DependencyResolverStatus DependencyResolverStatus { get; set; }

        public string Message { get; set; }

        public virtual IReadOnlyList<ResolvedDependency> GetDependencies() => Dependencies;

        public int GetDependenciesCount() => GetDependencies().Count;

        /// <summary>
        /// Removes the dependencies that match, or all of them when no condition is given.
        /// </summary>
        public virtual void RemoveAllDependencies(Predicate<ResolvedDependency> match = null) =>
            Dependencies.RemoveAll(dependency => match == null || match(dependency));

        /// <summary>
        /// The dependencies as the scan-results service takes them.
        /// </summary>
        public IEnumerable<ScanResults.DependencyDto> Map() =>
            GetDependencies().Select(dependency => new ScanResults.DependencyDto(
                dependency.Id.Name, dependency.Id.Version, dependency.Id.NodeId, dependency.IsDirect, dependency.IsDevelopment,
                ResolvingModuleType.ToString(), PackageManagerFile));
    }

    public static class DependencyResolutionResultExtensions
    {
        /// <summary>
        /// The result as the only item of an array, for callers that hand on a collection of
        /// results.
        /// </summary>
        public static DependencyResolutionResult[] ToArray(this DependencyResolutionResult dependencyResolutionResult) =>
            new[] { dependencyResolutionResult };
    }

    public sealed class DependencyResolutionResultConverter : JsonConverter
    {
        /// <summary>
        /// Only the abstract base type matches, so V1 and V2 are not taken over by this converter
        /// when they are the declared type.
        /// </summary>
        public override bool CanConvert(Type objectType) => objectType == typeof(DependencyResolutionResult);

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            var jObject = JObject.Load(reader);
            // Determine result type
            // Try to load only V2
            var token = jObject.GetValue(nameof(DependencyResolutionResultV2.DependenciesPath), StringComparison.OrdinalIgnoreCase);
            if (token != null)
            {
                return new DependencyResolutionResultV2(jObject);
            }

            // default is V1
            return new DependencyResolutionResultV1(jObject);
        }

        /// <summary>
        /// Writing is left to the default serializer.
        /// </summary>
        public override bool CanWrite => false;

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            throw new NotSupportedException();
        }
    }
}
