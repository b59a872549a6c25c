/*
 * Handles one delivery of a Redis stream message from start to finish. It restores the request
 * context and trace baggage carried by the message, then runs the processor inside a consumer
 * tracing activity, then acknowledges the message in its group. A failure before the attempt limit
 * returns Failed so the delivery can be retried, and a failure on the last attempt sends the
 * message to the dead letter publisher. Queue latency is worked out from the message ID, and a
 * duration metric is sent on every way out.
 */
using System.Diagnostics;
using Peldera.Distributed.Queue;
using Peldera.Distributed.Redis.Db;
using Peldera.Distributed.Redis.ErrorHandling;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.Logging.Metrics.Extensions;
using Peldera.MicroserviceCommunication;
using OpenTelemetry;
using OpenTelemetry.Context.Propagation;

namespace Peldera.Distributed.Redis.Consumer;

/// <summary>
/// Stateless apart from settings read once in the constructor, so one instance can serve every
/// delivery for this consumer and message type.
/// </summary>
internal class NextMessageConsumer<TConsumerImplementer, TMessage> : INextMessageConsumer<TConsumerImplementer, TMessage>
    where TConsumerImplementer : IDistributedConsumer<TMessage>
{
    private static readonly ActivitySource ActivitySource = new("NextMessageConsumer");
    private static readonly TextMapPropagator Propagator = Propagators.DefaultTextMapPropagator;

    private readonly IConsumerMessageProcessor<TConsumerImplementer, TMessage> _consumerMessageProcessor;
    private readonly IDeadLetterQueuePublisher _deadLetterQueuePublisher;
    private readonly DistributedConsumerSettings _distributedConsumerSettings;
    private readonly IExtendedLogger _logger;
    private readonly IRequestContextAccessor _requestContextAccessor;
    private readonly IRedisStreamConsumerAcknowledger _acknowledger;

    public NextMessageConsumer(
        IDeadLetterQueuePublisher deadLetterQueuePublisher,
        IConsumerSettingsProvider<TConsumerImplementer, TMessage> consumerSettingsProvider,
        IConsumerMessageProcessor<TConsumerImplementer, TMessage> consumerMessageProcessor,
        IRedisDatabaseProvider redisDatabaseProvider,
        IExtendedLogger logger,
        IRequestContextAccessor requestContextAccessor,
        IRedisStreamConsumerAcknowledger acknowledger)
    {
        _consumerMessageProcessor = consumerMessageProcessor;
        _deadLetterQueuePublisher = deadLetterQueuePublisher;
        // Settings are read once here, so MaxAttempts and IsGlobal changes only take effect for
        // new instances.
        _distributedConsumerSettings = consumerSettingsProvider.GetSettings();
        _logger = logger;
        _requestContextAccessor = requestContextAccessor;
        _acknowledger = acknowledger;
    }

    public async Task<ConsumptionResult> ConsumeNextMessage(
        RedisConsumerContext consumerContext,
        DeserializedRedisStreamMessage<TMessage> message,
        CancellationToken cancellationToken)
    {
        // Raw timestamp used by the finally block to report the consumption duration on every
        // return path.
        var startTime = Stopwatch.GetTimestamp();

        // Starts at default and is what the finally block reports, so each branch that should be
        // reported with a specific status assigns it before returning.
        ConsumptionResult result = default;

        // Sets the ambient request context before the processor runs, so code called from the
        // processor sees the publisher's context.
        _requestContextAccessor.RequestContext = message.RedisRequestContext;

        var consumptionContext = new RedisConsumptionContext
        {
            ConsumerContext = consumerContext,
            IsGlobal = _distributedConsumerSettings.IsGlobal,
            Attempt = message.Attempts + 1,
            PreviousError = null,
            Message = message
        };

        var logInfo = new RedisStreamLogInfo(consumptionContext);

        // Returns null when no timestamp can be read from the ID, in which case no latency metric
        // is sent.
        var elapsedTime = GetMessageElapsedTime(message, logInfo);

        if (elapsedTime.HasValue)
        {
            _logger.BuildMetric("RedisMessageQueueLatency")
                .WithRedisStreamDimensions(logInfo)
                .WithMillisecondsValue(elapsedTime.Value.TotalMilliseconds)
                .Send();
        }

        // Extract context, which restores baggage and creates a new activity for this operation
        // using the trace and span ids from the previous activity
        var propagationContext = Propagator.Extract(default, message.TraceContext, (data, key) =>
        {
            // trace propagation uses MultiMap for headers (meaning a key may have multiple values)
            // Redis Value can return only one TraceContext at a time, meaning this func should always return a new List
            return data.TryGetValue(key, out var value) ? new List<string> { value } : new List<string>();
        });

        // Makes the extracted baggage current for the rest of this async flow, so downstream calls
        // propagate it.
        Baggage.Current = propagationContext.Baggage;

        // StartActivity returns null when nothing listens to this source, which is why every later
        // use goes through ?.
        using var activity =
            ActivitySource.StartActivity(consumerContext.Stream + " receive", ActivityKind.Consumer,
                propagationContext.ActivityContext);

        try
        {
            activity?.SetTag("messaging.system", "redis");
            activity?.SetTag("messaging.destination_kind", "queue");
            activity?.SetTag("messaging.destination", consumerContext.Stream);

            try
            {
                await _consumerMessageProcessor.ConsumeMessage(consumptionContext, message.Content);

                // Acknowledging happens only after the processor completes without throwing; a
                // false result means the group no longer held the message as pending, so the
                // outcome is Postponed rather than Succeeded.
                if (!await _acknowledger.AcknowledgeConsumedMessage(message.Id, consumerContext.Stream,
                        consumerContext.Group))
                {
                    result = ConsumptionResult.Postponed;
                    activity?.SetStatus(ActivityStatusCode.Ok, ConsumptionResult.Postponed.ToString());

                    return ConsumptionResult.Postponed;
                }

                _logger.Info("Successfully consumed message from stream", new RedisStreamLogInfo(consumptionContext));

                result = ConsumptionResult.Succeeded;
                activity?.SetStatus(ActivityStatusCode.Ok);

                return ConsumptionResult.Succeeded;
            }
            catch (Exception e)
            {
                // With MaxAttempts 3, attempts 1 and 2 land here and return Failed without
                // acknowledging, leaving the entry pending for redelivery; attempt 3 falls through
                // to dead lettering.
                if (consumptionContext.Attempt < _distributedConsumerSettings.MaxAttempts.Value)
                {
                    _logger.Warning("Failed to consume message from stream. Will retry.", e, logInfo);

                    activity?.SetStatus(ActivityStatusCode.Error, null);

                    return ConsumptionResult.Failed;
                }

                _logger.Error("Failed to consume message from stream.", e, logInfo);

                // Last allowed attempt: the message is handed to the dead letter publisher, and
                // this path does not acknowledge it in the stream.
                await _deadLetterQueuePublisher.SendMessageToDeadLettersQueue(consumerContext, message);

                result = ConsumptionResult.Failed;
                activity?.SetStatus(ActivityStatusCode.Error, null);

                return ConsumptionResult.Failed;
            }
        }
        finally
        {
            // Runs on every return, so the activity status tag and the duration metric reflect the
            // final result value.
            activity?.SetTag("status", result.ToString());
            activity?.Stop();

            _logger.BuildMetric("RedisMessageConsumptionDuration")
                .WithRedisStreamDimensions(logInfo)
                .WithDimension("status", result.ToString())
                .WithMillisecondsValue(Stopwatch.GetElapsedTime(startTime))
                .Send();
        }
    }

    /// <summary>
    /// Redis stream IDs have the form milliseconds-sequence, so the age of the message is now minus
    /// that millisecond prefix.
    /// </summary>
    private TimeSpan? GetMessageElapsedTime(DeserializedRedisStreamMessage<TMessage> message, RedisStreamLogInfo logInfo)
    {
        //if *ALL* numbers:
        if (message.Id.Length > 13 && message.Id[13] == '-')
        {
            //all numbers, ms then '-'
            return DateTimeOffset.UtcNow
                   - DateTimeOffset.FromUnixTimeMilliseconds(Convert.ToInt64(message.Id.Substring(0, 13)));
        }

        // General case for prefixes of any length: "999-0" gives 999 ms after the Unix epoch; a
        // non-numeric prefix makes Convert.ToInt64 throw, and because this runs before the try
        // block the exception leaves ConsumeNextMessage.
        var dashIndex = message.Id.IndexOf('-');
        var timePart = dashIndex >= 0 ? message.Id.Substring(0, dashIndex) : "";
        
        if (!string.IsNullOrEmpty(timePart))
        {
            return DateTimeOffset.UtcNow - DateTimeOffset.FromUnixTimeMilliseconds(Convert.ToInt64(timePart));
        }
        
        // Also reached when the dash is the first character, since the prefix is then empty.
        _logger.Warning("Message ID does not contain a dash (-) separator", null, logInfo);
            
        return null;
    }
}
