/*
 * Holds the file names and the project file pattern that the NuGet resolver scans for.
 */
using Peldera.SourceResolver.Infrastructure.ScanConfiguration;

namespace Peldera.SourceResolver.Nuget;

public static class Constants
{
    public const string ConfigurationFileName = "nuget.config";

    public const string LegacyManifestFileName = "packages.config";

    /// <summary>
    /// Expression-bodied, so each read returns a new pattern instance.
    /// </summary>
    public static ScanFilePattern ManifestFilePattern => new("*.csproj");
}
