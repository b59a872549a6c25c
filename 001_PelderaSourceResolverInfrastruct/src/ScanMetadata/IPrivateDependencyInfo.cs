namespace Peldera.SourceResolver.Infrastructure.ScanMetadata
{
    /// <summary>
    /// The private package a scan was started for, when it was; the values are null otherwise.
    /// </summary>
    public interface IPrivateDependencyInfo
    {
        string PrivateDependencyName { get; }

        string PrivateDependencyVersion { get; }

        string PrivateDependencyType { get; }
    }
}
