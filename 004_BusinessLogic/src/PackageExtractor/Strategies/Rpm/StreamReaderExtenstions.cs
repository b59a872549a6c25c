using System.Buffers.Binary;

namespace BusinessLogic.PackageExtractor.Strategies.Rpm;

public static class StreamReaderExtenstions
{
    /// <summary>
    /// Throws if fewer than four bytes remain after the offset, because Array.Copy checks the
    /// bounds.
    /// </summary>
    public static uint ReadUInt32Le(this byte[] data, long offset)
    {
        var v = new byte[4];

        // Copy the four bytes at the offset into the temporary array
        Array.Copy(data, offset, v, 0, 4);

        // Unpack the integer from the little-endian byte array
        return BinaryPrimitives.ReadUInt32LittleEndian(v);
    }

    public static uint ReadUint16Le(this byte[] data, long offset)
    {
        var v = new byte[2];

        // Copy the two bytes at the offset into the temporary array
        Array.Copy(data, offset, v, 0, 2);

        // Unpack the integer from the little-endian byte array
        return BinaryPrimitives.ReadUInt16LittleEndian(v);
    }

    public static int ReadInt16Le(this byte[] data, long offset)
    {
        var v = new byte[2];

        System.Array.Copy(data, offset, v, 0, 2);

        return BinaryPrimitives.ReadInt16LittleEndian(v);
    }

    public static int ReadInt32Be(this byte[] data, long offset)
    {
        var v = new byte[sizeof(int)];

        Array.Copy(data, offset, v, 0, 4);

        return BinaryPrimitives.ReadInt32BigEndian(v);
    }

    public static uint ReadUInt32Be(this byte[] data, long offset)
    {
        var v = new byte[sizeof(uint)];

        Array.Copy(data, offset, v, 0, 4);

        return BinaryPrimitives.ReadUInt32BigEndian(v);
    }

    /// <summary>
    /// Returns the bytes in [from, to). An empty or reversed range gives an empty array. A range
    /// that runs past the end gives a zero-filled array of the requested length rather than
    /// throwing, so callers must not treat the content as real data.
    /// </summary>
    public static byte[] GetData(this byte[] data, long from, long to)
    {
        var length = to - from;

        if (length <= 0) return Array.Empty<byte>();

        var dataArray = new byte[length];

        if (from + length <= data.Length) Array.Copy(data, from, dataArray, 0, length);

        return dataArray;
    }
}
