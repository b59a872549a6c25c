/*
 * Supplies the container-file scan pattern: the file name with a trailing wildcard, built anew on
 * each access.
 */
using Peldera.SourceResolver.Infrastructure.ScanConfiguration;

namespace Peldera.SourceResolver.Docker
{
    public static class Constants
    {
        private const string ContainerFileName = "Dockerfile";

        public static ScanFilePattern ContainerScanFilePattern => new($"{ContainerFileName}*");
    }
}
