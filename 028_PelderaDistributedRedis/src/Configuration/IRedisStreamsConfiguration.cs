/*
 * Declares the stream settings with their defaults, covering consumer idle period, stream size,
 * service name, heartbeat timing, attempts, parallelism, the failing-message exit threshold and
 * publish retries.
 */
using Peldera.Infra;

namespace Peldera.Distributed.Redis.Configuration;

public interface IRedisStreamsConfiguration
{
    [ConfigurationOptions(DefaultValue = 500)]
    int ConsumerIdlePeriod { get; }

    [ConfigurationOptions(DefaultValue = 1000)]
    int DefaultMaxStreamSize { get; }

    [ConfigurationOptions(DefaultValue = "Unknown")]
    string ServiceName { get; }

    /// <summary>
    /// The default unhealthy threshold of 5000 equals ten default heartbeat intervals of 500.
    /// </summary>
    [ConfigurationOptions(DefaultValue = 5000L)]
    long HeartbeatUnhealthyThreshold { get; }

    [ConfigurationOptions(DefaultValue = 500L)]
    long HeartbeatInterval { get; }

    [ConfigurationOptions(DefaultValue = 3)]
    int DefaultMaxAttempts { get; }

    [ConfigurationOptions(DefaultValue = 1u)]
    uint DefaultDegreeOfParallelism { get; }

    [ConfigurationOptions(DefaultValue = 5)]
    int NumberOfFailingConsumeMessagesBeforeExitApp { get; }

    /// <summary>
    /// Only this setting and the next also set AllowDefault; publish retries default to 0, and the
    /// first retry to 10 seconds.
    /// </summary>
    [ConfigurationOptions(DefaultValue = 0, AllowDefault = true)]
    int NumberOfPublishRetries { get; }

    [ConfigurationOptions(DefaultValue = 10, AllowDefault = true)]
    int FirstPublishRetrySec { get; }
}
