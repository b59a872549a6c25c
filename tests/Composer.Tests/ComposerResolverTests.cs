/*
 * Tests the Composer resolver against a sample PHP project. It runs the installed composer, and a
 * fallback command-line tool when an install fails. Each test gets options from the registered
 * analyzer through Options, then resolves through the V1 tree (Resolve) or the V2 tree
 * (ResolveNewTree). StartScan restarts the scan with new arguments and a PATH, so a test that
 * changes the timeout, partial-result handling or PATH calls it before resolving. EditJson and the
 * folder deletes change project files in place so that an install fails, hangs, or finds a lock
 * behind its manifest.
 */
using System.Net;
using System.Net.Sockets;
using Autofac;
using Newtonsoft.Json.Linq;
using Peldera.SourceResolver.Composer;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.Infrastructure.ScanMetadata;
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;
using Peldera.SourceResolver.PackageManagersDomain.Models;
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;
using SourceResolverFoundation.Tests;
using Xunit;

namespace Composer.Tests;

/// <summary>
/// Samples/Composer: app/composer.json requires acme/alpha (which requires acme/beta and php) and
/// acme/delta (which requires acme/beta), and acme/gamma for development, from a path repository of
/// the folders under packages/; its composer.lock was written by composer. The primary runs use
/// Debian's composer; the fallback runs use /bin/cx-composer-cli, which .ci/run installs from
/// stubs/cx-composer-cli.
/// </summary>
public sealed class ComposerResolverTests : ResolverTestBase<ComposerRegistrarModule>
{
    /// <summary>
    /// Relative to the project: both the file handed to the resolver and the PackageManagerFile the
    /// result must report.
    /// </summary>
    private const string Manifest = "app/composer.json";
    /// <summary>
    /// Tests that depend on the fallback first check that this file exists, so a missing install
    /// fails with a readable message.
    /// </summary>
    private const string FallbackTool = "/bin/cx-composer-cli";

    public ComposerResolverTests()
        : base(Path.Combine(RepositoryRoot, "tests", "Composer.Tests", "Samples", "Composer"))
    {
        // Default arguments, with PATH taken from the test process.
        StartScan(new ScanArguments());
    }

    [Fact]
    public async Task ResolvesDirectAndTransitivePackagesWithTheirDevFlags()
    {
        // A manifest saved with a byte-order mark (and no surrounding whitespace) loses the mark
        // before composer reads it.
        var manifest = Path.Combine(_project, Manifest);
        // Trim drops surrounding whitespace and UTF8Encoding(true) writes a byte-order mark, so
        // the file starts with EF BB BF right before '{'.
        File.WriteAllText(manifest, File.ReadAllText(manifest).Trim(), new System.Text.UTF8Encoding(true));

        var result = await Resolve();

        // After resolving, the first byte is '{', so the resolver rewrote the file without the
        // mark.
        Assert.Equal((byte)'{', File.ReadAllBytes(manifest)[0]);

        Assert.Equal(DependencyResolverStatus.Success, result.DependencyResolverStatus);
        Assert.Equal(ResolvingModuleType.PackageManager, result.ResolvingModuleType);
        Assert.Equal(Manifest, result.PackageManagerFile);
        // acme/beta stands once under each of its parents.
        Assert.Equal(2, result.Dependencies.Count(d => d.Id.Name == "acme/beta"));
        // GroupBy with First tolerates the repeated acme/beta, where ToDictionary alone would
        // throw.
        var byName = result.Dependencies.GroupBy(d => d.Id.Name).ToDictionary(g => g.Key, g => g.First());
        Assert.Equal(new[] { "acme/alpha", "acme/beta", "acme/delta", "acme/gamma" }, byName.Keys.OrderBy(n => n));
        // Versions are checked in the order of the name list, e.g. acme/beta at 2.0.1.
        Assert.Equal(new[] { "1.2.0", "2.0.1", "0.4.0", "0.3.0" },
            new[] { "acme/alpha", "acme/beta", "acme/delta", "acme/gamma" }.Select(n => byName[n].Id.Version));
        // acme/beta is reached only through its parents, so it is the one package that is not
        // direct.
        Assert.Equal(new[] { "acme/alpha", "acme/delta", "acme/gamma" }, result.Dependencies.Where(d => d.IsDirect).Select(d => d.Id.Name).OrderBy(n => n));
        Assert.Equal(new[] { "acme/gamma" }, result.Dependencies.Where(d => d.IsDevelopment).Select(d => d.Id.Name));
        Assert.Equal(new[] { "acme/beta" }, byName["acme/alpha"].Children.Select(c => c.Name));
        Assert.Equal(new[] { "acme/beta" }, byName["acme/delta"].Children.Select(c => c.Name));
        Assert.Empty(byName["acme/gamma"].Children);
    }

    [Fact]
    public async Task TheNewTreeHoldsTheSamePaths()
    {
        var result = (DependencyResolutionResultV2)await ResolveNewTree();

        Assert.Equal(DependencyResolverStatus.Success, result.DependencyResolverStatus);
        string Name(Guid id) => result.Dependencies.First(d => d.Id.NodeId == id).Id.Name;
        // Only the three direct packages are top-level keys of the path tree.
        Assert.Equal(new[] { "acme/alpha", "acme/delta", "acme/gamma" }, result.DependenciesPath.Keys.Select(Name).OrderBy(n => n));
        var paths = result.DependenciesPath.ToDictionary(p => Name(p.Key), p => p.Value);
        Assert.Equal(new[] { "acme/beta" }, paths["acme/alpha"].Children.Keys.Select(Name));
        Assert.Equal(new[] { "acme/beta" }, paths["acme/delta"].Children.Keys.Select(Name));
        Assert.Empty(paths["acme/gamma"].Children);
        // Distinct, because a name may have more than one entry in the dependency list.
        Assert.Equal(new[] { "acme/gamma" }, result.Dependencies.Where(d => d.IsDevelopment).Select(d => d.Id.Name).Distinct());
    }

    [Fact]
    public async Task AFailedInstallFallsBackToThePackagesThatCanBeInstalled()
    {
        Assert.True(File.Exists(FallbackTool), $".ci/run installs stubs/cx-composer-cli as {FallbackTool}");
        // Removing delta's folder breaks the path repository, so the primary install fails and the
        // fallback resolves what it can.
        Directory.Delete(Path.Combine(_project, "packages", "delta"), true);

        var fallback = await Resolve();

        // With partial results allowed by default, the fallback's result counts as Success, and
        // acme/beta is still found through acme/alpha.
        Assert.Equal(DependencyResolverStatus.Success, fallback.DependencyResolverStatus);
        Assert.Equal(new[] { "acme/alpha", "acme/beta", "acme/gamma" }, fallback.Dependencies.Select(d => d.Id.Name).OrderBy(n => n));
        Assert.Equal(new[] { "acme/gamma" }, fallback.Dependencies.Where(d => d.IsDevelopment).Select(d => d.Id.Name));

        // With partial results turned off, the same failed install gives FailedToResolve, a
        // prefixed message and no dependencies.
        StartScan(new ScanArguments { ShouldResolvePartialResults = false });
        var failed = await Resolve();

        Assert.Equal(DependencyResolverStatus.FailedToResolve, failed.DependencyResolverStatus);
        Assert.StartsWith("Composer package manager failed - Failed to install Composer dependencies", failed.Message);
        Assert.Empty(failed.Dependencies);
    }

    [Fact]
    public async Task TheFallbackUpdatesALockThatComposerJsonHasOutgrown()
    {
        Assert.True(File.Exists(FallbackTool), $".ci/run installs stubs/cx-composer-cli as {FallbackTool}");
        // acme/epsilon ^5.0 is added to require but not to the lock, so the lock no longer matches
        // the manifest.
        EditJson(Manifest, manifest => manifest["require"]!["acme/epsilon"] = "^5.0");

        var result = await Resolve();

        Assert.Equal(DependencyResolverStatus.Success, result.DependencyResolverStatus);
        var epsilon = Assert.Single(result.Dependencies, d => d.Id.Name == "acme/epsilon");
        Assert.Equal("5.0.0", epsilon.Id.Version);
        Assert.True(epsilon.IsDirect);
        Assert.False(epsilon.IsDevelopment);
        // Five distinct names: the four from the sample plus acme/epsilon.
        Assert.Equal(5, result.Dependencies.Select(d => d.Id.Name).Distinct().Count());
    }

    [Fact]
    public async Task AnInstallCutShortByTheScanTimeoutGivesPartialSuccessThroughTheFallback()
    {
        Assert.True(File.Exists(FallbackTool), $".ci/run installs stubs/cx-composer-cli as {FallbackTool}");
        // A server that takes connections and never answers: composer (with php-curl) waits on it
        // until the scan's timeout ends the command.
        using var silentServer = new TcpListener(IPAddress.Loopback, 0);
        silentServer.Start();
        // Port 0 lets the system choose a free port, which is read back from the bound endpoint.
        var port = ((IPEndPoint)silentServer.LocalEndpoint).Port;
        EditJson("app/composer.lock", lockFile =>
        {
            var delta = lockFile["packages"]!.Single(p => (string)p["name"] == "acme/delta");
            // acme/delta's download now points at the silent server, so fetching it hangs.
            delta["dist"] = new JObject { ["type"] = "zip", ["url"] = $"http://127.0.0.1:{port}/delta.zip" };
        });
        // secure-http false lets composer fetch from the plain http address above.
        EditJson(Manifest, manifest => manifest["config"] = new JObject { ["secure-http"] = false });
        // A three-second timeout ends the hanging install, which leaves acme/delta out.
        StartScan(new ScanArguments { ScanTimeoutInSeconds = 3 });

        var result = (DependencyResolutionResultV2)await ResolveNewTree();

        // The fallback delivers everything except acme/delta, reported as PartialSuccess.
        Assert.Equal(DependencyResolverStatus.PartialSuccess, result.DependencyResolverStatus);
        Assert.Equal(new[] { "acme/alpha", "acme/beta", "acme/gamma" }, result.Dependencies.Select(d => d.Id.Name).Distinct().OrderBy(n => n));
    }

    [Fact]
    public async Task TheLockFileAndAMissingComposerAreNotResolved()
    {
        var options = await Options();

        // Handing the lock file itself to the resolver is refused as UnsupportedFileExtension.
        var lockFile = await ResolverFor(options).ResolveDependencies(_project, "app/composer.lock", options, new ScanMetadataCollectionScope());
        // A PATH holding only a folder that does not exist keeps composer from being found, so
        // both trees report Failed.
        StartScan(new ScanArguments(), "/nonexistent");
        var withoutComposer = await Resolve();
        var withoutComposerNewTree = await ResolveNewTree();

        Assert.Equal(DependencyResolverStatus.UnsupportedFileExtension, lockFile.DependencyResolverStatus);
        Assert.Equal(DependencyResolverStatus.Failed, withoutComposer.DependencyResolverStatus);
        Assert.Equal(DependencyResolverStatus.Failed, withoutComposerNewTree.DependencyResolverStatus);
        Assert.Empty(withoutComposer.Dependencies);
    }

    /// <summary>
    /// The options the part's registered analyzer gives the manifest, as the scan asks for them.
    /// </summary>
    private async Task<ResolveOptions> Options()
    {
        var configuration = await Analyzer<ComposerResolveOptionsAnalyzer>()
            .GenerateResolveOptions(new[] { Manifest, "app/composer.lock" }, _project, new ScanArguments());
        // The analyzer is given the lock file too but keeps only the manifest as a key.
        Assert.Equal(new[] { Manifest }, configuration.FileResolveConfigurations.Keys);
        return configuration.FileResolveConfigurations[Manifest];
    }

    private async Task<DependencyResolutionResultV1> Resolve()
    {
        var options = await Options();
        return (DependencyResolutionResultV1)await ResolverFor(options).ResolveDependencies(_project, Manifest, options, new ScanMetadataCollectionScope());
    }

    private async Task<DependencyResolutionResult> ResolveNewTree()
    {
        var options = await Options();
        return await ResolverFor(options).ResolveDependenciesNewTree(new ScanMetadataCollectionScope(), options, _project, Manifest);
    }

    private void StartScan(ScanArguments scanArguments, string path = null)
    {
        // The scan's environment holds only PATH; with no path given, the test process's PATH is
        // used.
        scanArguments.EnvironmentVariables = new Dictionary<string, string> { ["PATH"] = path ?? Environment.GetEnvironmentVariable("PATH") };
        // Restarts the scan on the same container and project, so later Options and Resolve calls
        // use these arguments.
        FoundationContainer.StartScanWithUser(_container, _project, scanArguments);
    }

    private void EditJson(string relativePath, Action<JObject> edit)
    {
        var path = Path.Combine(_project, relativePath);
        var json = JObject.Parse(File.ReadAllText(path));
        edit(json);
        // JObject.ToString writes indented JSON, so an edited file keeps its content but not
        // necessarily its original layout.
        File.WriteAllText(path, json.ToString());
    }
}
