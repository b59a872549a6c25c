using Autofac;
using Peldera.SourceResolver.Gradle;
using Peldera.SourceResolver.Infrastructure.PermissionsManagement;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.Infrastructure.ScanMetadata;
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;
using Peldera.SourceResolver.PackageManagersDomain.Models;
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;
using SourceResolverFoundation.Tests;
using Xunit;

namespace Gradle.Tests;

/// <summary>
/// Samples/Gradle/project: a root build (guava through an ext variable, project :lib, lombok for
/// compileOnly, junit for tests, and a deprecated `task hello &lt;&lt;`) with the modules lib and
/// cli (cli.gradle, named in settings.gradle); Samples/Gradle/m2 is the Maven local repository
/// that the builds' mavenLocal() reads (the scan's HOME points at a copy). Each test copies them
/// and resolves through the container with stubs/gradle on the scan's PATH.
/// </summary>
public sealed class GradleResolverTests : ResolverTestBase<GradleRegistrarModule>
{
    private static readonly string Samples = Path.Combine(RepositoryRoot, "tests", "Gradle.Tests", "Samples", "Gradle");
    private static readonly string StubPath = Path.Combine(RepositoryRoot, "stubs", "gradle") + ":" + Environment.GetEnvironmentVariable("PATH");

    private readonly string _home;

    /// <summary>
    /// The host's permissions manager (033's) makes the wrapper script executable for the scan's user.
    /// </summary>
    public GradleResolverTests()
        : base(null, builder => builder.RegisterType<EmptyPermissionsManager>().As<IPermissionsManager>())
    {
        _home = Path.Combine(_root, "home");
        TestFolders.Copy(Samples, _root);
        Directory.CreateDirectory(_home);
        Directory.Move(Path.Combine(_root, "m2"), Path.Combine(_home, ".m2"));
        StartScan(new ScanArguments());
    }

    [Fact]
    public async Task ResolvesTheRootBuildAndItsModules()
    {
        var result = await Resolve();

        Assert.Equal(DependencyResolverStatus.ResolvedSucceeded, result.DependencyResolverStatus);
        Assert.Equal(ResolvingModuleType.Library, result.ResolvingModuleType);
        Assert.Equal("build.gradle", result.PackageManagerFile);
        var byName = result.Dependencies.ToLookup(d => d.Id.Name);
        Assert.Equal(new[]
        {
            "com.google.code.findbugs:jsr305", "com.google.guava:failureaccess", "com.google.guava:guava", "info.picocli:picocli",
            "junit:junit", "org.hamcrest:hamcrest-core", "org.projectlombok:lombok", "org.slf4j:slf4j-api"
        }, byName.Select(g => g.Key).OrderBy(n => n, StringComparer.Ordinal));
        Assert.Equal(new[] { "31.1-jre" }, byName["com.google.guava:guava"].Select(d => d.Id.Version).Distinct());
        // The root gets 3.0.2 (guava's wins over lib's 3.0.1); lib alone keeps its 3.0.1.
        Assert.Equal(new[] { "3.0.1", "3.0.2" }, byName["com.google.code.findbugs:jsr305"].Select(d => d.Id.Version).Distinct().OrderBy(v => v));
        Assert.All(byName["com.google.guava:guava"], d => Assert.True(d.IsDirect));
        Assert.All(byName["com.google.guava:failureaccess"], d => Assert.False(d.IsDirect));
        Assert.Contains(byName["com.google.guava:guava"], d => d.Children.Select(c => c.Name).SequenceEqual(new[] { "com.google.guava:failureaccess", "com.google.code.findbugs:jsr305" }));
        Assert.All(byName["junit:junit"].Concat(byName["org.hamcrest:hamcrest-core"]), d => Assert.True(d.IsDevelopment));
        Assert.Contains(byName["com.google.guava:guava"], d => !d.IsDevelopment);
        Assert.Contains(byName["info.picocli:picocli"], d => !d.IsDevelopment);
        // The deprecated task was rewritten for the run and the build file written back.
        Assert.Equal(File.ReadAllText(Path.Combine(Samples, "project", "build.gradle")), File.ReadAllText(Path.Combine(_project, "build.gradle")));
    }

    [Fact]
    public async Task TheNewTreeHoldsTheSamePaths()
    {
        var (resolver, options) = await ResolverAndOptions();

        var result = (DependencyResolutionResultV2)await resolver.ResolveDependenciesNewTree(new ScanMetadataCollectionScope(), options, _project, "build.gradle");

        Assert.Equal(DependencyResolverStatus.ResolvedSucceeded, result.DependencyResolverStatus);
        string Name(Guid id) => result.Dependencies.First(d => d.Id.NodeId == id).Id.Name;
        // guava is direct in the main and in the test configurations (a development dependency there).
        var guava = result.DependenciesPath.Where(p => Name(p.Key) == "com.google.guava:guava").Select(p => p.Value).ToList();
        Assert.Equal(2, guava.Count);
        Assert.All(guava, path => Assert.Equal(new[] { "com.google.code.findbugs:jsr305", "com.google.guava:failureaccess" },
            path.Children.Keys.Select(Name).OrderBy(n => n)));
        Assert.Contains("info.picocli:picocli", result.DependenciesPath.Keys.Select(Name));
        // The deprecated task was rewritten for the run and the build file written back.
        Assert.Equal(File.ReadAllText(Path.Combine(Samples, "project", "build.gradle")), File.ReadAllText(Path.Combine(_project, "build.gradle")));
    }

    [Fact]
    public async Task OptionsAnalysisTakesTheTopBuildFileAndTheModulesItsSettingsInclude()
    {
        var analyzer = Analyzer<GradleResolveOptionsAnalyzer>();
        var files = Directory.EnumerateFiles(_project, "*", SearchOption.AllDirectories).Select(f => Path.GetRelativePath(_project, f)).ToList();

        var configuration = await analyzer.GenerateResolveOptions(files, _project, new ScanArguments());

        var (manifest, options) = Assert.Single(configuration.FileResolveConfigurations);
        Assert.Equal("build.gradle", manifest);
        Assert.Equal(new[] { "lib", "cli" }, ((GradleResolveOptions)options).Modules);
        Assert.False(((GradleResolveOptions)options).UseGradleWrapper);
        Assert.Equal(new[] { "lib/build.gradle" }, configuration.IgnoreFiles);

        var ignoring = await analyzer.GenerateResolveOptions(files, _project, new ScanArguments { GradleModulesToIgnore = new[] { "cli" } });
        var including = await analyzer.GenerateResolveOptions(files, _project,
            new ScanArguments { GradleModulesToInclude = new[] { "cli", "legacy" }, GradleModulesToIgnore = new[] { "cli" } });

        Assert.Equal(new[] { "lib" }, ((GradleResolveOptions)ignoring.FileResolveConfigurations["build.gradle"]).Modules);
        Assert.Equal(new[] { "cli" }, ((GradleResolveOptions)including.FileResolveConfigurations["build.gradle"]).Modules);

        var separateBuilds = await analyzer.GenerateResolveOptions(
            new[] { "tools/build.gradle", "tools/sub/build.gradle", "tools2/build.gradle", "web/build.gradle.kts", "web/readme.md" }, _project, new ScanArguments());

        Assert.Equal(new[] { "tools/build.gradle", "tools2/build.gradle", "web/build.gradle.kts" }, separateBuilds.FileResolveConfigurations.Keys.OrderBy(k => k));
        Assert.Equal(new[] { "tools/sub/build.gradle" }, separateBuilds.IgnoreFiles);
    }

    [Fact]
    public async Task AFailedRunIsRetriedOnTheFallbackProjectWhenPartialResultsAreAsked()
    {
        // versions.gradle is not in the folder, and springVersion was to come from it.
        var buildFile = Path.Combine(_project, "build.gradle");
        File.WriteAllText(buildFile, File.ReadAllText(buildFile).Replace("plugins {", "apply from: 'gradle/versions.gradle'\n\nplugins {")
            .Replace("dependencies {", "dependencies {\n    implementation \"org.springframework:spring-core:$springVersion\""));
        var original = Directory.EnumerateFiles(_project, "*", SearchOption.AllDirectories).ToDictionary(f => f, File.ReadAllText);

        var result = await Resolve();

        Assert.Equal(DependencyResolverStatus.ResolvedSucceeded, result.DependencyResolverStatus);
        var names = result.Dependencies.Select(d => d.Id.Name).Distinct().ToList();
        Assert.Contains("com.google.guava:guava", names);
        Assert.Contains("info.picocli:picocli", names);
        Assert.DoesNotContain("org.springframework:spring-core", names);
        Assert.All(original, file => Assert.Equal(file.Value, File.ReadAllText(file.Key)));

        var (resolver, options) = await ResolverAndOptions();
        var newTree = await resolver.ResolveDependenciesNewTree(new ScanMetadataCollectionScope(), options, _project, "build.gradle");

        Assert.Equal(DependencyResolverStatus.ResolvedSucceeded, newTree.DependencyResolverStatus);
        Assert.Contains(newTree.GetDependencies(), d => d.Id.Name == "com.google.guava:guava");

        StartScan(new ScanArguments { ShouldResolvePartialResults = false });
        var failed = await Resolve();

        Assert.Equal(DependencyResolverStatus.FailedToResolve, failed.DependencyResolverStatus);
        Assert.Equal("Gradle package manager failed - Failed to resolve gradle dependencies", failed.Message);
        Assert.Empty(failed.Dependencies);
    }

    [Fact]
    public async Task AnAndroidBuildFallsBackOnTheAndroidTemplateAndNeedsItsAndroidXProperty()
    {
        var android = Path.Combine(_root, "android");
        var options = new GradleResolveOptions(false, null);
        var resolver = ResolverFor(options);

        var result = (DependencyResolutionResultV1)await resolver.ResolveDependencies(android, "build.gradle", options, new ScanMetadataCollectionScope());

        Assert.Equal(DependencyResolverStatus.ResolvedSucceeded, result.DependencyResolverStatus);
        var annotation = Assert.Single(result.Dependencies.Where(d => d.Id.Name == "androidx.annotation:annotation").Select(d => d.Id.Version).Distinct());
        Assert.Equal("1.3.0", annotation);

        File.Delete(Path.Combine(android, "gradle.properties"));
        var withoutProperty = await resolver.ResolveDependencies(android, "build.gradle", options, new ScanMetadataCollectionScope());

        Assert.Equal(DependencyResolverStatus.GradleMissingMandatoryProperties, withoutProperty.DependencyResolverStatus);
    }

    [Fact]
    public async Task AModuleFoundInNoRepositoryIsKeptAndOnlyWarnsWhenNoProjectResolvedFully()
    {
        var cliBuild = Path.Combine(_project, "cli", "cli.gradle");
        File.WriteAllText(cliBuild, File.ReadAllText(cliBuild).Replace("dependencies {", "dependencies {\n    runtimeOnly 'com.example:missing-driver:1.0'"));

        var oneModuleFailed = await Resolve();

        Assert.Equal(DependencyResolverStatus.ResolvedSucceeded, oneModuleFailed.DependencyResolverStatus);
        Assert.Contains(oneModuleFailed.Dependencies, d => d.Id.Name == "com.example:missing-driver" && d.Id.Version == "1.0");

        var libBuild = Path.Combine(_project, "lib", "build.gradle");
        File.WriteAllText(libBuild, File.ReadAllText(libBuild).Replace("dependencies {", "dependencies {\n    runtimeOnly 'com.example:missing-driver:1.0'"));

        var allFailed = await Resolve();

        Assert.Equal(DependencyResolverStatus.ResolvedWithWarnings, allFailed.DependencyResolverStatus);
        Assert.Contains(allFailed.Dependencies, d => d.Id.Name == "com.google.guava:guava");
    }

    [Fact]
    public async Task WithoutGradleTheResultSaysTheToolFailed()
    {
        StartScan(new ScanArguments(), "/nonexistent");
        var (resolver, options) = await ResolverAndOptions();

        var oldTree = await resolver.ResolveDependencies(_project, "build.gradle", options, new ScanMetadataCollectionScope());
        var newTree = await resolver.ResolveDependenciesNewTree(new ScanMetadataCollectionScope(), options, _project, "build.gradle");

        Assert.Equal(DependencyResolverStatus.ToDependencyResolverThirdPartyServiceFailed, oldTree.DependencyResolverStatus);
        Assert.Equal(DependencyResolverStatus.ToDependencyResolverThirdPartyServiceFailed, newTree.DependencyResolverStatus);
        Assert.Empty(oldTree.GetDependencies());
    }

    private void StartScan(ScanArguments scanArguments, string path = null)
    {
        scanArguments.EnvironmentVariables = new Dictionary<string, string> { ["PATH"] = path ?? StubPath, ["HOME"] = _home };
        FoundationContainer.StartScanWithUser(_container, _project, scanArguments);
    }

    private async Task<(IDependencyResolver resolver, ResolveOptions options)> ResolverAndOptions()
    {
        var files = Directory.EnumerateFiles(_project, "*", SearchOption.AllDirectories).Select(f => Path.GetRelativePath(_project, f));
        var configuration = await Analyzer<GradleResolveOptionsAnalyzer>().GenerateResolveOptions(files, _project, CurrentScanArguments);
        var options = configuration.FileResolveConfigurations["build.gradle"];
        return (ResolverFor(options), options);
    }

    private async Task<DependencyResolutionResultV1> Resolve()
    {
        var (resolver, options) = await ResolverAndOptions();
        return (DependencyResolutionResultV1)await resolver.ResolveDependencies(_project, "build.gradle", options, new ScanMetadataCollectionScope());
    }
}
