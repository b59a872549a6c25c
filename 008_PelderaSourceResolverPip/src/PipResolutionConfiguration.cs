/*
 * Tells the scanner which file names are pip requirements files, and that they are package-manager
 * dependencies handled by the resolver named PipDependencyResolver.
 */
using Peldera.SourceResolver.Infrastructure;
using Peldera.SourceResolver.Infrastructure.ScanConfiguration;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;

namespace Peldera.SourceResolver.Pip
{
    public class PipResolutionConfiguration : IResolutionConfiguration
    {
        /// <summary>
        /// It is public and static so PipResolveOptionsAnalyzer matches paths with the same
        /// patterns; the patterns cover singular and plural names, each with an optional hyphen
        /// suffix.
        /// </summary>
        public static readonly ScanFilePattern PipRequirementsScanPattern =
            new ScanFilePattern("requirements.txt,requirements-*.txt,requirement.txt,requirement-*.txt");

        private const string RequirementsFileName = "requirements.txt,requirements-*.txt,requirement.txt,requirement-*.txt";

        public ScanFilePattern SupportedFilePatterns => PipRequirementsScanPattern;

        public DependencyType DependencyType => DependencyType.PackageManager;

        public string DependencyResolver => nameof(PipDependencyResolver);
    }
}
