/*
 * Checks the folder analyser: which files it collects under the exclude, user-exclude and include
 * patterns, which fingerprints it gives them, and how deep it extracts zip archives. Each test
 * writes files into its own temporary project, starts a scan with zip extraction switched on, and
 * calls the analyser with the same Parameters. Paths are normalised to forward slashes before
 * comparison.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using Autofac;
using Peldera.SourceResolver.FolderAnalysis;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.Infrastructure.ScanConfiguration;
using Peldera.SourceResolver.Infrastructure.ScanMetadata;
using Peldera.SourceResolver.Infrastructure.ScanMetadata.Fingerprints;
using Xunit;

namespace SourceResolverFoundation.Tests;

public sealed class FolderAnalysisTests : IDisposable
{
    private readonly string _project = Path.Combine(Path.GetTempPath(), "folder-analysis-" + Guid.NewGuid());
    private readonly IContainer _container = FoundationContainer.Build();

    public FolderAnalysisTests()
    {
        Directory.CreateDirectory(_project);
    }

    public void Dispose()
    {
        _container.Dispose();
        Directory.Delete(_project, true);
    }

    /// <summary>
    /// node_modules is excluded outright, while *.txt and pom.xml are user excludes. pom.xml is
    /// also included, so the tests can show how a file that is user-excluded but included is
    /// treated.
    /// </summary>
    private static FolderAnalyzerParameters Parameters() => new()
    {
        ExcludePattern = new ScanFilePattern(Path.Combine("*", "node_modules", "*")),
        UserExcludePattern = new ScanFilePattern("*.txt,pom.xml"),
        IncludePattern = new ScanFilePattern("pom.xml")
    };

    private async Task<IReadOnlyCollection<FileMetadata>> Analyze(int extractDepth)
    {
        // Each call restarts the scan with the given depth, so the Theory runs the same archive at
        // several depths.
        FoundationContainer.StartScan(_container, _project, new ScanArguments
        {
            ExtractArchives = new List<string> { "zip" },
            ExtractDepth = extractDepth
        });
        return await _container.Resolve<IFolderAnalyzer>().CollectFileMetadata(Parameters());
    }

    private void Write(string relativePath, string content)
    {
        var path = Path.Combine(_project, relativePath);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, content);
    }

    /// <summary>
    /// Lowercase hex SHA-1 of the UTF-8 bytes, for comparing with the analyser's Sha1 fingerprint.
    /// </summary>
    private static string Sha1(string content) => Convert.ToHexStringLower(SHA1.HashData(System.Text.Encoding.UTF8.GetBytes(content)));

    [Fact]
    public async Task WalksTheProjectUnderThePatternsAndFingerprintsItsFiles()
    {
        Write("app.js", "var a = 1;\nfunction f() { return a; }\n");
        Write("lib/app.min.js", "var a=1;function f(){return a;}");
        Write("node_modules/dep/index.js", "module.exports = 1;");
        Write("notes.txt", "not scanned");
        Write("pom.xml", "<project/>");

        var files = (await Analyze(1)).ToDictionary(f => f.RelativePath.Replace('\\', '/'));

        // node_modules and notes.txt are absent, while pom.xml stays, because the include pattern
        // matches it.
        Assert.Equal(new[] { "app.js", "lib/app.min.js", "pom.xml" }, files.Keys.OrderBy(k => k, StringComparer.Ordinal));
        var app = files["app.js"];
        var minified = files["lib/app.min.js"];
        Assert.Equal(Sha1("var a = 1;\nfunction f() { return a; }\n"), app.Fingerprints.Single(f => f.Type == FingerprintType.Sha1).Value);
        Assert.NotEqual(app.Fingerprints.Single(f => f.Type == FingerprintType.Sha1).Value,
            minified.Fingerprints.Single(f => f.Type == FingerprintType.Sha1).Value);
        // The minified copy differs byte for byte, so the two Sha1 values differ. Yet the test
        // expects the same JavascriptSha1, so that fingerprint must not depend on whitespace and
        // layout.
        Assert.Equal(app.Fingerprints.Single(f => f.Type == FingerprintType.JavascriptSha1).Value,
            minified.Fingerprints.Single(f => f.Type == FingerprintType.JavascriptSha1).Value);
        // pom.xml is not JavaScript, so it is expected to carry only a Sha1 fingerprint.
        Assert.Equal(new[] { FingerprintType.Sha1 }, files["pom.xml"].Fingerprints.Select(f => f.Type));
        // The user excluded pom.xml: it is analyzed for the resolvers but its fingerprint is not reported.
        Assert.False(files["pom.xml"].IsFingerprint);
        Assert.True(app.IsFingerprint);
    }

    [Theory]
    [InlineData(0, new string[0])]
    [InlineData(1, new[] { "outer/a.js" })]
    [InlineData(2, new[] { "outer/a.js", "outer/inner/b.js" })]
    public async Task ExtractsArchivesToTheConfiguredDepth(int depth, string[] extractedFiles)
    {
        // The inner archive is built in the temp folder, embedded in outer.zip as inner.zip and
        // then deleted, so only outer.zip is left in the project.
        var inner = Path.Combine(Path.GetTempPath(), "inner-" + Guid.NewGuid() + ".zip");
        using (var zip = ZipFile.Open(inner, ZipArchiveMode.Create))
        {
            using var writer = new StreamWriter(zip.CreateEntry("b.js").Open());
            writer.Write("var b;");
        }

        using (var zip = ZipFile.Open(Path.Combine(_project, "outer.zip"), ZipArchiveMode.Create))
        {
            using (var writer = new StreamWriter(zip.CreateEntry("a.js").Open()))
            {
                writer.Write("var a;");
            }

            zip.CreateEntryFromFile(inner, "inner.zip");
        }

        File.Delete(inner);

        // Only .js paths are compared: depth 0 extracts nothing, depth 1 opens outer.zip, and
        // depth 2 also opens the inner.zip found inside it.
        var jsFiles = (await Analyze(depth)).Select(f => f.RelativePath.Replace('\\', '/'))
            .Where(p => p.EndsWith(".js")).OrderBy(p => p, StringComparer.Ordinal);

        Assert.Equal(extractedFiles, jsFiles);
    }

    [Fact]
    public async Task ListsTheFilesThePatternsLetThroughWithoutExtracting()
    {
        Write("pom.xml", "<project/>");
        Write("src/main.js", "var a;");
        Write("node_modules/dep/index.js", "module.exports = 1;");
        Write("notes.txt", "not scanned");
        ZipFile.CreateFromDirectory(Path.Combine(_project, "src"), Path.Combine(_project, "src.zip"));
        FoundationContainer.StartScan(_container, _project, new ScanArguments { ExtractArchives = new List<string> { "zip" } });

        // CollectFilesList does not extract, so src.zip is listed as a single file and no
        // extracted paths appear, while the patterns still drop notes.txt and node_modules.
        var files = await _container.Resolve<IFolderAnalyzer>().CollectFilesList(Parameters());

        Assert.Equal(new[] { "pom.xml", "src.zip", "src/main.js" },
            files.Select(f => f.Replace('\\', '/')).OrderBy(f => f, StringComparer.Ordinal));
    }
}
