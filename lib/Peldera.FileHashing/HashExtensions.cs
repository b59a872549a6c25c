using System.Security.Cryptography;

namespace Peldera.FileHashing.Extensions;

public static class HashExtensions
{
    /// <summary>
    /// Lower-case hexadecimal, two digits a byte.
    /// </summary>
    public static string ToHexString(this byte[] bytes) => Convert.ToHexStringLower(bytes);

    public static string CalculateSha(this byte[] bytes, HashType hashType) =>
        (hashType == HashType.Sha256 ? SHA256.HashData(bytes) : SHA1.HashData(bytes)).ToHexString();

    /// <summary>
    /// The SHA-1 of the content without its ASCII white space (space, tab, line breaks, vertical
    /// tab, form feed), so that files that differ only in layout get the same hash. Bytes above
    /// 127 are kept: in UTF-8 they are parts of other characters.
    /// </summary>
    public static string CalculateSpacelessSha1(this IReadOnlyCollection<byte> bytes) =>
        bytes.Where(b => b is not ((byte)' ' or (byte)'\t' or (byte)'\n' or (byte)'\r' or 0x0B or 0x0C)).ToArray()
            .CalculateSha(HashType.Sha1);
}
