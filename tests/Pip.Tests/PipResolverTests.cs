/*
 * Runs the Pip resolver end to end on the sample requirements files and checks its statuses,
 * messages, metadata and trees. It also tests the pipdeptree row parser and the index arguments
 * provider on their own. The constructor starts a default scan, and a test that needs other
 * arguments, another PATH or extra variables calls StartScan again before Resolve. Resolve runs
 * PipResolveOptionsAnalyzer for one file and resolves with the resolver chosen for that file's
 * options, returning the result with the metadata scope it filled.
 */
using System.Net;
using System.Net.Sockets;
using Autofac;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.Infrastructure.ScanMetadata;
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;
using Peldera.SourceResolver.Pip;
using Peldera.SourceResolver.Pip.Models;
using Peldera.SourceResolver.Pip.Services;
using SourceResolverFoundation.Tests;
using Xunit;

namespace Pip.Tests;

/// <summary>
/// Samples: app/requirements.txt needs alpha (which needs beta, which needs gamma) and gamma, and
/// takes delta from common.txt through "-r"; broken/requirements.txt also needs a package that no
/// index holds. PyPI is not reachable: the packages of Samples/packages and Debian's pipdeptree are
/// written as wheels into a local folder by stubs/pypi/wheelhouse, which the scan's environment
/// makes pip's only index (PIP_NO_INDEX, PIP_FIND_LINKS). The scan's PATH puts Debian's python3
/// (with python3-virtualenv) first.
/// </summary>
public sealed class PipResolverTests : ResolverTestBase<PipRegistrarModule>, IClassFixture<PipResolverTests.Wheelhouse>
{
    private static readonly string Samples = Path.Combine(RepositoryRoot, "tests", "Pip.Tests", "Samples");
    /// <summary>
    /// Prepends /usr/bin to the test process's PATH; StartScan uses this unless a test passes its
    /// own PATH.
    /// </summary>
    private static readonly string DebianPath = "/usr/bin:" + Environment.GetEnvironmentVariable("PATH");

    private readonly Wheelhouse _wheelhouse;

    public PipResolverTests(Wheelhouse wheelhouse)
        : base(Samples)
    {
        _wheelhouse = wheelhouse;
        StartScan(new ScanArguments());
    }

    [Fact]
    public async Task ResolvesTheRequirementsInAFreshVirtualEnvironment()
    {
        var (result, scope) = await Resolve("app/requirements.txt");

        var v1 = (DependencyResolutionResultV1)result;
        Assert.Equal(DependencyResolverStatus.Finished, v1.DependencyResolverStatus);
        Assert.Equal(ResolvingModuleType.PackageManager, v1.ResolvingModuleType);
        Assert.Equal("app/requirements.txt", v1.PackageManagerFile);
        // No folder mapping applies, so Python 3 is the version the resolver records in the
        // metadata scope.
        Assert.Equal(PythonVersion.Version3.ToString(), scope.CollectedValues["PipDependencyResolver.pythonSelectedVersion"]);
        var dependencies = v1.Dependencies.ToDictionary(d => d.Id.Name);
        // pip stands in every virtual environment, and the tree command leaves out only
        // pipdeptree, setuptools and wheel.
        Assert.Equal(new[] { "alpha", "beta", "delta", "gamma", "pip" }, dependencies.Keys.OrderBy(n => n));
        Assert.Equal(new[] { "1.0.0", "1.2.0", "2.0.0", "0.3.0" }, new[] { "alpha", "beta", "delta", "gamma" }.Select(n => dependencies[n].Id.Version));
        // alpha and gamma are named in the file; delta (from common.txt) and pip stand at the top
        // of the tree.
        Assert.Equal(new[] { "alpha", "delta", "gamma", "pip" }, dependencies.Values.Where(d => d.IsDirect).Select(d => d.Id.Name).OrderBy(n => n));
        Assert.Equal(new[] { "beta" }, dependencies["alpha"].Children.Select(c => c.Name));
        Assert.Equal(new[] { "gamma" }, dependencies["beta"].Children.Select(c => c.Name));
        Assert.DoesNotContain(v1.Dependencies, d => d.IsDevelopment);
    }

    [Fact]
    public async Task AFolderMappedToPython2ResolvesWithItsCommandsIntoTheNewTree()
    {
        // The Python 2 commands run "python": here Debian's python3 under that name.
        var bin = Directory.CreateDirectory(Path.Combine(_root, "bin")).FullName;
        File.CreateSymbolicLink(Path.Combine(bin, "python"), "/usr/bin/python3");
        // Mapping the app folder to Version2 makes the resolver select Python 2 for
        // app/requirements.txt, and ShouldUseNewTreeStructure makes it return
        // DependencyResolutionResultV2.
        StartScan(new ScanArguments
        {
            ShouldUseNewTreeStructure = true,
            ProjectRelativePathsToPythonVersionsMapping = new Dictionary<string, PythonVersion> { ["app"] = PythonVersion.Version2 }
        }, bin + ":" + DebianPath);

        var (result, scope) = await Resolve("app/requirements.txt");

        var v2 = (DependencyResolutionResultV2)result;
        Assert.Equal(DependencyResolverStatus.Finished, v2.DependencyResolverStatus);
        Assert.Equal(PythonVersion.Version2.ToString(), scope.CollectedValues["PipDependencyResolver.pythonSelectedVersion"]);
        // In the V2 result, nodes are listed in Dependencies with a NodeId and the tree is kept in
        // DependenciesPath by node id, its keys being the top-level nodes. Name turns an id back
        // into a package name.
        string Name(Guid id) => v2.Dependencies.Single(d => d.Id.NodeId == id).Id.Name;
        Assert.Equal(new[] { "alpha", "delta", "gamma", "pip" }, v2.DependenciesPath.Keys.Select(Name).OrderBy(n => n));
        var alpha = v2.DependenciesPath.Single(p => Name(p.Key) == "alpha").Value;
        var beta = Assert.Single(alpha.Children);
        Assert.Equal("beta", Name(beta.Key));
        Assert.Equal("gamma", Name(Assert.Single(beta.Value.Children).Key));
    }

    [Fact]
    public async Task ARequirementThatDoesNotInstallLeavesTheOthersAsAPartialResult()
    {
        var (partial, _) = await Resolve("broken/requirements.txt");

        // With default arguments, the failure of one requirement still keeps what did install:
        // alpha with beta and gamma, and pip, while the missing package is absent.
        Assert.Equal(DependencyResolverStatus.PartiallyResolved, partial.DependencyResolverStatus);
        var dependencies = ((DependencyResolutionResultV1)partial).Dependencies;
        Assert.Equal(new[] { "alpha", "beta", "gamma", "pip" }, dependencies.Select(d => d.Id.Name).OrderBy(n => n));
        Assert.Equal(new[] { "alpha", "pip" }, dependencies.Where(d => d.IsDirect).Select(d => d.Id.Name).OrderBy(n => n));

        // Turning partial results off makes the same install failure end the resolution with no
        // dependencies at all.
        StartScan(new ScanArguments { ShouldResolvePartialResults = false });
        var (failed, _) = await Resolve("broken/requirements.txt");

        Assert.Equal(DependencyResolverStatus.FailedToResolve, failed.DependencyResolverStatus);
        Assert.Equal("Pip package manager failed - Failed to install the requirements file", failed.Message);
        Assert.Empty(((DependencyResolutionResultV1)failed).Dependencies);
    }

    [Fact]
    public async Task MissingToolsGiveTheStatusesTheResolverSets()
    {
        // A PATH with nothing on it leaves no pip to find, which the resolver reports as Unknown
        // rather than as a failure.
        StartScan(new ScanArguments(), "/nonexistent");
        var (withoutPip, scope) = await Resolve("app/requirements.txt");

        Assert.Equal(DependencyResolverStatus.Unknown, withoutPip.DependencyResolverStatus);
        Assert.Equal("No Pip package manager is installed", withoutPip.Message);
        // The count is one attempt per Python version in the default priority list, Version3 then
        // Version2, as the analyzer test below shows for an unmapped folder.
        Assert.Equal(2d, scope.CollectedValues["PipDependencyResolver.resolveVersionsCount"]);
        Assert.Empty(((DependencyResolutionResultV1)withoutPip).Dependencies);

        // virtualenv reads its interpreter from VIRTUALENV_PYTHON and fails when there is none.
        StartScan(new ScanArguments(), extraVariables: new Dictionary<string, string> { ["VIRTUALENV_PYTHON"] = "/nonexistent/python" });
        var (withoutVirtualEnv, _) = await Resolve("app/requirements.txt");

        // A failing virtualenv counts as a failed prerequisite, unlike a missing pip above.
        Assert.Equal(DependencyResolverStatus.PrerequisiteFailed, withoutVirtualEnv.DependencyResolverStatus);
        Assert.Equal("Pip package manager failed - Failed to create a virtual environment", withoutVirtualEnv.Message);
    }

    [Fact]
    public async Task TheAnalyzerFollowsReferencedFilesAndTheConfiguredPythonVersions()
    {
        var scanArguments = new ScanArguments
        {
            ProjectRelativePathsToPythonVersionsMapping = new Dictionary<string, PythonVersion> { ["app"] = PythonVersion.Version2 }
        };

        // pyproject.toml gets no configuration, while app/common.txt, reached from
        // app/requirements.txt through -r, gets one of its own.
        var configuration = await Analyzer<PipResolveOptionsAnalyzer>().GenerateResolveOptions(
            new[] { "app/requirements.txt", "broken/requirements.txt", "packages/alpha/pyproject.toml" }, _project, scanArguments);

        var versions = configuration.FileResolveConfigurations.ToDictionary(c => c.Key, c => ((PipResolveOptions)c.Value).VersionsByPriority.ToArray());
        Assert.Equal(new[] { "app/common.txt", "app/requirements.txt", "broken/requirements.txt" }, versions.Keys.OrderBy(k => k));
        Assert.Equal(new[] { PythonVersion.Version2 }, versions["app/requirements.txt"]);
        // common.txt sits in the mapped app folder, so it too gets only Version2.
        Assert.Equal(new[] { PythonVersion.Version2 }, versions["app/common.txt"]);
        // An unmapped folder gets both versions, Version3 first.
        Assert.Equal(new[] { PythonVersion.Version3, PythonVersion.Version2 }, versions["broken/requirements.txt"]);
    }

    [Fact]
    public async Task FilesThatReferenceEachOtherAreConfiguredOnceEach()
    {
        // Sets up two cycles of -r references: the root files refer to each other, one of them
        // through './', and the app and broken dev files refer to each other through '../'.
        File.WriteAllText(Path.Combine(_project, "requirements.txt"), "-r requirements-dev.txt\nalpha==1.0.0\n");
        File.WriteAllText(Path.Combine(_project, "requirements-dev.txt"), "-r ./requirements.txt\ngamma==0.3.0\n");
        File.WriteAllText(Path.Combine(_project, "app", "requirements-dev.txt"), "-r ../broken/requirements-dev.txt\n");
        File.WriteAllText(Path.Combine(_project, "broken", "requirements-dev.txt"), "-r ../app/requirements-dev.txt\n");

        var configuration = await Analyzer<PipResolveOptionsAnalyzer>().GenerateResolveOptions(
            new[] { "requirements.txt", "requirements-dev.txt", "app/requirements-dev.txt", "broken/requirements-dev.txt" }, _project, new ScanArguments());

        // Exactly the four given paths come back, so './requirements.txt' and the '../' forms are
        // not added as keys of their own. Ordinal order puts 'requirements-dev.txt' before
        // 'requirements.txt' because '-' sorts before '.'.
        Assert.Equal(new[] { "app/requirements-dev.txt", "broken/requirements-dev.txt", "requirements-dev.txt", "requirements.txt" },
            configuration.FileResolveConfigurations.Keys.OrderBy(k => k, StringComparer.Ordinal));
    }

    [Fact]
    public void PipdeptreeLinesGiveRowsByTheirDepthAndOtherLinesNone()
    {
        // Each two spaces of indent before '- ' add one level, so '  - beta' is depth 1 and '    -
        // gamma' depth 2. The version comes from 'installed:', and an installed '?' marks the row
        // to be ignored. 'not a row' yields nothing, and '\r\n' endings are accepted.
        var rows = PipTextTreeRow.Parse(
            "alpha==1.0.0\n  - beta [required: >=1.0, installed: 1.2.0]\n    - gamma [required: Any, installed: 0.3.0]\n" +
            "  - zeta [required: >=2.0, installed: ?]\nnot a row\r\ndelta==2.0.0\r\n");

        Assert.Equal(new[] { ("alpha", "1.0.0", 0, false), ("beta", "1.2.0", 1, false), ("gamma", "0.3.0", 2, false), ("zeta", "?", 1, true), ("delta", "2.0.0", 0, false) },
            rows.Select(r => (r.Name, r.Version, r.Hierarchy, r.ShouldBeIgnored)));
    }

    [Fact]
    public void IndexOptionsBecomeArgumentsWhenTheIndexAnswersOrIsAnExtraOne()
    {
        var port = FreePort();
        using var index = new HttpListener();
        index.Prefixes.Add($"http://127.0.0.1:{port}/");
        index.Start();
        // Serves the index in the background until the listener is disposed at the end of the
        // test: paths under /simple answer 200, and all others answer 404.
        _ = Task.Run(() =>
        {
            while (index.IsListening)
            {
                var context = index.GetContext();
                context.Response.StatusCode = context.Request.Url!.AbsolutePath.StartsWith("/simple") ? 200 : 404;
                context.Response.Close();
            }
        });
        var provider = _scope.Resolve<IPipExtraArgumentsProvider>();

        // An index that answers 404 is not taken, leaving the arguments empty.
        provider.UpdateArguments($"-i http://127.0.0.1:{port}/missing");
        Assert.Equal(string.Empty, provider.GetArguments());

        provider.UpdateArguments($"--index-url http://127.0.0.1:{port}/simple");
        // The extra index is kept, though nothing in this test serves that address.
        provider.UpdateArguments("--extra-index-url http://127.0.0.1:9/extra");
        // This value, holding ';' and '${IFS}', is left out of the arguments.
        provider.UpdateArguments("--extra-index-url http://127.0.0.1:9/other;rm${IFS}-rf");

        // Accepted options are joined with spaces in the order they were given.
        Assert.Equal($"--index-url http://127.0.0.1:{port}/simple --extra-index-url http://127.0.0.1:9/extra", provider.GetArguments());
    }

    /// <summary>
    /// Replaces the environment of the given arguments with the test's PATH (or the one passed),
    /// PIP_NO_INDEX and the wheelhouse as PIP_FIND_LINKS. extraVariables then add or overwrite
    /// entries before the scan starts.
    /// </summary>
    private void StartScan(ScanArguments scanArguments, string path = null, IDictionary<string, string> extraVariables = null)
    {
        scanArguments.EnvironmentVariables = new Dictionary<string, string>
        {
            ["PATH"] = path ?? DebianPath,
            ["PIP_NO_INDEX"] = "1",
            ["PIP_FIND_LINKS"] = _wheelhouse.Folder
        };
        foreach (var (name, value) in extraVariables ?? new Dictionary<string, string>())
        {
            scanArguments.EnvironmentVariables[name] = value;
        }

        FoundationContainer.StartScanWithUser(_container, _project, scanArguments);
    }

    /// <summary>
    /// Throws at the indexer if the analyzer produced no configuration for the file. Each call uses
    /// a new metadata scope, so values collected by one call are not seen by the next.
    /// </summary>
    private async Task<(DependencyResolutionResult result, ScanMetadataCollectionScope scope)> Resolve(string requirementsFile)
    {
        var configuration = await Analyzer<PipResolveOptionsAnalyzer>().GenerateResolveOptions(new[] { requirementsFile }, _project, CurrentScanArguments);
        var options = configuration.FileResolveConfigurations[requirementsFile];
        var scope = new ScanMetadataCollectionScope();
        var result = await ResolverFor(options).ResolveDependencies(_project, requirementsFile, options, scope);
        return (result, scope);
    }

    private static int FreePort()
    {
        // Port 0 lets the operating system pick a free loopback port. The listener is stopped on
        // return, so the port is free for the HttpListener that takes it.
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }

    /// <summary>
    /// The wheels of the sample packages and of Debian's pipdeptree, made once for the tests.
    /// </summary>
    public sealed class Wheelhouse : IDisposable
    {
        public string Folder { get; } = Path.Combine(Path.GetTempPath(), "pip-tests-wheelhouse-" + Guid.NewGuid().ToString("N"));

        public Wheelhouse()
        {
            // Runs the wheelhouse script with Debian's python3, passing the target folder,
            // '--installed pipdeptree' and every sample package directory.
            var startInfo = new System.Diagnostics.ProcessStartInfo("/usr/bin/python3") { RedirectStandardError = true, RedirectStandardOutput = true };
            startInfo.ArgumentList.Add(Path.Combine(TestFolders.RepositoryRoot, "stubs", "pypi", "wheelhouse"));
            startInfo.ArgumentList.Add(Folder);
            startInfo.ArgumentList.Add("--installed");
            startInfo.ArgumentList.Add("pipdeptree");
            foreach (var package in Directory.GetDirectories(Path.Combine(Samples, "packages")))
            {
                startInfo.ArgumentList.Add(package);
            }

            using var process = System.Diagnostics.Process.Start(startInfo)!;
            // Stderr is read asynchronously while stdout is drained, so neither redirected pipe
            // can fill and stall the process before WaitForExit.
            var error = process.StandardError.ReadToEndAsync();
            process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            // A nonzero exit fails the fixture, with the script's stderr as the message.
            Assert.True(process.ExitCode == 0, error.Result);
        }

        public void Dispose() => Directory.Delete(Folder, true);
    }
}
