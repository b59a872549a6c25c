/*
 * Settable holder of the private package a scan was started for; every value defaults to null.
 */
namespace Peldera.SourceResolver.Infrastructure.ScanMetadata
{
    public sealed class PrivateDependencyInfo : IPrivateDependencyInfo
    {
        public string PrivateDependencyName { get; set; }

        public string PrivateDependencyVersion { get; set; }

        public string PrivateDependencyType { get; set; }
    }
}
