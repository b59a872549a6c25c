/*
 * Runs the process-wide logger the way LogManager.Initialize sets it up, with stdout captured in a
 * StringWriter and files going to a fresh temp folder, then checks the JSON lines it emits. xUnit
 * builds a new instance for each test, so each test initializes LogManager again and gets its own
 * capture and folder, and Dispose puts the real Console.Out back. Console.Out is shared by the
 * whole process, so the assembly turns test parallelization off. Lines may land after the logging
 * call returns, so WaitForStdoutLines and WaitForFileText poll for up to five seconds instead of
 * reading once.
 */
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Peldera.Logging.Enrichers;
using Peldera.Logging.Extensions;
using Peldera.Logging.Logger;
using Peldera.Logging.Metrics.Extensions;
using Serilog;
using Xunit;

namespace Logging.Tests;

/// <summary>
/// The logger as the CLI's LoggerInitializer sets it up: JSON lines to stdout and to a log folder.
/// </summary>
public class ExtendedLoggerTests : IDisposable
{
    private readonly string _logFolder = Path.Combine(Path.GetTempPath(), "logging-tests-" + Guid.NewGuid());
    private readonly StringWriter _stdout = new();
    /// <summary>
    /// Field initializers run before the constructor swaps the console, so this holds the real
    /// writer that Dispose restores for later tests.
    /// </summary>
    private readonly TextWriter _originalStdout = Console.Out;

    public ExtendedLoggerTests()
    {
        Console.SetOut(_stdout);
        LogManager.Initialize(new ExtendedLoggerFactory(new CustomLoggerConfiguration
        {
            LogFileLocation = _logFolder,
            EnableStdout = true,
            LogEventLevel = "Debug",
        }));
    }

    public void Dispose()
    {
        Console.SetOut(_originalStdout);
    }

    [Fact]
    public void WritesStructuredLinesToStdoutAndLogFolder()
    {
        var logger = LogManager.GetLogger(typeof(ExtendedLoggerTests));

        // The anonymous object is expected back as a nested AdditionalInfo object, and the braces
        // in the text are matched literally, both in stdout and in the file.
        logger.Warning("disk {almost} full", null, new { Free = 3 });

        // Assert.Single also fails if the warning was written more than once.
        var line = Assert.Single(WaitForStdoutLines("disk {almost} full"));
        Assert.Equal("Warning", line.GetProperty("Level").GetString());
        Assert.Equal("ExtendedLoggerTests", line.GetProperty("Class").GetString());
        Assert.Equal(3, line.GetProperty("AdditionalInfo").GetProperty("Free").GetInt32());
        Assert.Contains("disk {almost} full", WaitForFileText("disk {almost} full"));
    }

    [Fact]
    public void ContextEnricherAddsPropertiesInsideItsScopeOnly()
    {
        var logger = LogManager.GetLogger(typeof(ExtendedLoggerTests));

        // The enricher's properties last only until the returned scope is disposed, so only the
        // first of the two lines should carry ScanId.
        using (new ExtendedLoggerContextEnricher().Enrich(new Dictionary<string, object> { ["ScanId"] = "scan-1" }))
        {
            logger.Info("inside scope");
        }
        logger.Info("outside scope");

        Assert.Equal("scan-1", WaitForStdoutLines("inside scope").Single().GetProperty("ScanId").GetString());
        Assert.False(WaitForStdoutLines("outside scope").Single().TryGetProperty("ScanId", out _));
    }

    [Fact]
    public void MetricComesOutAsMetricLine()
    {
        var logger = LogManager.GetLogger(typeof(ExtendedLoggerTests));

        // Two seconds sent as a milliseconds value should come out as Value 2000 with Type
        // milliseconds, and the stream dimension is kept by name; the line is found by the
        // [METRIC] marker in its template or message.
        logger.BuildMetric("QueueLatency").WithDimension("stream", "scans").WithMillisecondsValue(TimeSpan.FromSeconds(2)).Send();

        var line = WaitForStdoutLines("[METRIC]").Single();
        Assert.Equal("QueueLatency", line.GetProperty("Name").GetString());
        Assert.Equal(2000, line.GetProperty("Value").GetDouble());
        Assert.Equal("milliseconds", line.GetProperty("Type").GetString());
        Assert.Equal("scans", line.GetProperty("Dimensions").GetProperty("stream").GetString());
    }

    [Fact]
    public void HostLoggingGoesThroughTheSameLogger()
    {
        // The generic host's ILogger is expected to write through the same logger, so its lines
        // land in the same stdout capture.
        using var host = Host.CreateDefaultBuilder().ConfigureExtendedLogger().Build();
        var logger = host.Services.GetRequiredService<ILogger<ExtendedLoggerTests>>();

        logger.LogWarning("from the host {Count}", 7);
        logger.LogInformation("filtered below warning");

        Assert.Equal("Warning", WaitForStdoutLines("from the host 7").Single().GetProperty("Level").GetString());
        // Information from the host is expected to be dropped. Absence can only be shown by
        // letting the wait run out, so a 300 ms wait keeps the test short.
        Assert.Empty(WaitForStdoutLines("filtered below warning", TimeSpan.FromMilliseconds(300)));
    }

    [Fact]
    public void EnricherAddedToAReadyConfigurationKeepsItsSinks()
    {
        var path = Path.Combine(_logFolder, "ready.log");
        // An already built configuration with an asynchronous file sink; the test expects
        // AddEnricher to keep that sink rather than replace it.
        var factory = new ExtendedLoggerFactory(new LoggerConfiguration()
            .WriteTo.Async(a => a.File(path, outputTemplate: "{Message:l} {Tenant}{NewLine}")));

        factory.AddEnricher(new Serilog.Core.Enrichers.PropertyEnricher("Tenant", "t-1"));
        factory.Create(typeof(ExtendedLoggerTests)).Info("after enricher");
        // The file is read right after this with no polling, so disposing the factory is what gets
        // the buffered asynchronous write onto disk.
        factory.Dispose();

        Assert.Contains("after enricher t-1", File.ReadAllText(path));
    }

    private List<JsonElement> WaitForStdoutLines(string text, TimeSpan? wait = null)
    {
        var deadline = DateTime.UtcNow + (wait ?? TimeSpan.FromSeconds(5));
        List<JsonElement> lines;
        do
        {
            // Every non-empty captured line is parsed as JSON, so any other text on stdout would
            // throw here; a trailing carriage return is only whitespace to the parser. A line
            // matches on its @mt template or on its rendered Message.
            lines = _stdout.ToString().Split('\n', StringSplitOptions.RemoveEmptyEntries)
                .Select(l => JsonDocument.Parse(l).RootElement)
                .Where(l => l.GetProperty("@mt").GetString()!.Contains(text) || l.TryGetProperty("Message", out var m) && m.GetString()!.Contains(text))
                .ToList();
            if (lines.Count > 0)
            {
                return lines;
            }
            Thread.Sleep(50);
        } while (DateTime.UtcNow < deadline);

        // After the deadline the last list is returned, possibly empty, which the absence check in
        // the host test relies on.
        return lines;
    }

    private string WaitForFileText(string text)
    {
        var deadline = DateTime.UtcNow + TimeSpan.FromSeconds(5);
        var content = string.Empty;
        while (DateTime.UtcNow < deadline)
        {
            // All .log files in the folder are joined because the sink chooses the file name
            // itself; a folder that does not exist yet counts as empty text.
            content = Directory.Exists(_logFolder)
                ? string.Join("\n", Directory.GetFiles(_logFolder, "*.log").Select(ReadShared))
                : string.Empty;
            if (content.Contains(text))
            {
                break;
            }
            Thread.Sleep(50);
        }

        // Returned even if the text never appeared, so the caller's Contains assertion shows what
        // the files held.
        return content;
    }

    private static string ReadShared(string path)
    {
        // FileShare.ReadWrite lets this open a file that the sink still holds open for writing.
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        return new StreamReader(stream).ReadToEnd();
    }
}
