/*
 * Runs the user's consumer on one stream message while a heartbeat is kept alive for it. When the
 * current Redis request carries an APM trace context, the call is wrapped in a transaction linked
 * to that parent trace; otherwise the consumer is called directly. Any failure is recorded on the
 * consumption context and rethrown as a DistributedConsumerException.
 */
using Peldera.Distributed.Redis.Common.Request;
using Peldera.Distributed.Redis.ErrorHandling;
using Peldera.Distributed.Queue;

using Peldera.Logging.Abstractions.Interfaces;
using Peldera.Logging.Apm;
using Peldera.Logging.Apm.Extensions;

namespace Peldera.Distributed.Redis.Consumer;

internal class ConsumerMessageProcessor<TConsumerImplementer, TMessage> : IConsumerMessageProcessor<TConsumerImplementer, TMessage>
    where TConsumerImplementer : IDistributedConsumer<TMessage>
{
    private readonly TConsumerImplementer _consumer;
    private readonly IExtendedLogger _logger;
    private readonly IRedisRequestProvider _redisRequestProvider;

    private readonly IConsumerHeartbeatProvider _consumerHeartbeatProvider;

    public ConsumerMessageProcessor(
        TConsumerImplementer consumer,
        IExtendedLogger logger,
        IRedisRequestProvider redisRequestProvider,
        IConsumerHeartbeatProvider consumerHeartbeatProvider)
    {
        _consumer = consumer;
        _logger = logger;
        _redisRequestProvider = redisRequestProvider;
        _consumerHeartbeatProvider = consumerHeartbeatProvider;
    }

    public async Task ConsumeMessage(RedisConsumptionContext context, TMessage message)
    {
        // The heartbeat starts before consumption and is disposed in the finally block whether
        // consumption succeeds or throws; a null timer means no heartbeat was started.
        var timer = _consumerHeartbeatProvider.ProduceHeartbeat(context);
        try
        {
            var redisRequestContext = _redisRequestProvider.GetCurrentRedisRequestContext();
            var parentApmTransactionContext = redisRequestContext.ApmTraceContext;

            // A null or empty trace string skips APM wrapping; otherwise the transaction is named
            // after the stream, for example "orders receive", with type "messaging".
            if (string.IsNullOrEmpty(parentApmTransactionContext))
            {
                await _consumer.Consume(message, context);
            }
            else
            {
                await _logger.CaptureTransactionAsync(
                    $"{context.ConsumerContext.Stream} receive",
                    async () => await _consumer.Consume(message, context), "messaging", new TraceContext(parentApmTransactionContext));
            }
        }
        catch (Exception ex)
        {
            // The original exception is stored on the context before wrapping, so later handling
            // of the same message can see why the previous attempt failed.
            context.PreviousError = ex;

            // For message id 5-0 on stream orders at attempt 2, the text reads "Failed to consume
            // message [5-0] in stream [orders] after 2 attempt(s)".
            throw new DistributedConsumerException(
                context.ConsumerContext.Stream,
                context.IsGlobal,
                $"Failed to consume message [{context.Message.Id}] in stream [{context.ConsumerContext.Stream}] after {context.Attempt} attempt(s)",
                innerException: ex);
        }
        finally
        {
            if (timer != null)
            {
                await timer.DisposeAsync();
            }
        }
    }
}
