/*
 * Adds every identifying field of a RedisStreamLogInfo as a metric dimension in one call. Fields
 * the chosen constructor left unset are passed as null, and the metric builder decides how to
 * handle them.
 */
using Peldera.Logging.Metrics;
using Peldera.Logging.Metrics.Extensions;

namespace Peldera.Distributed.Redis;

internal static class RedisStreamLogInfoExtensions
{
    internal static IMetricBuilder WithRedisStreamDimensions(this IMetricBuilder metricBuilder,
        RedisStreamLogInfo info)
    {
        return metricBuilder.WithDimension("stream", info.StreamName)
            .WithDimension("group", info.GroupName)
            .WithDimension("consumer", info.ConsumerName)
            .WithDimension("publisher", info.Publisher)
            .WithDimension("request_id", info.RequestId)
            .WithDimension("message_id", info.MessageId);
    }
}
