/*
 * Groups the default exclude, user exclude and include pattern sets, each starting empty so
 * callers can append without null checks.
 */
namespace Peldera.SourceResolver.Infrastructure.ScanConfiguration
{
    public sealed class FolderAnalyzerParameters
    {
        public ScanFilePattern ExcludePattern { get; set; } = new ScanFilePattern();

        public ScanFilePattern UserExcludePattern { get; set; } = new ScanFilePattern();

        public ScanFilePattern IncludePattern { get; set; } = new ScanFilePattern();
    }
}
