/*
 * Asynchronously adds fingerprint-file results to the analyzed files' metadata for a scan
 * directory.
 */
using Peldera.SourceResolver.TempFolderManagement;

namespace Peldera.SourceResolver.FingerprintsParser;

using Infrastructure.ScanMetadata;

public interface IFingerprintsFileParser
{
    Task<IReadOnlyCollection<FileMetadata>>
        AppendResultsFromFingerprintsFile(IReadOnlyCollection<FileMetadata> analyzedFiles, string scanDir);
}
