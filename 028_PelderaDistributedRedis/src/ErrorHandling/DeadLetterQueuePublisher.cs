/*
 * Moves a consumed Redis stream entry that could not be processed into a companion stream,
 * wrapping the move in a producer tracing span. The entry is re-stamped with the current trace
 * context, appended with the configured length cap, then acknowledged in its original consumer
 * group through the injected acknowledger. The activity source and propagator are static and
 * shared by every instance.
 */
using System.Diagnostics;

using Peldera.Distributed.Redis.Configuration;
using Peldera.Distributed.Redis.Consumer;
using Peldera.Distributed.Redis.Db;

using Peldera.Logging.Abstractions.Interfaces;

namespace Peldera.Distributed.Redis.ErrorHandling;

using OpenTelemetry.Context.Propagation;

// ReSharper disable EventExceptionNotDocumented

internal class DeadLetterQueuePublisher : IDeadLetterQueuePublisher
{
    private readonly IExtendedLogger _logger;
    private readonly IRedisDatabaseProvider _redisDatabaseProvider;

    private readonly IRedisStreamsConfiguration _configuration;

    private readonly IRedisStreamConsumerAcknowledger _acknowledger;

    private static readonly ActivitySource ActivitySource = new(nameof(DeadLetterQueuePublisher));

    private static readonly TextMapPropagator Propagator = Propagators.DefaultTextMapPropagator;

    public DeadLetterQueuePublisher(IRedisDatabaseProvider redisDatabaseProvider, IExtendedLogger logger, IRedisStreamsConfiguration configuration, IRedisStreamConsumerAcknowledger acknowledger)
    {
        _redisDatabaseProvider = redisDatabaseProvider;
        _logger = logger;
        _configuration = configuration;
        _acknowledger = acknowledger;
    }

    /// <summary>
    /// Copies the original entry to the "&lt;stream&gt;:Failed" stream before acknowledging it, so
    /// a failed append leaves it pending for another attempt; errors are logged, never rethrown.
    /// </summary>
    public async Task SendMessageToDeadLettersQueue(RedisConsumerContext consumerContext, RedisStreamMessage redisStreamMessage)
    {
        // For a consumer on stream "orders", entries go to "orders:Failed".
        var queueName = $"{consumerContext.Stream}:Failed";

        using var activity = ActivitySource.StartActivity(queueName + " send", ActivityKind.Producer);

        // Falls back to the ambient activity when this source yields no activity (no listener),
        // and to an empty context when neither exists, so Inject always receives a value.
        var activityContext = activity?.Context ?? Activity.Current?.Context ?? new ActivityContext();
        var data = new Dictionary<string, string>();
        // The lambda writes each propagation header into data, which becomes the dead-lettered
        // entry's trace context.
        Propagator.Inject(new PropagationContext(activityContext, OpenTelemetry.Baggage.Current), data, (data, key, value) =>
        {
            data[key] = value;
        });

        activity?.SetTag("messaging.system", "redis");
        activity?.SetTag("messaging.destination_kind", "queue");
        activity?.SetTag("messaging.destination", queueName);

        // The with-copy leaves the original record unchanged; the acknowledgement below still uses
        // its original Id.
        var newRedisStreamMessage = redisStreamMessage with
        {
            TraceContext = data,
        };

        try
        {
            var streamMessage = newRedisStreamMessage.ToNameValueEntries();
            // maxLength makes Redis trim the failed stream to the configured size, dropping its
            // oldest entries.
            await _redisDatabaseProvider.GetDatabase().StreamAddAsync(
                queueName,
                streamMessage,
                maxLength: _configuration.DefaultMaxStreamSize
            );

            await _acknowledger.AcknowledgeConsumedMessage(
                redisStreamMessage.Id,
                consumerContext.Stream,
                consumerContext.Group
            );
        }
        catch (Exception ex)
        {
            // Marks the span as failed so the lost move is visible in traces as well as logs.
            activity?.SetStatus(ActivityStatusCode.Error);

            _logger.Error("Error sending message to DQL", ex, new RedisStreamLogInfo(consumerContext, redisStreamMessage));
        }
        finally
        {
            activity?.Stop();
        }
    }
}
