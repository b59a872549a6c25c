namespace Peldera.Infra;

public static class StreamExtensions
{
    /// <summary>
    /// Reads the stream from its current position to its end.
    /// </summary>
    public static async Task<IReadOnlyCollection<byte>> ToBytesAsync(this Stream stream)
    {
        using var buffer = new MemoryStream();
        await stream.CopyToAsync(buffer);
        return buffer.ToArray();
    }
}
