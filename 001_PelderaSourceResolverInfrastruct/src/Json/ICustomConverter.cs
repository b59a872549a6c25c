using System.IO;
using System.Threading.Tasks;

namespace Peldera.SourceResolver.Infrastructure.Json
{
    /// <summary>
    /// JSON reading and writing with the project's serializer settings.
    /// </summary>
    public interface ICustomConverter
    {
        Task SerializeToStream<T>(T value, Stream stream);

        T DeserializeFromStream<T>(Stream stream);

        Task<T> DeserializeFromString<T>(string json);

        Task<T> DeserializeFromJsonFile<T>(string filePath);
    }
}
