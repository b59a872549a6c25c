/*
 * Reads JSON into a generic type from a file or a string, and checks for objects.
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
