/*
 * Serializes and deserializes JSON with Newtonsoft.Json. The stream methods use one shared default
 * serializer, and the string and file methods use JsonConvert. Both paths pick up
 * JsonConvert.DefaultSettings when it is set.
 */
using System.IO;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace Peldera.SourceResolver.Infrastructure.Json
{
    /// <summary>
    /// Newtonsoft.Json; streams are left open for the caller.
    /// </summary>
    public sealed class CustomConverter : ICustomConverter
    {
        private static readonly JsonSerializer Serializer = JsonSerializer.CreateDefault();

        public async Task SerializeToStream<T>(T value, Stream stream)
        {
            // UTF8Encoding(false) writes no byte-order mark. The flush pushes the buffered text
            // into the stream before the writer is disposed, and leaveOpen keeps the stream usable
            // afterwards.
            await using var writer = new StreamWriter(stream, new UTF8Encoding(false), 4096, leaveOpen: true);
            Serializer.Serialize(writer, value);
            await writer.FlushAsync();
        }

        public T DeserializeFromStream<T>(Stream stream)
        {
            // The reader detects a byte-order mark when there is one and falls back to UTF-8
            // otherwise.
            using var reader = new JsonTextReader(new StreamReader(stream, Encoding.UTF8, true, 4096, leaveOpen: true));
            return Serializer.Deserialize<T>(reader);
        }

        /// <summary>
        /// The work is synchronous; it is only wrapped in a completed task.
        /// </summary>
        public Task<T> DeserializeFromString<T>(string json) =>
            Task.FromResult(JsonConvert.DeserializeObject<T>(json));

        public async Task<T> DeserializeFromJsonFile<T>(string filePath) =>
            JsonConvert.DeserializeObject<T>(await File.ReadAllTextAsync(filePath));
    }
}
