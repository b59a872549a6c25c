/*
 * Reads an optional fingerprint signature file from the scan directory and merges its entries into
 * the already analysed file list. The file is first handed to the manifest store, then
 * deserialised; each non-null entry is converted through MapToFileMetadata. A missing file, an
 * empty fingerprints array or malformed JSON all leave the input list unchanged, so the scan
 * continues either way.
 */
using Peldera.Infra;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.Infrastructure.Json;
using Peldera.SourceResolver.Infrastructure.ScanConfiguration;
using Peldera.SourceResolver.Infrastructure.ScanMetadata;
using Peldera.SourceResolver.Infrastructure.ScanMetadata.Fingerprints;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using System.IO.Abstractions;
using Peldera.SourceResolver.PackageManagersDomain;
using Newtonsoft.Json;
using Peldera.SourceResolver.PackageManagersDomain.StoreManifestFiles;

namespace Peldera.SourceResolver.FingerprintsParser
{
    public sealed class FingerprintsFileParser : IFingerprintsFileParser
    {
        private readonly IExtendedLogger _logger;
        private readonly IStoreManifestFiles _storeManifestFiles;
        private readonly ICustomConverter _customConverter;
        private readonly IFileSystem _fileSystem;
        private readonly IScanArguments _scanArguments;
        /// <summary>
        /// Looked up directly under the scan directory root only, not in subfolders.
        /// </summary>
        private const string FingerprintsSignatureFileName = ".cxsca.sig";

        public FingerprintsFileParser(ICustomConverter customConverter, IFileSystem fileSystem, IExtendedLogger logger,
            IScanArgumentsProvider scanArgumentsProvider, IStoreManifestFiles storeManifestFiles)
        {
            _customConverter = customConverter;
            _fileSystem = fileSystem;
            _logger = logger;
            _storeManifestFiles = storeManifestFiles;
            // Scan arguments are read once at construction and reused for every store call.
            _scanArguments = scanArgumentsProvider.GetScanArguments();
        }

        public async Task<IReadOnlyCollection<FileMetadata>> AppendResultsFromFingerprintsFile(
            IReadOnlyCollection<FileMetadata> analyzedFiles, string scanDir)
        {
            var sigFilePath = _fileSystem.Path.Combine(scanDir, FingerprintsSignatureFileName);

            if (!_fileSystem.File.Exists(sigFilePath))
            {
                _logger.Info("No signature file found, skipping ParseFingerprintsFileScanStep");
                return analyzedFiles;
            }

            try
            {
                // Storing is best-effort: any exception is logged and parsing still goes ahead.
                await _storeManifestFiles.Store(scanDir, _scanArguments, new List<string> { FingerprintsSignatureFileName }, null);
            }
            catch (Exception e)
            {
                _logger.Error("Unexpected exception while storing manifest files", e);
            }

            try
            {
                var signatureFile = await _customConverter.DeserializeFromJsonFile<FingerprintSignatureFile>(sigFilePath);
                // A null result or missing fingerprints array is treated as empty rather than as
                // an error.
                if (signatureFile?.Fingerprints != null)
                {
                    var fingerprints = ExtractToFileMetadataList(signatureFile).ToList();
                    _logger.Info($"Found {fingerprints.Count} signatures. Fingerprint signature file version: {signatureFile.Version}, time: {signatureFile.Time}");
                    // Signature-file entries come first and the previously analysed files follow,
                    // so with 3 signatures and 5 analysed files the result holds 8 items in that
                    // order.
                    fingerprints.AddRange(analyzedFiles);
                    return fingerprints;
                }

                _logger.Warning("Empty fingerprint signature file, skipping ParseFingerprintsFileScanStep");
                return analyzedFiles;
            }
            catch (JsonException e)
            {
                _logger.Error("An Error occurred while parsing fingerprint signature file", e);
                return analyzedFiles;
            }
        }

        /// <summary>
        /// Null entries are skipped, and a single error is logged after the loop no matter how many
        /// were found.
        /// </summary>
        private IEnumerable<FileMetadata> ExtractToFileMetadataList(FingerprintSignatureFile signatureFile)
        {
            Ensure.NotNull(nameof(signatureFile), signatureFile);
            Ensure.NotNull(nameof(signatureFile.Fingerprints), signatureFile.Fingerprints);

            var fileMetadataList = new List<FileMetadata>();
            var fpNullFound = false;

            foreach (var fp in signatureFile.Fingerprints)
            {
                if (fp == null)
                {
                    fpNullFound = true;
                    continue;
                }

                var fileMetaData = fp.MapToFileMetadata(_logger);
                fileMetadataList.Add(fileMetaData);
            }

            if (fpNullFound)
            {
                _logger.Error("Signatures file contains null fingerprints");
            }

            return fileMetadataList;
        }
    }
}
