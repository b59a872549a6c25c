/*
 * Sends a scan's evidences to the scan-results service over HTTP. The base URL comes from an
 * environment variable, and the attribute's default is used when the variable is unset. Each
 * public method maps one kind of evidence to a path under api/scans/{scanId}/, and all of them go
 * through Post. Post serializes the body as JSON and throws when the status code is not a success.
 */
using System.Net.Http.Json;
using Peldera.Infra;
using Peldera.SourceResolver.PackageManagersDomain.Models.ScanResults;

namespace Peldera.SourceResolver.ScanResults;

/// <summary>
/// Where the scan-results service listens; read from environment variables.
/// </summary>
public interface IScanResultsClientConfiguration
{
    [ConfigurationOptions(AllowDefault = true, DefaultValue = "http://scan-results")]
    string ScanResultsServiceUrl { get; }
}

/// <summary>
/// Posts a scan's evidences as JSON to the scan-results service under /api/scans/{scanId}/…; a
/// response that is not a success throws.
/// </summary>
public sealed class ScanResultsClient : IScanResultsClient
{
    /// <summary>
    /// A single static client is shared by every instance, so connections are reused across scans.
    /// </summary>
    private static readonly HttpClient HttpClient = new();

    private readonly string _baseUrl;

    public ScanResultsClient()
    {
        // The trailing slash is trimmed so that the "/" added in Post does not give a double
        // slash.
        _baseUrl = ConfigurationProvider.LoadFromEnvironmentVariables<IScanResultsClientConfiguration>()
            .ScanResultsServiceUrl.TrimEnd('/');
    }

    public Task PostManifestsAsync(Guid scanId, List<ManifestDto> manifests) =>
        Post($"api/scans/{scanId}/manifests", manifests);

    public Task PostFingerprintsAsync(Guid scanId, List<FingerprintDto> fingerprints) =>
        Post($"api/scans/{scanId}/fingerprints", fingerprints);

    public Task PostWarningsAsync(Guid scanId, List<RiskReportWarningDto> warnings) =>
        Post($"api/scans/{scanId}/warnings", warnings);

    public Task PostDependenciesAsync(Guid scanId, List<DependencyDto> dependencies) =>
        Post($"api/scans/{scanId}/dependencies", dependencies);

    /// <summary>
    /// The target scan's id is in the path, and the source scan's id goes in the body as
    /// SourceScanId.
    /// </summary>
    public Task PostCopyScanEvidencesDeltaScanAsync(Guid sourceScanId, Guid targetScanId) =>
        Post($"api/scans/{targetScanId}/copy", new { SourceScanId = sourceScanId });

    private async Task Post<T>(string resource, T body)
    {
        using var response = await HttpClient.PostAsJsonAsync($"{_baseUrl}/{resource}", body);
        // A non-success status throws HttpRequestException, which reaches the caller of every
        // public method.
        response.EnsureSuccessStatusCode();
    }
}
