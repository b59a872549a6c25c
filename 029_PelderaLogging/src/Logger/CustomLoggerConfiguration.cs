/*
 * Holds the logger settings in memory, with two constructors for building them in code. Several
 * members are fixed. The retention count is always 1, and the stack and log-group names are always
 * null. SeqUrl, Version, ServiceName and TeamName have no setter, so they remain null in both
 * constructors. The remaining settings are plain mutable properties.
 */
using System;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.Infra;

namespace Peldera.Logging.Logger;

public sealed class CustomLoggerConfiguration : ICustomLoggerConfiguration
{
    public string LogFileLocation { get; set; }
    /// <summary>
    /// The rolled file sink keeps only this many files, so at most one log file is retained.
    /// </summary>
    public int LogFileMaxRetentionCount => 1;
    public bool EnableStdout { get; set; }
    public bool EnableInnerLog { get; set; }
    public Uri SeqUrl { get; }
    public bool EnableSeq { get; set; }
    public string StackName => null;
    public string LogEventLevel { get; set; }
    public string LogGroupName => null;
    public string Version { get; }
    public string ServiceName { get; }
    public string TeamName { get; }
    public string Environment { get; set; }
    public bool EnableApm { get; set; }
    public string ApmServiceName { get; set; }
    public int ApmMaxBatchEventCount { get; set; }
    public Uri ApmServerUrl { get; set; }
    public bool Pretty { get; set; }
    public string PrettyTemplate { get; set; }
    public int SystemMetricIntervalSeconds { get; set; }
    public bool EnableSystemMetric { get; set; }
    public string ApmSecretToken { get; set; }
    public double ApmMetricsIntervalInSeconds { get; set; }
    public double ApmTransactionSampleRate { get; set; }
    public string ApmLogLevel { get; set; }
    public bool ApmCentralConfig { get; set; }
    public string ApmFlushInterval { get; set; }
    public bool EnableMetrics { get; set; }

    /// <summary>
    /// Defaults are console output on, level Information and a readable console template. Pretty
    /// remains false, so the JSON console formatter is used until Pretty is set.
    /// </summary>
    public CustomLoggerConfiguration()
    {
        EnableStdout = true;
        // The level is stored as the enum's name ("Information"), which ExtendedLoggerFactory
        // parses back with Enum.TryParse.
        LogEventLevel = global::Serilog.Events.LogEventLevel.Information.ToString();
        PrettyTemplate = "{NewLine}{Timestamp:yyyy-MM-dd'T'HH:mm:sszzz} {Level}\t {Class} {Message} {@AdditionalInfo} {Exception}";
    }

    /// <summary>
    /// Unlike the parameterless constructor, this one leaves PrettyTemplate null, and it does not
    /// set EnableStdout's default; stdout output follows the enableStdout argument.
    /// </summary>
    public CustomLoggerConfiguration(string logLocation, bool enableStdout, bool enableSeq, string logLevel)
    {
        Ensure.NotNullOrWhitespace(nameof(logLocation), logLocation);
        Ensure.NotNullOrWhitespace(nameof(logLevel), logLevel);

        LogFileLocation = logLocation;
        EnableStdout = enableStdout;
        EnableSeq = enableSeq;
        LogEventLevel = logLevel;
    }
}
