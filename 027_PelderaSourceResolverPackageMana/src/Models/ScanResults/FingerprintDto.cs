namespace Peldera.SourceResolver.PackageManagersDomain.Models.ScanResults
{
    /// <summary>
    /// One fingerprint of a file, as the scan-results service stores it.
    /// </summary>
    public sealed record FingerprintDto(long Size, string Path, string Type, string Value);
}
