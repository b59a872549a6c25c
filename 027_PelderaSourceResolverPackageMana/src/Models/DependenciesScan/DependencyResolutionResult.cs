using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;
using System;

namespace Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan
{
    /// <summary>
    /// Reading picks V1 or V2 from the JSON shape; writing goes through the default serializer.
    /// </summary>
    [JsonConverter(typeof(DependencyResolutionResultConverter))]
    public abstract class DependencyResolutionResult
    {
        public string PackageManagerFile { get; set; }

        [JsonConverter(typeof(StringEnumConverter))]
        public ResolvingModuleType ResolvingModuleType { get; set; }

        [JsonConverter(typeof(StringEnumConverter))]
        public DependencyResolverStatus DependencyResolverStatus { get; set; }

        public string Message { get; set; }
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
