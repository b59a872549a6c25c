/*
 * Tests the Carthage dependency resolver on a sample iOS project, with GitHub answers served by
 * the shared fixture. The constructor writes every sample file under ios/ and replaces the
 * BINARY_SPEC_URL placeholder with the fixture's address. Only then does it start a scan, so tests
 * that delete or rewrite files must do so before resolving. ResolverAndOptions asks the registered
 * options analyzer for options over the four manifest paths, and Resolve feeds them to the V1
 * tree. The remaining tests reach the GitHub package service, Cartfile parsing, version ordering
 * and the client balancer directly through the container.
 */
using System.Net.Http;
using Autofac;
using Octokit.Internal;
using Peldera.SourceResolver.Carthage;
using Peldera.SourceResolver.Carthage.DTO;
using Peldera.SourceResolver.Carthage.DTO.Enum;
using Peldera.SourceResolver.Carthage.Extensions;
using Peldera.SourceResolver.Carthage.PackageDownloader;
using Peldera.SourceResolver.Carthage.PackageDownloader.PackageServices;
using Peldera.SourceResolver.GitHubClientBalancer;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.Infrastructure.ScanMetadata;
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;
using Peldera.SourceResolver.PackageManagersDomain.Models;
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;
using SourceResolverFoundation.Tests;
using Xunit;

namespace Carthage.Tests;

/// <summary>
/// Samples/App (copied to ios/ in a temporary project): a Cartfile, a Cartfile.private with
/// acme/Testing on its main branch, a Cartfile.resolved, and a local checkout of acme/Cache whose
/// Cartfile.resolved needs acme/Json 1.0.1. The other packages are read through the GitHub API
/// replacement (see GithubFixture): acme/Network (releases v2.0.0, and v2.1.0 that needs acme/Json),
/// acme/Json (tags 1.0.0, 1.0.1, 1.1.0), acme/Logger (release 1.2.0, needs acme/Json), acme/Testing
/// (main, needs acme/Json) and acme/Cache (release v0.9.0, which needs acme/Logger).
/// </summary>
public sealed class CarthageResolverTests : ResolverTestBase<CarthageRegistrarModule>, IClassFixture<GithubFixture>
{
    /// <summary>
    /// The result names acme/Logger by this full git address rather than in the acme:Name form the
    /// github entries get, so the expected dictionaries and the IsGithubUrl check use it.
    /// </summary>
    private const string Logger = "https://github.com/acme/Logger.git";

    /// <summary>
    /// Gives the fake API's address and the binary spec URL that WriteFile puts into each written
    /// file.
    /// </summary>
    private readonly GithubFixture _github;

    public CarthageResolverTests(GithubFixture github)
        : base(null)
    {
        _github = github;
        // Files in nested folders are included and keep their relative path, so
        // Carthage/Checkouts/Cache/Cartfile.resolved lands where ResolverAndOptions looks for it.
        var app = Path.Combine(GithubFixture.Samples, "App");
        foreach (var file in Directory.EnumerateFiles(app, "*", SearchOption.AllDirectories))
        {
            WriteFile(Path.GetRelativePath(app, file), File.ReadAllText(file));
        }

        // The scan starts with default arguments after the files are in place; tests change files
        // afterwards but always before resolving.
        FoundationContainer.StartScan(_container, _project, new ScanArguments());
    }

    [Fact]
    public async Task ResolvesTheResolvedCartfileWithTheDependenciesManifestsFromTheApi()
    {
        var result = await Resolve();

        Assert.Equal(DependencyResolverStatus.Success, result.DependencyResolverStatus);
        Assert.Equal(ResolvingModuleType.Default, result.ResolvingModuleType);
        Assert.Equal("ios/Cartfile", result.PackageManagerFile);
        // ToDictionary throws on a repeated name, so this also checks that each package stands in
        // the V1 list only once.
        var dependencies = result.Dependencies.ToDictionary(d => d.Id.Name);
        // The binary entry is named by an archive address and carries its version, unlike the git
        // and github entries.
        Assert.Equal(new Dictionary<string, string>
        {
            ["https://cdn.acme.test/Lottie-3.1.0.zip"] = "3.1.0",
            ["acme:Cache"] = "v0.9.0",
            [Logger] = "1.2.0",
            ["acme:Json"] = "1.0.1",
            ["acme:Network"] = "v2.1.0",
            ["acme:Testing"] = "main",
        }, dependencies.ToDictionary(d => d.Key, d => d.Value.Id.Version));
        // acme/Json is first met as acme/Cache's dependency, and that entry stands for its later
        // mentions too.
        Assert.Equal(new[] { "acme:Json" }, dependencies.Values.Where(d => !d.IsDirect).Select(d => d.Id.Name));
        // Only the package declared in Cartfile.private is marked as a development dependency.
        Assert.Equal(new[] { "acme:Testing" }, dependencies.Values.Where(d => d.IsDevelopment).Select(d => d.Id.Name));
        // acme/Cache's children come from its checkout's Cartfile.resolved (acme/Json only), not
        // from its API release, which would add acme/Logger; every parent points at the single
        // resolved acme/Json 1.0.1.
        foreach (var parent in new[] { "acme:Cache", Logger, "acme:Network", "acme:Testing" })
        {
            Assert.Equal(new[] { "acme:Json@1.0.1" }, dependencies[parent].Children.Select(c => $"{c.Name}@{c.Version}"));
        }
    }

    [Fact]
    public async Task WithoutAResolvedFileTheCartfileConstraintsArePickedFromReleasesAndTags()
    {
        // With no Cartfile.resolved, versions must be chosen from the Cartfile's constraints
        // against the API's releases and tags.
        File.Delete(Path.Combine(_project, "ios", "Cartfile.resolved"));
        var (resolver, options) = await ResolverAndOptions();

        // This test reads the V2 tree, so it calls ResolveDependenciesNewTree itself instead of
        // going through Resolve.
        var result = (DependencyResolutionResultV2)await resolver.ResolveDependenciesNewTree(new ScanMetadataCollectionScope(), options, _project, "ios/Cartfile");

        Assert.Equal(DependencyResolverStatus.Success, result.DependencyResolverStatus);
        // ~> 2.0 takes the oldest release at or above 2.0 (v2.0.0, which needs nothing); the
        // binary's "3.0" is no key of its spec, so it keeps the spec's address; a git entry keeps
        // its constraint's version.
        Assert.Equal(new Dictionary<string, string>
        {
            ["acme:Network"] = "v2.0.0",
            [Logger] = "1.0",
            ["acme:Cache"] = "v0.9.0",
            [_github.BinarySpecUrl] = "3.0",
            ["acme:Testing"] = "main",
            ["acme:Json"] = "1.0.1",
        }, result.Dependencies.ToDictionary(d => d.Id.Name, d => d.Id.Version));
        // Maps a node id back to its package name; Single throws if no node or two nodes carry the
        // id.
        string Name(Guid id) => result.Dependencies.Single(d => d.Id.NodeId == id).Id.Name;
        // DependenciesPath is keyed by top-level nodes, and each value holds the child node ids
        // under it.
        var paths = result.DependenciesPath.ToDictionary(path => Name(path.Key), path => path.Value.Children.Keys.Select(Name).ToArray());
        // acme/Json is reached only as a child, so it has no key of its own; both sides are sorted
        // because key order is not part of the check.
        Assert.Equal(new[] { "acme:Cache", "acme:Network", "acme:Testing", Logger, _github.BinarySpecUrl }.OrderBy(n => n), paths.Keys.OrderBy(n => n));
        // The chosen v2.0.0 needs nothing, so Network has no children here, while the resolved
        // v2.1.0 in the first test has acme/Json.
        Assert.Empty(paths["acme:Network"]);
        Assert.Equal(new[] { "acme:Json" }, paths[Logger]);
        Assert.Equal(new[] { "acme:Json" }, paths["acme:Cache"]);
        Assert.True(result.Dependencies.Single(d => d.Id.Name == "acme:Testing").IsDevelopment);
        // Together with the line above, this checks that acme/Testing is the one and only
        // development entry.
        Assert.Single(result.Dependencies, d => d.IsDevelopment);
    }

    [Fact]
    public async Task PackagesThatCannotBeFollowedLeaveTheResultIncomplete()
    {
        // Replaces the sample's resolved file with three entries: a git address off GitHub, a
        // repository the fake API has no data for, and a known package.
        WriteFile("Cartfile.resolved", """
            git "https://git.acme.test/acme/Thing.git" "1.0"
            github "acme/Missing" "1.0"
            github "acme/Json" "1.0.0"
            """);
        // Without Cartfile.private, acme/Testing is no longer declared, so only entries from the
        // rewritten resolved file are expected.
        File.Delete(Path.Combine(_project, "ios", "Cartfile.private"));

        var result = await Resolve();

        // acme/Missing cannot be followed, so the status drops to Incomplete and the package is
        // left out, while the other two entries keep their versions.
        Assert.Equal(DependencyResolverStatus.Incomplete, result.DependencyResolverStatus);
        Assert.Equal(new[] { "1.0 https://git.acme.test/acme/Thing.git", "1.0.0 acme:Json" },
            result.Dependencies.Select(d => $"{d.Id.Version} {d.Id.Name}").OrderBy(n => n));
    }

    [Fact]
    public async Task AManifestThatCannotBeReadIsReportedUnexpected()
    {
        // Taking the resolver by name skips the options analyzer, so the options below are built
        // by hand.
        var resolver = _scope.ResolveNamed<IDependencyResolver>(nameof(CarthageDependencyResolver));

        // The third path names a file that exists but cannot be read as a manifest, which makes
        // the resolver fail inside its own work.
        var result = await resolver.ResolveDependencies(_project, "ios/Cartfile",
            new CarthageResolveOptions(Path.Combine(_project, "ios", "Cartfile"), null, "/proc/self/mem"), new ScanMetadataCollectionScope());

        Assert.Equal(DependencyResolverStatus.Unexpected, result.DependencyResolverStatus);
        // The failure is reported as Unexpected, with a message prefixed by the resolver's name,
        // and no dependencies.
        Assert.StartsWith("CarthageDependencyResolver failed - ", result.Message);
        Assert.Empty(result.GetDependencies());
    }

    [Fact]
    public void CartfileLinesGiveTheirRepositoryTypeAndVersionConstraint()
    {
        // Comment lines, indented or not, and blank lines yield no package, so the seven remaining
        // lines give seven entries in order.
        var manifest = """
            # comment
              # indented comment

            github "acme/A" ~> 1.2
            git "https://git.acme.test/b.git" >= 2.0
            binary "https://acme.test/c.json" == 3.1.4
            github "acme/D" "4.5.6"
            github "acme/E" "develop"
            github "acme/F"
            svn "acme/G" 1.0
            """.ToCarthagePackageManifestFile(PackageOrigin.Private, ManifestOrigin.FileSystem, "Cartfile.private");

        // The operators map to CompatibleWith, AtLeast and Exactly. A quoted value is Exactly if
        // it reads as a version and GitReference otherwise, and a bare name is Any with an empty
        // version. The unknown kind svn becomes Unknown, and quotes stay in Url and in quoted
        // versions.
        Assert.Equal(new[]
        {
            "Github \"acme/A\" CompatibleWith 1.2",
            "Git \"https://git.acme.test/b.git\" AtLeast 2.0",
            "Binary \"https://acme.test/c.json\" Exactly 3.1.4",
            "Github \"acme/D\" Exactly \"4.5.6\"",
            "Github \"acme/E\" GitReference \"develop\"",
            "Github \"acme/F\" Any ",
            "Unknown \"acme/G\" Exactly 1.0",
        }, manifest.Select(p =>
        {
            var (kind, version) = p.VersionConstraint;
            return $"{p.RepositoryType} {p.Url} {kind} {version}";
        }));
        // Every parsed package takes the origin passed to ToCarthagePackageManifestFile.
        Assert.All(manifest, p => Assert.Equal(PackageOrigin.Private, p.Origin));
        // ToString rebuilds the line as written, quotes and operator included.
        Assert.Equal("github \"acme/A\" ~> 1.2", manifest[0].ToString());
        Assert.Equal("github \"acme/D\" \"4.5.6\"", manifest[3].ToString());
    }

    [Fact]
    public void AReferenceWithoutAnExactMatchFallsBackToTheLatestReleaseTheHashOrTheDefaultBranch()
    {
        var github = _scope.Resolve<ICarthageGithubPackageService>();
        // Loads one resolved line and asks which tag would be fetched for it from the fake API.
        string Tag(string line) => github.GetReleaseTagForPackage(PackageFactory.LoadPackage(PackageOrigin.Resolved, line));

        // With no constraint, acme/Network gets its latest release, v2.1.0.
        Assert.Equal("v2.1.0", Tag("github \"acme/Network\""));
        // A full 40-character commit hash is returned as it stands.
        Assert.Equal("0123456789abcdef0123456789abcdef01234567", Tag("github \"acme/Network\" \"0123456789abcdef0123456789abcdef01234567\""));
        // A reference matching no tag or branch falls back to the latest release. acme/Json has
        // tags but no releases, so it falls back to its highest tag, 1.1.0.
        Assert.Equal("v2.1.0", Tag("github \"acme/Network\" \"unknown\""));
        Assert.Equal("1.1.0", Tag("github \"acme/Json\" \"unknown\""));
        // A bare major is read as major.0; a branch of a repository with tags but no releases is kept.
        Assert.Equal("v2.0.0", Tag("github \"acme/Network\" ~> 2"));
        Assert.Equal("main", Tag("github \"acme/Json\" \"main\""));
        // acme/Testing has neither releases nor tags, so an entry with no constraint gets its
        // default branch.
        Assert.Equal("main", Tag("github \"acme/Testing\""));
        // A git entry whose address is on GitHub counts as a GitHub package, and its path comes
        // out as owner/name without .git.
        Assert.True(CarthagePackageDownloaderService.IsGithubUrl(PackageFactory.LoadPackage(PackageOrigin.Regular, $"git \"{Logger}\""), out var path));
        Assert.Equal("acme/Logger", path);
    }

    [Fact]
    public void APreReleaseOrdersBeforeItsRelease()
    {
        // 2.0.0-beta.1 orders below 2.0.0 and 1.9.0 below both, so Max is the release rather than
        // the pre-release.
        Assert.Equal("2.0.0", new[] { "2.0.0", "2.0.0-beta.1", "1.9.0" }.Select(CarthageVersion.Parse).Max()!.ToString());
    }

    [Fact]
    public void TheBalancerHandsOutTheClientUsedLeastRecently()
    {
        // Two tokens, comma separated with a space, expected to come out as two trimmed
        // credentials.
        Environment.SetEnvironmentVariable("GithubTokens", "token-a, token-b");
        try
        {
            // The container is built after the variable is set, so the balancer resolved from it
            // sees both tokens; the finally block clears the variable for other tests.
            using var container = FoundationContainer.Build();
            using var scope = container.BeginLifetimeScope(builder => builder.RegisterModule<CarthageRegistrarModule>());
            var balancer = scope.Resolve<IClientBalancer<GithubServiceClient>>();
            balancer.CreateClients(new HttpClientAdapter(() => new HttpClientHandler()));

            // The first call hands out one client. Stamping it as just used makes the other the
            // least recent, and stamping that one makes the first the oldest again, so the third
            // call returns the very same object.
            var first = balancer.GetClient();
            balancer.UpdateClient(first.Id, DateTime.Now);
            var second = balancer.GetClient();
            balancer.UpdateClient(second.Id, DateTime.Now);

            Assert.NotEqual(first.Id, second.Id);
            Assert.Same(first, balancer.GetClient());
            // Each client's connection points at the fixture's API address and carries its token
            // as the password.
            Assert.Equal(new Uri(_github.ApiUrl), first.Client.Connection.BaseAddress);
            Assert.Equal(new[] { "token-a", "token-b" }, new[] { first, second }.Select(c => c.Client.Connection.Credentials.Password));
        }
        finally
        {
            Environment.SetEnvironmentVariable("GithubTokens", null);
        }
    }

    /// <summary>
    /// Writes a file under ios/, creating its folders, and replaces the BINARY_SPEC_URL placeholder
    /// with the fixture's binary spec address.
    /// </summary>
    private void WriteFile(string relativePath, string content)
    {
        var target = Path.Combine(_project, "ios", relativePath);
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        File.WriteAllText(target, content.Replace("BINARY_SPEC_URL", _github.BinarySpecUrl));
    }

    private async Task<(IDependencyResolver resolver, ResolveOptions options)> ResolverAndOptions()
    {
        // All four manifest paths go to the analyzer, so it sees the private Cartfile and the
        // checkout's resolved file along with the main pair.
        var (resolver, options) = await ResolverAndOptions<CarthageResolveOptionsAnalyzer>(
            "ios/Cartfile", "ios/Cartfile.resolved", "ios/Cartfile.private", "ios/Carthage/Checkouts/Cache/Cartfile.resolved");
        Assert.IsType<CarthageResolveOptions>(options);
        return (resolver, options);
    }

    private async Task<DependencyResolutionResultV1> Resolve()
    {
        var (resolver, options) = await ResolverAndOptions();
        // The cast throws if the resolver returns something other than a V1 result, which fails
        // the calling test.
        return (DependencyResolutionResultV1)await resolver.ResolveDependencies(_project, "ios/Cartfile", options, new ScanMetadataCollectionScope());
    }
}
