using Autofac;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.Npm;
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;
using Xunit;

namespace NpmYarn.Tests;

/// <summary>
/// The npm resolver with the real npm (and Lerna 6) on samples of small packages from the npm
/// registry.
/// </summary>
public sealed class NpmResolverTests
{
    private const string Resolver = "NpmDependencyResolver";

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task APackageJsonWithALockFileResolvesWithoutInstalling(bool newTree)
    {
        using var host = new ResolverHost("npm-lock");

        var result = await host.Resolve(Resolver, "package.json", new NpmResolveOptions(), newTree);

        Assert.Equal(DependencyResolverStatus.Success, result.DependencyResolverStatus);
        Assert.Equal(ResolvingModuleType.Npm, result.ResolvingModuleType);
        Assert.Equal(new[]
        {
            "is-buffer@1.1.6 transitive dev",
            "is-even@1.0.0 direct dev -> is-odd@0.1.2",
            "is-number@3.0.0 transitive dev -> kind-of@3.2.2",
            "is-number@6.0.0 transitive prod",
            "is-odd@0.1.2 transitive dev -> is-number@3.0.0",
            "is-odd@3.0.1 direct prod -> is-number@6.0.0",
            "kind-of@3.2.2 transitive dev -> is-buffer@1.1.6",
        }, ResolverHost.Describe(result));
        Assert.False(Directory.Exists(host.PathOf("node_modules")));
    }

    [Fact]
    public async Task APackageJsonWithoutALockFileIsInstalledAndListed()
    {
        using var host = new ResolverHost("npm-install");

        var result = await host.Resolve(Resolver, "package.json", new NpmResolveOptions());

        Assert.Equal(DependencyResolverStatus.Success, result.DependencyResolverStatus);
        Assert.Equal(new[]
        {
            "is-number@6.0.0 transitive prod",
            "is-odd@3.0.1 direct prod -> is-number@6.0.0",
            "ms@2.1.3 direct dev",
        }, ResolverHost.Describe(result));
        Assert.True(Directory.Exists(host.PathOf("node_modules/is-odd")));
    }

    /// <summary>
    /// The analyzer lets only the root install; the root, resolved first as the scan orders npm
    /// manifests, bootstraps with --hoist, and the packages find the hoisted dependencies in the
    /// root's lock file.
    /// </summary>
    [Fact]
    public async Task ALernaMonorepoBootstrapsAndResolvesItsPackages()
    {
        using var host = new ResolverHost("lerna");
        var analyzer = host.Scope.Resolve<IEnumerable<IResolveOptionsAnalyzer>>().OfType<NpmResolveOptionsAnalyzer>().Single();
        var manifests = new[] { "packages/pkg-b/package.json", "packages/pkg-a/package.json", "package.json" };

        var configuration = await analyzer.GenerateResolveOptions(manifests, host.ProjectPath, host.ScanArguments);
        var ordered = configuration.FileResolveConfigurations
            .OrderBy(c => ((NpmResolveOptions)c.Value).InstallDependenciesAllowed ? 1 : 2).ToList();
        var results = new Dictionary<string, string[]>();
        foreach (var (manifest, options) in ordered)
        {
            var result = await host.Resolve(Resolver, manifest, options);
            Assert.Equal(DependencyResolverStatus.Success, result.DependencyResolverStatus);
            results[manifest] = ResolverHost.Describe(result);
        }

        Assert.Equal("package.json", ordered[0].Key);
        Assert.Equal(new[] { false, false }, ordered.Skip(1).Select(c => ((NpmResolveOptions)c.Value).InstallDependenciesAllowed));
        Assert.Empty(results["package.json"]);
        Assert.Equal(new[]
        {
            "is-number@6.0.0 transitive prod",
            "is-odd@3.0.1 direct prod -> is-number@6.0.0",
        }, results["packages/pkg-a/package.json"]);
        Assert.Equal(new[]
        {
            "is-number@6.0.0 direct prod",
            "is-odd@3.0.1 transitive prod -> is-number@6.0.0",
            "ms@2.1.3 direct dev",
            "pkg-a@1.0.0 direct prod -> is-odd@3.0.1",
        }, results["packages/pkg-b/package.json"]);
    }

    [Fact]
    public async Task APackageJsonBesideAYarnLockIsLeftToYarn()
    {
        using var host = new ResolverHost("npm-install");
        Directory.CreateDirectory(host.PathOf("web"));
        File.WriteAllText(host.PathOf("web/package.json"), "{}");
        File.WriteAllText(host.PathOf("web/yarn.lock"), string.Empty);
        var manifests = new[] { "package.json", "web/package.json", "web/yarn.lock" };
        var analyzers = host.Scope.Resolve<IEnumerable<IResolveOptionsAnalyzer>>().ToList();

        var npm = await analyzers.OfType<NpmResolveOptionsAnalyzer>().Single().GenerateResolveOptions(manifests, host.ProjectPath, host.ScanArguments);
        var yarn = await analyzers.OfType<Peldera.SourceResolver.Yarn.YarnResolveOptionsAnalyzer>().Single().GenerateResolveOptions(manifests, host.ProjectPath, host.ScanArguments);

        Assert.Equal(new[] { "package.json" }, npm.FileResolveConfigurations.Keys);
        Assert.True(((NpmResolveOptions)npm.FileResolveConfigurations["package.json"]).InstallDependenciesAllowed);
        Assert.Equal(new[] { "web/package.json" }, yarn.FileResolveConfigurations.Keys);
        Assert.Equal("YarnDependencyResolver", yarn.FileResolveConfigurations["web/package.json"].DependencyResolver);
    }

    /// <summary>
    /// A version 1 lock file: each package names what it requires, and node's look-up finds the
    /// version nested below the package before the one at the top.
    /// </summary>
    [Fact]
    public async Task AVersionOneLockFileIsReadThroughItsRequires()
    {
        using var host = new ResolverHost("npm-install");
        File.WriteAllText(host.PathOf("package.json"), """{ "dependencies": { "a": "^1.0.0" }, "devDependencies": { "b": "2.0.0" } }""");
        File.WriteAllText(host.PathOf("package-lock.json"), """
            { "lockfileVersion": 1, "requires": true, "dependencies": {
              "a": { "version": "1.2.0", "requires": { "c": "^1.0.0" } },
              "b": { "version": "2.0.0", "dev": true, "requires": { "c": "^2.0.0", "a": "^1.0.0" },
                     "dependencies": { "c": { "version": "2.1.0", "dev": true } } },
              "c": { "version": "1.5.0", "requires": { "a": "^1.0.0" } } } }
            """);

        var result = await host.Resolve(Resolver, "package.json", new NpmResolveOptions());

        Assert.Equal(new[]
        {
            "a@1.2.0 direct prod -> c@1.5.0",
            "b@2.0.0 direct dev -> a@1.2.0,c@2.1.0",
            "c@1.5.0 transitive prod -> a@1.2.0",
            "c@2.1.0 transitive dev",
        }, ResolverHost.Describe(result));
    }

    [Fact]
    public async Task AFailedInstallIsReportedWithItsCommand()
    {
        using var host = new ResolverHost("npm-install");
        File.WriteAllText(host.PathOf("package.json"), """{ "dependencies": { "is-odd": "99.0.0" } }""");

        var result = await host.Resolve(Resolver, "package.json", new NpmResolveOptions());

        Assert.Equal(DependencyResolverStatus.FailedToResolve, result.DependencyResolverStatus);
        Assert.StartsWith("Npm package manager failed - Could not install npm project with command `npm install --ignore-scripts", result.Message);
        Assert.Empty(result.GetDependencies());
    }

    [Fact]
    public async Task AnUnreadableLockFileFailsTheManifest()
    {
        using var host = new ResolverHost("npm-lock");
        File.WriteAllText(host.PathOf("package-lock.json"), "not json");

        var result = await host.Resolve(Resolver, "package.json", new NpmResolveOptions(), newTree: true);

        Assert.Equal(DependencyResolverStatus.Failed, result.DependencyResolverStatus);
        Assert.StartsWith("NpmDependencyResolver failed - ", result.Message);
    }

    /// <summary>
    /// The tools are looked for on the PATH of the scan's environment.
    /// </summary>
    [Fact]
    public async Task AMissingNpmOrLernaGivesItsOwnStatus()
    {
        var npmOnly = Path.Combine(Path.GetTempPath(), "npm-only-" + Guid.NewGuid());
        Directory.CreateDirectory(npmOnly);
        File.CreateSymbolicLink(Path.Combine(npmOnly, "npm"), ResolveTool("npm"));
        File.CreateSymbolicLink(Path.Combine(npmOnly, "node"), ResolveTool("node"));
        try
        {
            using var withoutNpm = new ResolverHost("npm-lock", new ScanArguments { EnvironmentVariables = new Dictionary<string, string> { ["PATH"] = "/nonexistent" } });
            using var withoutLerna = new ResolverHost("lerna", new ScanArguments { EnvironmentVariables = new Dictionary<string, string> { ["PATH"] = npmOnly } });

            var npmResult = await withoutNpm.Resolve(Resolver, "package.json", new NpmResolveOptions());
            var lernaResult = await withoutLerna.Resolve(Resolver, "package.json", new NpmResolveOptions());

            Assert.Equal(DependencyResolverStatus.NpmNotAvailable, npmResult.DependencyResolverStatus);
            Assert.Equal(DependencyResolverStatus.LernaNotAvailable, lernaResult.DependencyResolverStatus);
        }
        finally
        {
            Directory.Delete(npmOnly, true);
        }
    }

    private static string ResolveTool(string name) =>
        Environment.GetEnvironmentVariable("PATH")!.Split(':').Select(dir => Path.Combine(dir, name)).First(File.Exists);
}
