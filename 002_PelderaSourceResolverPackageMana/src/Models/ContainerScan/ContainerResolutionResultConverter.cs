/*
 * Read-only Json.NET converter for ContainerResolutionResult that accepts either a top-level array
 * or an object. It loads the whole token first, then branches on its type. An array returns an
 * empty result. For an object, it looks up ImagePaths and Layers by case-insensitive name and
 * copies each one it finds. Layers is taken only when it is a JSON object, so other shapes keep
 * the constructor's empty dictionary.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Peldera.SourceResolver.PackageManagersDomain.Models.ContainerScan
{
    // We have this converter because previously the Layers field was an array of type ContainerLayer,
    // but it was changed to an IDictionary for performance reasons.
    public sealed class ContainerResolutionResultConverter : JsonConverter
    {
        public override bool CanConvert(Type objectType) => objectType == typeof(ContainerResolutionResult);

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            var jsonToken = JToken.Load(reader);
            var containerResolutionResult = new ContainerResolutionResult();

            // handle the case of reading an array
            if (jsonToken.Type == JTokenType.Array)
            {
                // The array's contents are dropped entirely, and the caller gets empty image and
                // layer collections.
                return containerResolutionResult;
            }

            var jsonObject = (JObject)jsonToken;

            // OrdinalIgnoreCase lets both "imagePaths" and "ImagePaths" match the property.
            var imagePaths = jsonObject.GetValue(
                nameof(ContainerResolutionResult.ImagePaths),
                StringComparison.OrdinalIgnoreCase);

            var layers = jsonObject.GetValue(
                nameof(ContainerResolutionResult.Layers),
                StringComparison.OrdinalIgnoreCase);

            if (imagePaths != null)
            {
                containerResolutionResult.ImagePaths = imagePaths.ToObject<List<ResolvedDockerImage>>();
            }

            // For example, {"layers": []} fails this type check, so Layers stays the empty
            // dictionary while ImagePaths may still be filled.
            if (layers != null && layers.Type == JTokenType.Object)
            {
                containerResolutionResult.Layers = layers.ToObject<IDictionary<string, ContainerLayer>>();
            }

            return containerResolutionResult;
        }

        /// <summary>
        /// With CanWrite false, Json.NET does not call WriteJson and falls back to its default
        /// serialization for this type.
        /// </summary>
        public override bool CanWrite => false;

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            throw new NotSupportedException();
        }
    }
}
