/*
 * Works out which execution environments a set of manifest files needs. The dependency-resolution
 * configuration is generated for the files, and each manifest's dependency type is then mapped to
 * an environment. Gradle manifests go through GetGradleJdk, which reads the distribution version
 * from a gradle-wrapper.properties file and picks a JDK environment from the GradleJdks bounds.
 * Duplicates collapse in a set, and types found neither in the map nor as Gradle add nothing.
 */
using System.Text.RegularExpressions;
using Peldera.SourceResolver.CommandExecution.ExecutionEnvironments;
using Peldera.SourceResolver.CommandExecution.ExecutionEnvironments.Gradle;
using Peldera.SourceResolver.DependenciesResolution;
using Peldera.SourceResolver.Infrastructure;
using IFileSystem = System.IO.Abstractions.IFileSystem;

namespace Peldera.SourceResolver.SandboxManagement;

/// <summary>
/// The execution environments that a project's manifests need: the environment of the package
/// manager that the resolve options give each manifest, as the scan would resolve it. A Gradle
/// build gets the JDK that its wrapper's Gradle version runs on (JDK 17 without a wrapper).
/// </summary>
public sealed class ExecutionEnvironmentAnalyzer : IExecutionEnvironmentAnalyzer
{
    /// <summary>
    /// Gradle is absent from this map on purpose, because it is handled before the lookup.
    /// </summary>
    private static readonly Dictionary<DependencyType, ExecutionEnvironment> Environments = new()
    {
        [DependencyType.BOWER] = ExecutionEnvironment.Bower,
        [DependencyType.CARTHAGE] = ExecutionEnvironment.Carthage,
        [DependencyType.COCOAPODS] = ExecutionEnvironment.CocoaPods,
        [DependencyType.COMPOSER] = ExecutionEnvironment.Composer,
        [DependencyType.GOMODULES] = ExecutionEnvironment.GoModules,
        [DependencyType.IVY] = ExecutionEnvironment.Ivy,
        [DependencyType.LERNA] = ExecutionEnvironment.Lerna,
        [DependencyType.MAVEN] = CommandExecution.ExecutionEnvironments.Maven.Maven.Instance,
        [DependencyType.NPM] = ExecutionEnvironment.Npm,
        [DependencyType.NUGET] = ExecutionEnvironment.Nuget,
        [DependencyType.POETRY] = ExecutionEnvironment.Poetry,
        [DependencyType.PYTHON] = ExecutionEnvironment.Python,
        [DependencyType.SBT] = ExecutionEnvironment.Sbt,
        [DependencyType.SWIFTPM] = ExecutionEnvironment.SwiftPm,
        [DependencyType.YARN] = ExecutionEnvironment.Yarn
    };

    /// <summary>
    /// Each JDK environment runs the Gradle versions below its bound, oldest first; newer Gradle
    /// versions get JDK 25.
    /// </summary>
    private static readonly (Version Below, ExecutionEnvironment Environment)[] GradleJdks =
    [
        (new Version(5, 0), GradleJdk8.Instance),
        (new Version(7, 3), GradleJdk11.Instance),
        (new Version(8, 5), GradleJdk17.Instance),
        (new Version(9, 1), GradleJdk21.Instance)
    ];

    /// <summary>
    /// Captures the major version and an optional minor version of the first "gradle-" match, e.g.
    /// "gradle-8.4-bin.zip" gives 8 and 4.
    /// </summary>
    private static readonly Regex GradleDistribution = new(@"gradle-(\d+)(?:\.(\d+))?", RegexOptions.Compiled);

    private readonly IDependencyResolutionConfigurationManager _dependencyConfigurationManager;
    private readonly IFileSystem _fileSystem;

    public ExecutionEnvironmentAnalyzer(IDependencyResolutionConfigurationManager dependencyConfigurationManager, IFileSystem fileSystem)
    {
        _dependencyConfigurationManager = dependencyConfigurationManager;
        _fileSystem = fileSystem;
    }

    public async Task<IEnumerable<ExecutionEnvironment>> GetExecutionEnvironment(IEnumerable<string> relativeFilePaths, string projectPath)
    {
        var configuration = await _dependencyConfigurationManager.GenerateDependencyResolutionConfiguration(
            relativeFilePaths.ToList(), projectPath);
        // The same environment instance is added once, however many manifests need it.
        var environments = new HashSet<ExecutionEnvironment>();
        foreach (var (manifest, resolveOptions) in configuration.FileResolveConfigurations)
        {
            if (resolveOptions.DependencyType == DependencyType.GRADLE)
            {
                environments.Add(GetGradleJdk(projectPath, manifest));
            }
            else if (Environments.TryGetValue(resolveOptions.DependencyType, out var environment))
            {
                environments.Add(environment);
            }
        }

        return environments;
    }

    private ExecutionEnvironment GetGradleJdk(string projectPath, string buildFile)
    {
        // The build file's own folder is checked before the project root, and the first wrapper
        // file that exists wins; for a build file at the root, both candidates are the same path.
        var wrapper = new[] { _fileSystem.Path.GetDirectoryName(buildFile) ?? string.Empty, string.Empty }
            .Select(folder => _fileSystem.Path.Combine(projectPath, folder, "gradle", "wrapper", "gradle-wrapper.properties"))
            .FirstOrDefault(_fileSystem.File.Exists);
        // Match.Empty never succeeds, so a project with no wrapper file falls to the same default
        // as an unreadable version.
        var match = wrapper is null ? Match.Empty : GradleDistribution.Match(_fileSystem.File.ReadAllText(wrapper));
        if (!match.Success)
        {
            return GradleJdk17.Instance;
        }

        // A missing minor version counts as 0, e.g. "gradle-7" becomes 7.0.
        var version = new Version(int.Parse(match.Groups[1].Value), match.Groups[2].Success ? int.Parse(match.Groups[2].Value) : 0);
        // The first bound above the version wins: 8.4 is below 8.5 and gets JDK 17, while 7.3 is
        // not below 7.3 and also lands on JDK 17. A version of 9.1 or later matches no bound, so
        // FirstOrDefault returns a default tuple whose Environment is null, and the ?? picks JDK
        // 25.
        return GradleJdks.FirstOrDefault(jdk => version < jdk.Below).Environment ?? GradleJdk25.Instance;
    }
}
