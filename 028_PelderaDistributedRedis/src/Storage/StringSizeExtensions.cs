namespace Peldera.Distributed.Redis.Storage;

public static class StringSizeExtensions
{
    /// <summary>
    /// Counts UTF-16 code units, not encoded bytes; "abc" gives 6.
    /// </summary>
    public static long SizeInBytes(this string payload)
    {
        // 2 bytes per character in payload (UTF-16)
        return payload.Length * 2L;
    }
}
