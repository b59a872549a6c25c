namespace Peldera.Logging.Metrics;

/// <summary>
/// One metric value with its dimensions, written through IExtendedLogger.WriteMetric.
/// </summary>
public class ExtendedMetric
{
    public ExtendedMetric(string name)
    {
        Name = name;
    }

    public string Name { get; }
    public double Value { get; set; }
    public MetricType Type { get; set; } = MetricType.Count;
    public Dictionary<string, string> Dimensions { get; set; } = new();
    public Dictionary<string, double> Measurements { get; set; } = new();
}
