namespace Peldera.SourceResolver.ResultsManagement.Redis;

public interface IRedisCachePublisher
{
    /// <summary>
    /// The scan's status or the URL of its results.
    /// </summary>
    Task<string> GetScanStatus(Guid scanId);

    Task UpdateScanStatus(Guid scanId, string statusOrResultUrl, SourceResolverCompletedEvent? completedEvent = null);
}
