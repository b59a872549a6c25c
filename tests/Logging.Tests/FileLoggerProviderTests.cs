/*
 * Drives FileLoggerProvider directly, with the JSON formatter and a fixed options monitor, and
 * reads the written file back line by line. Each test disposes the provider before reading so that
 * every write is in the file. One test covers how messages and metrics are formatted, the other
 * covers rolling into numbered files by size.
 */
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Peldera.Logging.FileLogging;
using Peldera.Logging.Formatters;
using Xunit;

namespace Logging.Tests;

public class FileLoggerProviderTests
{
    [Fact]
    public void WritesJsonLinesAndMetricLinesToTheFile()
    {
        // The folder is new and is not created here, so the provider has to create it before its
        // first write.
        var path = Path.Combine(Path.GetTempPath(), "file-logger-" + Guid.NewGuid(), "app.log");
        var formatter = new DormeViaJsonConsoleFormatter(Options.Create(new DormeViaFormatterOptions { ServiceName = "scanner" }));
        var provider = new FileLoggerProvider(new StaticOptionsMonitor(new FileLoggerOptions { Path = path }), formatter);
        var logger = provider.CreateLogger("Scans");

        logger.LogWarning("scan {ScanId} slow", "s-1");
        // At Information, a template that starts with [METRIC] becomes a metric line with
        // lowercase keys: is_metric true, the name and value, the type lowercased from Histogram
        // to histogram, and the dictionary as dimensions.
        logger.LogInformation("[METRIC] {Name} {Value} {Type} {Dimensions}", "ScanTime", 12.5, "Histogram",
            new Dictionary<string, string> { ["tenant"] = "t1" });
        // The same marker at Debug stays an ordinary log line, the third one read back, with Level
        // Debug.
        logger.LogDebug("[METRIC] {Name}", "NotAMetricBelowInformation");
        provider.Dispose();

        var lines = File.ReadAllLines(path).Select(l => JsonDocument.Parse(l).RootElement).ToList();
        // One line per call, in call order, so the indexes below match the three logging calls.
        Assert.Equal(3, lines.Count);
        Assert.Equal("scan s-1 slow", lines[0].GetProperty("Message").GetString());
        Assert.Equal("scan {ScanId} slow", lines[0].GetProperty("@mt").GetString());
        Assert.Equal("scanner", lines[0].GetProperty("serviceName").GetString());
        Assert.Equal("s-1", lines[0].GetProperty("TemplateValues").GetProperty("ScanId").GetString());
        Assert.True(lines[1].GetProperty("is_metric").GetBoolean());
        Assert.Equal("ScanTime", lines[1].GetProperty("name").GetString());
        Assert.Equal("histogram", lines[1].GetProperty("type").GetString());
        Assert.Equal(12.5, lines[1].GetProperty("value").GetDouble());
        Assert.Equal("t1", lines[1].GetProperty("dimensions").GetProperty("tenant").GetString());
        Assert.Equal("Debug", lines[2].GetProperty("Level").GetString());
    }

    [Fact]
    public void RollingWithAFormattedNameMovesOnToTheNextFile()
    {
        var folder = Path.Combine(Path.GetTempPath(), "file-logger-" + Guid.NewGuid());
        var formatter = new DormeViaJsonConsoleFormatter(Options.Create(new DormeViaFormatterOptions()));
        // With a 100-byte limit each line is expected to fill a file: first goes to app.log,
        // second to app1.log and third to app2.log, with the number placed before the extension.
        // The identity FormatLogFileName leaves those names as they are.
        var provider = new FileLoggerProvider(new StaticOptionsMonitor(new FileLoggerOptions
        {
            Path = Path.Combine(folder, "app.log"), FileSizeLimitBytes = 100, FormatLogFileName = path => path,
        }), formatter);
        var logger = provider.CreateLogger("Scans");

        logger.LogWarning("first");
        logger.LogWarning("second");
        logger.LogWarning("third");
        provider.Dispose();

        Assert.DoesNotContain("second", File.ReadAllText(Path.Combine(folder, "app.log")));
        Assert.Contains("second", File.ReadAllText(Path.Combine(folder, "app1.log")));
        Assert.Contains("third", File.ReadAllText(Path.Combine(folder, "app2.log")));
    }

    /// <summary>
    /// Returns the same options for every name. OnChange hands back null and never keeps the
    /// listener, so no change is ever reported.
    /// </summary>
    private sealed class StaticOptionsMonitor(FileLoggerOptions options) : IOptionsMonitor<FileLoggerOptions>
    {
        public FileLoggerOptions CurrentValue => options;
        public FileLoggerOptions Get(string name) => options;
        public IDisposable OnChange(Action<FileLoggerOptions, string> listener) => null;
    }
}
