/*
 * Exception carrying only a message about resolving an SBOM fingerprint.
 */
namespace Peldera.SourceResolver.Exceptions;

public sealed class SbomFingerprintResolutionException : Exception
{
    public SbomFingerprintResolutionException(string message) : base(message)
    {
    }
}
