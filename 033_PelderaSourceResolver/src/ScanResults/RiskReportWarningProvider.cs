using Peldera.SourceResolver.PackageManagersDomain.Models;

namespace Peldera.SourceResolver.ScanResults;

/// <summary>
/// The risk report's warnings of a scan: one per direct dependency that the resolvers marked as
/// potentially private (a package the public registries may also serve under its name).
/// </summary>
public static class RiskReportWarningProvider
{
    public const string PotentialPrivatePackage = "PotentialPrivatePackage";

    public static IEnumerable<RiskReportWarningDto> GenerateRiskReportWarnings(SourceResolverResult scanResult) =>
        scanResult?.DependencyResolutionResults?
            .SelectMany(result => result.GetDependencies()
                .Where(dependency => dependency.PotentialPrivate)
                .Select(dependency => new RiskReportWarningDto(PotentialPrivatePackage, dependency.Id.Name,
                    dependency.Id.Version, result.PackageManagerFile, result.ResolvingModuleType.ToString())));
}
