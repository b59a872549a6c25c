/*
 * Reads a container result from JSON and accepts either an object with ImagePaths and Layers or a
 * bare array. An array yields an empty result, and writing is left to the default serializer.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;

namespace Peldera.SourceResolver.PackageManagersDomain.Models.ContainerScan
{
    public sealed class ContainerResolutionResultConverter : JsonConverter
    {
        public override bool CanConvert(Type objectType) => objectType == typeof(ContainerResolutionResult);

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue,
            JsonSerializer serializer)
        {
            var jToken = JToken.Load(reader);
            var resultData = new ContainerResolutionResult();
            if (jToken.Type == JTokenType.Array)
            {
                return resultData;
            }
            var jObject = (JObject)jToken;
            // Keys match in any case, so imagePaths and IMAGEPATHS both work; a missing key keeps
            // the empty default.
            var tokenImagePath =  jObject.GetValue(nameof(resultData.ImagePaths), StringComparison.OrdinalIgnoreCase);
            var tokenLayers =  jObject.GetValue(nameof(resultData.Layers), StringComparison.OrdinalIgnoreCase);

            if (tokenImagePath != null)
            {
                resultData.ImagePaths = tokenImagePath.ToObject<List<ResolvedDockerImage>>();
            }

            // Layers is read only when it is a JSON object; any other shape, such as an array,
            // keeps the empty dictionary.
            if (tokenLayers != null && tokenLayers.Type == JTokenType.Object)
            {
                resultData.Layers = tokenLayers.ToObject<IDictionary<string, ContainerLayer>>();
            }
            return resultData;
        }

        /// <summary>
        /// With CanWrite false the serializer writes the object itself and never calls WriteJson.
        /// </summary>
        public override bool CanWrite => false;

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            throw new NotSupportedException();
        }
    }
}
