/*
 * Selects the digest CalculateSha computes: SHA-256 for Sha256, SHA-1 otherwise.
 */
namespace Peldera.FileHashing.Extensions;

public enum HashType
{
    Sha1,
    Sha256
}
