namespace Peldera.SourceResolver.ScanResults;

/// <summary>
/// A warning on a package of the scan, as the scan-results service stores it for the risk report.
/// </summary>
public sealed record RiskReportWarningDto(string WarningType, string PackageName, string PackageVersion,
    string ManifestPath, string ResolvingModuleType);
