/*
 * SHA-1 helpers that return the hash as the string from ToHexString; the stream and byte overloads
 * hash with SHA1 directly, while the whitespace variant delegates to the CalculateSpacelessSha1
 * extension.
 */
using System.Security.Cryptography;
using Peldera.Infra;
using Peldera.FileHashing.Extensions;

namespace Peldera.SourceResolver.FolderAnalysis
{
    public static class Sha1Utils
    {
        public static string CalculateSha1(Stream stream)
        {
            Ensure.NotNull(nameof(stream), stream);

            using SHA1 sha1 = SHA1.Create();

            // Hashes from the stream's current position to its end.
            byte[] hashBytes = sha1.ComputeHash(stream);

            return hashBytes.ToHexString();
        }

        public static string CalculateSha1(IReadOnlyCollection<byte> bytes)
        {
            Ensure.NotNull(nameof(bytes), bytes);

            using SHA1 sha1 = SHA1.Create();

            // The collection is copied into an array because ComputeHash takes a byte array.
            byte[] hashBytes = sha1.ComputeHash(bytes.ToArray());

            return hashBytes.ToHexString();
        }

        public static string CalculateSha1IgnoreWhitespace(IReadOnlyCollection<byte> bytes)
        {
            Ensure.NotNull(nameof(bytes), bytes);

            return bytes.CalculateSpacelessSha1();
        }
    }
}
