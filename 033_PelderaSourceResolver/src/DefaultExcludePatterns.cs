/*
 * Provides the file patterns left out of a scan. When the scan arguments ask to override the
 * defaults, only the raw Syft output file is excluded. Otherwise the scan also skips the custom
 * configuration folder, dependency and vendor folders, and git data.
 */
using Peldera.SourceResolver.Infrastructure.ScanConfiguration;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using System.Diagnostics.CodeAnalysis;
using System.IO;

namespace Peldera.SourceResolver;

[ExcludeFromCodeCoverage]
public static class DefaultExcludePatterns
{
    /// <summary>
    /// Path.Combine uses the platform's directory separator, so the patterns match paths as written
    /// on the current OS.
    /// </summary>
    public static ScanFilePattern GetAdditionalScanExcludePattern(IScanArguments scanArguments)
    {
        return scanArguments.OverrideDefaultExcludePattern
            ? new ScanFilePattern(Path.Combine("*", "output-syft-raw.json"))
            : AdditionalScanExcludePattern;
    }

    /// <summary>
    /// Built once, when the class is first used, and shared by every call that does not override
    /// the defaults.
    /// </summary>
    private static readonly ScanFilePattern AdditionalScanExcludePattern = new(
        "*.dormevia.configurations*",
        Path.Combine("*", ".belvelio", "sca", "*"),
        Path.Combine("*", "node_modules", "*"),
        Path.Combine("*", "bower_components", "*"),
        Path.Combine("*", ".git", "*"),
        Path.Combine("*", ".gitignore"), 
        Path.Combine("*", "vendor", "*"),
        Path.Combine("*", "Carthage", "*"),
        Path.Combine("*", "output-syft-raw.json"));
}
