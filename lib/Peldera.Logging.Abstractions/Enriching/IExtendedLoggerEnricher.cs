namespace Peldera.Logging.Abstractions.Enriching;

public interface IExtendedLoggerEnricher
{
    /// <summary>
    /// Adds the properties to every line logged until the returned handle is disposed.
    /// </summary>
    IDisposable Enrich(IDictionary<string, object> properties);
}
