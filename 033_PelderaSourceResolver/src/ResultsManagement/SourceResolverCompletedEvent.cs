/*
 * Carries a scan's outcome as a status string, message and delta-scan data, with static factories
 * that each fix the status text. Only Completed fills the delta fields; each other factory sets
 * IsDeltaScan to false and ReferenceScanId to Guid.Empty and puts its text in ErrorMessage.
 */
namespace Peldera.SourceResolver.ResultsManagement;

public sealed record SourceResolverCompletedEvent(
    Guid ScanId,
    string Status,
    string ErrorMessage,
    bool IsDeltaScan,
    Guid ReferenceScanId)
{
    /// <summary>
    /// Null inputs, as when scan metadata is missing, become false and Guid.Empty, and ErrorMessage
    /// is empty rather than null.
    /// </summary>
    public static SourceResolverCompletedEvent Completed(Guid scanId, bool? isDeltaScan, Guid? referenceScanId) => new(
        scanId,
        "COMPLETED",
        string.Empty,
        isDeltaScan ?? false,
        referenceScanId ?? Guid.Empty);

    public static SourceResolverCompletedEvent Failed(Guid scanId, string errorMessage) => new(
        scanId,
        "FAILED",
        errorMessage,
        false,
        Guid.Empty);

    public static SourceResolverCompletedEvent DependencyResolutionDisabled(Guid scanId, string message) => new(
        scanId,
        "DEPENDENCYRESOLUTIONDISABLED",
        message,
        false,
        Guid.Empty);

    public static SourceResolverCompletedEvent Retry(Guid scanId, string message) => new(
        scanId,
        "RETRY",
        message,
        false,
        Guid.Empty);

    public static SourceResolverCompletedEvent InvalidLinkUrl(Guid scanId, string message) => new(
        scanId,
        "INVALIDLINKURL",
        message,
        false,
        Guid.Empty);

    public static SourceResolverCompletedEvent InvalidLanguageVersion(Guid scanId, string message) => new(
        scanId,
        "INVALIDLANGUAGEVERSION",
        message,
        false,
        Guid.Empty);
}
