/*
 * Reads JSON files or strings into typed objects with Newtonsoft.Json, and tells whether a string
 * holds a JSON object.
 */
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Peldera.SourceResolver.PackageManagersDomain.Services
{
    /// <summary>
    /// IJsonFileParser on Newtonsoft.Json with its default settings (property names matched
    /// case-insensitively).
    /// </summary>
    public sealed class JsonFileParser : IJsonFileParser
    {
        public T Parse<T>(string filePath) => ParseString<T>(File.ReadAllText(filePath));

        public T ParseString<T>(string serializedObject) => JsonConvert.DeserializeObject<T>(serializedObject);

        public bool IsJsonObject(string jsonString)
        {
            try
            {
                // Well-formed JSON that is an array or a plain value, such as "[1]" or "3", parses
                // but yields false; only text the reader rejects lands in the catch.
                return JToken.Parse(jsonString) is JObject;
            }
            catch (JsonReaderException)
            {
                return false;
            }
        }
    }
}
