/*
 * Pushes each key/value pair onto Serilog's ambient log context as a property, so events written
 * before the returned handle is disposed carry them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Peldera.Logging.Abstractions.Enriching;
using Peldera.Infra;
using Serilog.Context;

namespace Peldera.Logging.Enrichers;

public class ExtendedLoggerContextEnricher : IExtendedLoggerEnricher
{
    public IDisposable Enrich(IDictionary<string, object> properties)
    {
        if (properties.IsNullOrEmpty())
        {
            // Even empty or null input returns a disposable handle, so callers can dispose it in
            // every case.
            return LogContext.Push([]);
        }
        var newProps = properties.Select(x => new Serilog.Core.Enrichers.PropertyEnricher(x.Key, x.Value)).ToArray();

        return LogContext.Push(newProps);
    }
}
