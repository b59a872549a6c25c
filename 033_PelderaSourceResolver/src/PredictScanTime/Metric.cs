/*
 * Maps one metric document to its Elasticsearch field names through NEST attributes; es_time and
 * dimensions.PackageManager are declared as date fields but held as strings.
 */
using Nest;

namespace Peldera.SourceResolver.PredictScanTime;

public class Metric
{
    [PropertyName("name")]
    public string Name { get; set; }
    [PropertyName("value")]
    public int Value { get; set; }
    [Date(Name = "es_time")]
    public string DateTime { get; set; }
    [PropertyName("service_name")]
    public string ServiceName { get; set; }
    [PropertyName("environment")]
    public string Environment { get; set; }
    [Date(Name = "dimensions.PackageManager")]
    public string PackageManager { get; set; }
}
