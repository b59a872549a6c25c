/*
 * Creates loggers per type, optionally tied to a session id, and adds Serilog enrichers.
 */
using Serilog.Core;

namespace Peldera.Logging.Abstractions.Interfaces;

public interface ILoggerFactory
{
    IExtendedLogger Create(Type type, Guid sessionId = default);

    void AddEnricher(ILogEventEnricher enricher);
}
