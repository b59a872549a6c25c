using Serilog;
using Serilog.Core;

namespace Peldera.Logging.Logger;

/// <summary>
/// Enrichers are added to the one shared configuration, or to the one shared logger once it exists,
/// so they apply to every logger returned afterwards.
/// </summary>
public class DefaultLoggerFactory
{
    private LoggerConfiguration _configuration;
    private ILogger _logger;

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
        if (_logger == null)
        {
            _configuration.Enrich.With(enricher);
            return Create();
        }

        _logger = _logger.ForContext(enricher);
        return _logger;
    }

    public ILogger Create() => _logger ??= _configuration.CreateLogger();
}
