/*
 * Gathers the fingerprints of one file by asking each injected collector, in collection order and
 * one at a time, whether the path matches its pattern, and by awaiting the fingerprint of each
 * collector that does. A file can thus get several fingerprints, one per matching collector, or an
 * empty list when none match.
 */
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.Infrastructure.ScanMetadata.Fingerprints;
using Peldera.Infra;

namespace Peldera.SourceResolver.FolderAnalysis.FingerprintCollectors
{
    public sealed class FingerprintService : IFingerprintService
    {
        private static IExtendedLogger Logger { get; } = Peldera.Logging.Logger.LogManager.GetCurrentClassLogger();

        private readonly IReadOnlyCollection<IFingerprintCollector> _fingerprintCollectors;

        public FingerprintService(IReadOnlyCollection<IFingerprintCollector> fingerprintCollectors)
        {
            _fingerprintCollectors = fingerprintCollectors;
        }

        public async Task<IReadOnlyCollection<Fingerprint>> CollectFingerprintsAsync(string fullPath)
        {
            Ensure.NotNullOrWhitespace(nameof(fullPath), fullPath);
            Ensure.FileExists(fullPath);

            Logger.Debug("Collecting fingerprints for \"" + fullPath + "\"", new { fullPath });

            var fingerprints= new List<Fingerprint>();

            foreach (IFingerprintCollector fingerprintCollector in _fingerprintCollectors)
            {
                // Collectors whose pattern rejects the path are skipped without reading the file.
                if (!fingerprintCollector.ShouldCollectFingerprints(fullPath))
                {
                    continue;
                }

                Logger.Debug($"Collecting fingerprints of type {fingerprintCollector.FingerprintType}",
                             new { fullPath, fingerprintCollector.FingerprintType });

                // Because each collector is awaited in turn, the file is opened once per matching
                // collector, one after another.
                fingerprints.Add(await fingerprintCollector.CollectFileFingerprintAsync(fullPath));
            }

            return fingerprints;
        }
    }
}
