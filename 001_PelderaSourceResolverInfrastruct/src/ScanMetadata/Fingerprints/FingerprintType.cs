namespace Peldera.SourceResolver.Infrastructure.ScanMetadata.Fingerprints
{
    // WARNING: DO NOT CHANGE THE VALUES OF THE ENUMERATIONS, IT MIGHT GENERATE UNSERIALIZABLE OBJECTS
    public enum FingerprintType
    {
        Sha1,
        JavascriptSha1,
        Unknown
    }
}
