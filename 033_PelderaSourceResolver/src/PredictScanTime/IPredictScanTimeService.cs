/*
 * Logs an estimated scan time, either with or without manifest configurations, and reports a
 * boolean.
 */
using Peldera.SourceResolver.PackageManagersDomain.Models;

namespace Peldera.SourceResolver.PredictScanTime;

public interface IPredictScanTimeService
{
    Task<bool> LogEstimatedScanTime();
    Task<bool> LogEstimatedScanTime(IEnumerable<ManifestResolvingConfiguration> manifests);
}
