/*
 * Deserializes JSON into T from a file path or a string, and tests whether a string is a JSON
 * object.
 */
namespace Peldera.SourceResolver.PackageManagersDomain.Services
{
    public interface IJsonFileParser
    {
        T Parse<T>(string filePath);

        T ParseString<T>(string serializedObject);
        bool IsJsonObject(string jsonString);
    }
}
