/*
 * Implements IFileExtractor with SharpZipLib's FastZip, which is created once per instance and
 * receives the archive path, target folder and optional filter unchanged.
 */
using ICSharpCode.SharpZipLib.Zip;

namespace Peldera.SourceResolver.FolderAnalysis.FileExtract
{
    public sealed class ZipFileExtractor : IFileExtractor
    {
        private readonly FastZip _zipProvider;

        public ZipFileExtractor()
        {
            _zipProvider = new FastZip();
        }

        public void ExtractZip(string archive, string extractedFolderPath, string? filter = null)
        {
            _zipProvider.ExtractZip(archive, extractedFolderPath, filter);
        }
    }
}
