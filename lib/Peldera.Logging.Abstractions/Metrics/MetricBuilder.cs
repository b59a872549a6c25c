/*
 * Fills one ExtendedMetric through chained calls and writes it with the logger on Send; every call
 * changes the same metric object.
 */
using Peldera.Logging.Abstractions.Interfaces;

namespace Peldera.Logging.Metrics;

public class MetricBuilder : IMetricBuilder
{
    private readonly IExtendedLogger _logger;
    private readonly ExtendedMetric _metric;

    public MetricBuilder(IExtendedLogger logger, string name)
    {
        _logger = logger;
        _metric = new ExtendedMetric(name);
    }

    public IMetricBuilder WithDimension(string name, string value)
    {
        // A repeated dimension name overwrites the earlier value.
        _metric.Dimensions[name] = value;
        return this;
    }

    public IMetricBuilder WithCountValue(double value) => WithValue(value, MetricType.Count);

    public IMetricBuilder WithMillisecondsValue(double milliseconds) => WithValue(milliseconds, MetricType.Milliseconds);

    public IMetricBuilder WithMillisecondsValue(TimeSpan elapsed) => WithMillisecondsValue(elapsed.TotalMilliseconds);

    public IMetricBuilder WithBytesValue(long bytes) => WithValue(bytes, MetricType.Bytes);

    public void Send() => _logger.WriteMetric(_metric);

    private IMetricBuilder WithValue(double value, MetricType type)
    {
        // Value and type are set together, so the last With*Value call wins: a count of 3 followed
        // by 250 ms leaves 250 of type Milliseconds.
        _metric.Value = value;
        _metric.Type = type;
        return this;
    }
}
