namespace Peldera.Logging.Metrics;

public interface IMetricBuilder
{
    IMetricBuilder WithDimension(string name, string value);

    IMetricBuilder WithCountValue(double value);

    IMetricBuilder WithMillisecondsValue(double milliseconds);

    IMetricBuilder WithMillisecondsValue(TimeSpan elapsed);

    IMetricBuilder WithBytesValue(long bytes);

    /// <summary>
    /// Writes the metric through the logger it was built from.
    /// </summary>
    void Send();
}
