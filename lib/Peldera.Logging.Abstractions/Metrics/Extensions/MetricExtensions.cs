/*
 * Starts a fluent metric that is sent through this logger when Send is called.
 */
using Peldera.Logging.Abstractions.Interfaces;

namespace Peldera.Logging.Metrics.Extensions;

public static class MetricExtensions
{
    public static IMetricBuilder BuildMetric(this IExtendedLogger logger, string name) => new MetricBuilder(logger, name);
}
