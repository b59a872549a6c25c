/*
 * The unit or kind a metric's value is reported as; Count by default.
 */
namespace Peldera.Logging.Metrics;

public enum MetricType
{
    Count,
    Gauge,
    Histogram,
    Milliseconds,
    Bytes
}
