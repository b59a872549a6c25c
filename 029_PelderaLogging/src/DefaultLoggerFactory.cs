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
            // Serilog allows CreateLogger only once per configuration, so a second call here or to
            // Create throws.
            _configuration.Enrich.With(enricher);
            return Create();
        }

        public ILogger Create()
        {
            return _configuration.CreateLogger();
        }
    }
}
