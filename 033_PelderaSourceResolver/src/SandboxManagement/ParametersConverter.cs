/*
 * Turns SandboxParameters into a compact text form and back. ToSandboxParameter serializes to
 * JSON, encodes as UTF-8, gzips and then Base64-encodes the result. FromSandboxParameter reverses
 * the Base64 and gzip steps, then deserializes through the supplied ICustomConverter instead of
 * JsonConvert.
 */
namespace Peldera.SourceResolver.SandboxManagement;

using System;
using System.IO;
using System.IO.Compression;
using System.Threading.Tasks;
using Infrastructure.Json;
using Newtonsoft.Json;

public static class ParametersConverter
{
    public static string ToSandboxParameter(this SandboxParameters sandboxParameters)
    {
        var serializedParameters = JsonConvert.SerializeObject(sandboxParameters);
        return CompressString(serializedParameters);
    }

    public static async Task<SandboxParameters> FromSandboxParameter(this string parameters, ICustomConverter customConverter)
    {
        var decompressedParameters = DecompressString(parameters);
        return await customConverter.DeserializeFromString<SandboxParameters>(decompressedParameters);
    }

    private static string CompressString(string input)
    {
        var byteArray = System.Text.Encoding.UTF8.GetBytes(input);
        using var outputStream = new MemoryStream();
        // The gzip stream must be disposed before ToArray so its final compressed block is
        // written. leaveOpen keeps outputStream usable after that.
        using (var gzipStream = new GZipStream(outputStream, CompressionLevel.Optimal, leaveOpen: true))
        {
            gzipStream.Write(byteArray, 0, byteArray.Length);
        }

        var compressedBytes = outputStream.ToArray();
        return Convert.ToBase64String(compressedBytes);
    }

    private static string DecompressString(string compressedString)
    {
        // Input that is not Base64 throws FormatException here. Bytes that are not gzip data fail
        // when CopyTo runs.
        var compressedBytes = Convert.FromBase64String(compressedString);
        using var inputStream = new MemoryStream(compressedBytes);
        using var decompressedStream = new MemoryStream();
        using (var gzipStream = new GZipStream(inputStream, CompressionMode.Decompress))
        {
            gzipStream.CopyTo(decompressedStream);
        }

        var decompressedBytes = decompressedStream.ToArray();
        return System.Text.Encoding.UTF8.GetString(decompressedBytes);
    }
}
