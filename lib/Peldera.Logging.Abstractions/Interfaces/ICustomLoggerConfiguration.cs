/*
 * Declares the logger's settings; ConfigurationProvider reads each one from the environment
 * variable of the same name when it loads this interface.
 */
using Peldera.Infra;

namespace Peldera.Logging.Abstractions.Interfaces;

/// <summary>
/// Logger settings. Loaded from environment variables, every value has a default: the console at
/// Information level, no file, no Seq, no APM.
/// </summary>
public interface ICustomLoggerConfiguration
{
    [ConfigurationOptions(AllowDefault = true)]
    string LogFileLocation { get; }

    /// <summary>
    /// The default 1 is an int, so it is converted directly instead of being parsed as text.
    /// </summary>
    [ConfigurationOptions(DefaultValue = 1)]
    int LogFileMaxRetentionCount { get; }

    /// <summary>
    /// Stdout logging stays on unless EnableStdout is set to false.
    /// </summary>
    [ConfigurationOptions(DefaultValue = true)]
    bool EnableStdout { get; }

    [ConfigurationOptions(AllowDefault = true)]
    bool EnableInnerLog { get; }

    /// <summary>
    /// Parsed with new Uri, so the text must be an absolute URI or loading throws.
    /// </summary>
    [ConfigurationOptions(AllowDefault = true)]
    Uri SeqUrl { get; }

    [ConfigurationOptions(AllowDefault = true)]
    bool EnableSeq { get; }

    [ConfigurationOptions(AllowDefault = true)]
    string StackName { get; }

    /// <summary>
    /// Loaded as plain text, not an enum, so any value loads; nothing here checks it against level
    /// names.
    /// </summary>
    [ConfigurationOptions(DefaultValue = "Information")]
    string LogEventLevel { get; }

    [ConfigurationOptions(AllowDefault = true)]
    string LogGroupName { get; }

    [ConfigurationOptions(AllowDefault = true)]
    string Version { get; }

    [ConfigurationOptions(AllowDefault = true)]
    string ServiceName { get; }

    [ConfigurationOptions(AllowDefault = true)]
    string TeamName { get; }

    [ConfigurationOptions(AllowDefault = true)]
    string Environment { get; }

    [ConfigurationOptions(AllowDefault = true)]
    bool EnableApm { get; }

    [ConfigurationOptions(AllowDefault = true)]
    string ApmServiceName { get; }

    /// <summary>
    /// Zero when unset, like every AllowDefault number in this interface.
    /// </summary>
    [ConfigurationOptions(AllowDefault = true)]
    int ApmMaxBatchEventCount { get; }

    [ConfigurationOptions(AllowDefault = true)]
    Uri ApmServerUrl { get; }

    [ConfigurationOptions(AllowDefault = true)]
    bool Pretty { get; }

    [ConfigurationOptions(AllowDefault = true)]
    string PrettyTemplate { get; }

    [ConfigurationOptions(AllowDefault = true)]
    int SystemMetricIntervalSeconds { get; }

    [ConfigurationOptions(AllowDefault = true)]
    bool EnableSystemMetric { get; }

    [ConfigurationOptions(AllowDefault = true)]
    string ApmSecretToken { get; }

    /// <summary>
    /// Doubles are parsed with the invariant culture, so write a dot, as in 0.5.
    /// </summary>
    [ConfigurationOptions(AllowDefault = true)]
    double ApmMetricsIntervalInSeconds { get; }

    [ConfigurationOptions(AllowDefault = true)]
    double ApmTransactionSampleRate { get; }

    [ConfigurationOptions(AllowDefault = true)]
    string ApmLogLevel { get; }

    [ConfigurationOptions(AllowDefault = true)]
    bool ApmCentralConfig { get; }

    [ConfigurationOptions(AllowDefault = true)]
    string ApmFlushInterval { get; }

    [ConfigurationOptions(AllowDefault = true)]
    bool EnableMetrics { get; }
}
