using Serilog;
using Serilog.Core;

namespace Peldera.Logging.Logger;

/// <summary>
/// Enrichers are added to the one shared configuration, so they apply to every logger created from
/// it afterwards.
/// </summary>
public class DefaultLoggerFactory
{
    private LoggerConfiguration _configuration;

    /// <summary>
    /// Null enrichers means none are added.
    /// </summary>
    public DefaultLoggerFactory(LoggerConfiguration configuration, ILogEventEnricher[] enrichers = null)
    {
        if (enrichers != null)
        {
            configuration.Enrich.With(enrichers);
        }

        _configuration = configuration;
    }

    public ILogger AddEnricher(ILogEventEnricher enricher)
    {
        _configuration.Enrich.With(enricher);
        return Create();
    }

    public ILogger Create() => _configuration.CreateLogger();
}
