using Serilog;
using Serilog.Core;
using Serilog.Events;

namespace Peldera.Logging
{
    /// <summary>
    /// Wraps one Serilog LoggerConfiguration; every enricher added is kept on it, so each logger
    /// created afterwards includes all enrichers added so far.
    /// </summary>
    public class DefaultLoggerFactory
    {
        private LoggerConfiguration _configuration;

        private ILogger _logger;

        public DefaultLoggerFactory(
            LoggerConfiguration configuration,
            ILogEventEnricher[] enrichers = null)
        {
            if (enrichers != null)
            {
                configuration.Enrich.With(enrichers);
            }

            _configuration = configuration;
        }

        /// <summary>
        /// 添加丰富器，并创建新的日志记录器
        /// </summary>
        public ILogger AddEnricher(ILogEventEnricher enricher)
        {
            // Serilog allows CreateLogger only once per configuration, so the logger is created once
            // and each later enricher is layered onto it.
            _logger = Create().ForContext(enricher);
            return _logger;
        }

        public ILogger Create()
        {
            return _logger ?? (_logger = _configuration.CreateLogger());
        }
    }
}
