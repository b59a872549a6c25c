/*
 * Compresses text into GZip bytes.
 */
using System.IO.Compression;
using System.Text;

namespace Peldera.Infra;

public static class StringCompressor
{
    /// <summary>GZip of the UTF-8 bytes of <paramref name="text"/>.</summary>
    public static byte[] CompressString(string text)
    {
        var bytes = Encoding.UTF8.GetBytes(text);
        using var output = new MemoryStream();
        using (var gzip = new GZipStream(output, CompressionMode.Compress))
        {
            gzip.Write(bytes, 0, bytes.Length);
        }

        // The GZip stream must be disposed before output is read, because disposing writes the
        // remaining compressed data and the trailer.
        return output.ToArray();
    }
}
