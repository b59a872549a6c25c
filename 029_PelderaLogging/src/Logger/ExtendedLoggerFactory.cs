/*
 * Builds the shared Serilog pipeline and hands out per-type loggers from it. Settings produce a
 * configuration with a minimum level, fixed properties, log-context and size-limit enrichers, and
 * async console, Seq and rolling-file sinks as enabled. Alternatively, a ready-made configuration
 * can be taken as given. DefaultLoggerFactory turns either one into the root logger, with the
 * stored enrichers applied. Create adds class, namespace and session properties on top of the
 * current logger. AddEnricher either rebuilds the pipeline or wraps the current logger.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.Infra;
using Serilog;
using Serilog.Core;
using Serilog.Debugging;
using Serilog.Sinks.File;

namespace Peldera.Logging.Logger;

public sealed class ExtendedLoggerFactory : ILoggerFactory, IDisposable
{
    /// <summary>
    /// The Seq sink always posts to this local address; the configuration's SeqUrl is not read
    /// here.
    /// </summary>
    private const string SeqDefaultUrl = "http://localhost:5341";
    /// <summary>
    /// Create derives from this logger; it is either the root or the root wrapped by enrichers
    /// added later.
    /// </summary>
    private ILogger _logger;
    // The logger the configuration built; Dispose closes its sinks, the enriched ones wrap it.
    private ILogger _rootLogger;
    private readonly ICustomLoggerConfiguration _loggerConfiguration;
    /// <summary>
    /// The list is kept so that a rebuild re-applies every enricher added so far.
    /// </summary>
    private List<ILogEventEnricher> _eventEnrichers;
    private readonly bool _usesReadyConfiguration;
    /// <summary>
    /// The writer is static, so all factory instances share one self-log file, and each new one
    /// disposes the previous writer.
    /// </summary>
    private static TextWriter _innerLogWriter;
    /// <summary>
    /// Besides the console fields, file output appends every remaining event property as JSON.
    /// </summary>
    const string FullOutputTemplate = "{NewLine}{Timestamp:yyyy-MM-dd'T'HH:mm:sszzz} {Level}\t {Class} {Message} {@AdditionalInfo} {Exception} {Properties:j}";
    /// <summary>
    /// Each file rolls to a new one at 100,000,000 bytes.
    /// </summary>
    const int FileSizeLimitBytes = 100_000_000;

    public ExtendedLoggerFactory(ICustomLoggerConfiguration loggerConfiguration, List<ILogEventEnricher> eventEnrichers = null)
    {
        _loggerConfiguration = loggerConfiguration;
        _eventEnrichers = eventEnrichers ?? [];
        InitializeLogger();
    }

    public ExtendedLoggerFactory(LoggerConfiguration configuration, List<ILogEventEnricher> eventEnrichers = null)
    {
        _eventEnrichers = eventEnrichers ?? [];
        // A default settings object is stored only so the field is not null; the logger is built
        // from the given configuration.
        _loggerConfiguration = new CustomLoggerConfiguration();
        _usesReadyConfiguration = true;
        InitInstance(configuration);
    }

    private void InitializeLogger()
    {
        Ensure.NotNull(nameof(_loggerConfiguration), _loggerConfiguration);
                 
        if (_loggerConfiguration.EnableInnerLog)
        {
            InitSelfSerilogLogger(_loggerConfiguration);
        }

        var serilogConfiguration = new LoggerConfiguration();
        // Enum.TryParse is case-sensitive here, so "Information" parses but "information" does
        // not.
        var parseLevelResult = Enum.TryParse<Serilog.Events.LogEventLevel>(_loggerConfiguration.LogEventLevel, out var logLevel);
        
        // A failed parse goes to Ensure.That with the text that could not be parsed in its
        // message.
        Ensure.That($"Couldn't parse '{_loggerConfiguration.LogEventLevel}' as {nameof(Serilog.Events.LogEventLevel)}", parseLevelResult);
        
        serilogConfiguration = serilogConfiguration.MinimumLevel.Is(logLevel);

        serilogConfiguration = serilogConfiguration
            .Enrich.WithProperty("Version", _loggerConfiguration.Version)
            .Enrich.WithProperty("serviceName", _loggerConfiguration.ServiceName);

        // FromLogContext lets properties pushed through LogContext, for example by
        // ExtendedLoggerContextEnricher, reach events.
        serilogConfiguration.Enrich.FromLogContext();
        // The size-limit enricher is added after the other enrichers, so it sees the
        // AdditionalInfo property each event was written with.
        serilogConfiguration.Enrich.With(new LogEventSizeLimitEnricher());

        if (_loggerConfiguration.EnableStdout)
        {
            if (_loggerConfiguration.Pretty)
            {
                // The async wrapper holds up to 10,000 queued events; with blockWhenFull false,
                // further events are dropped rather than blocking the caller.
                serilogConfiguration.WriteTo.Async(a =>
                        a.Console(outputTemplate: _loggerConfiguration.PrettyTemplate),
                    bufferSize: 10000, blockWhenFull: false);
            }
            else
            {
                serilogConfiguration.WriteTo.Async(a =>
                        a.Console(new SimpleJsonFormatter()),
                    bufferSize: 10000, blockWhenFull: false);
            }
        }

        if (_loggerConfiguration.EnableSeq)
        {
            serilogConfiguration.WriteTo.Async(a =>
                    a.Seq(
                        serverUrl: SeqDefaultUrl,
                        restrictedToMinimumLevel: Serilog.Events.LogEventLevel.Debug,
                        batchPostingLimit: 1000),
                bufferSize: 10000, blockWhenFull: false);
        }

        // A null, empty or whitespace location turns the file sink off.
        if (!_loggerConfiguration.LogFileLocation.IsNullOrWhitespace())
        {
            serilogConfiguration = serilogConfiguration.WriteTo.Async(a =>
                    a.File(CreateFilePath(_loggerConfiguration.LogFileLocation),
                        outputTemplate: FullOutputTemplate,
                        fileSizeLimitBytes: FileSizeLimitBytes,
                        rollOnFileSizeLimit: true,
                        retainedFileCountLimit: _loggerConfiguration.LogFileMaxRetentionCount),
                bufferSize: 10000, blockWhenFull: false);
        }

        InitInstance(serilogConfiguration);
    }

    private void InitInstance(LoggerConfiguration serilogConfiguration)
    {
        var loggerFactory = new DefaultLoggerFactory(serilogConfiguration, _eventEnrichers.ToArray());
        // The root is kept separately so that Dispose closes the sinks even after _logger has been
        // wrapped by enrichers.
        _logger = _rootLogger = loggerFactory.Create();
    }

    public IExtendedLogger Create(Type type, Guid sessionId = default)
    {
        // Class and Namespace are destructured; ForContext(type) also sets Serilog's SourceContext
        // to the type's full name.
        var logger = _logger
                .ForContext("Class", type.Name, true)
                // ReSharper disable once StringLiteralTypo
                .ForContext("Namespace", type.Namespace, true)
                .ForContext(type);

        // An empty Guid, the default, means no SessionId property is added.
        if (sessionId != Guid.Empty)
        {
            logger = logger.ForContext("SessionId", sessionId.ToString());
        }

        return new ExtendedLogger(logger);
    }

    /// <summary>
    /// Flushes and closes the sinks, which write in the background; a program calls it before it ends.
    /// </summary>
    public void Dispose() => (_rootLogger as IDisposable)?.Dispose();

    public void AddEnricher(ILogEventEnricher enricher)
    {
        _eventEnrichers.Add(enricher);
        // A ready configuration cannot be rebuilt, so the enricher is layered on the current logger.
        if (_usesReadyConfiguration)
        {
            _logger = _logger.ForContext(enricher);
            return;
        }
        // The pipeline is rebuilt from settings with all enrichers. Loggers returned earlier keep
        // the pipeline they were created from.
        InitializeLogger();
    }

    private static void InitSelfSerilogLogger(ICustomLoggerConfiguration config)
    {
        // A null location skips the self log, but an empty one reaches Path.GetFullPath.
        if (config.LogFileLocation == null)
        {
            return;
        }
                
        var fullPath = Path.GetFullPath(config.LogFileLocation);
        DirectoryUtils.CreateIfNotExists(fullPath);

        // SelfLog is disabled before the old writer is closed, so Serilog never writes to a closed
        // writer.
        SelfLog.Disable();
        _innerLogWriter?.Dispose();
        var file = File.CreateText(Path.Combine(fullPath, "serilog_inner_log.log"));
        // The writer is synchronized because Serilog can report internal errors from several
        // threads at once.
        _innerLogWriter = TextWriter.Synchronized(file);
        SelfLog.Enable(_innerLogWriter);
    }

    /// <summary>
    /// The file name uses the local time at each build, so a prefix "logs" gives a path like
    /// logs/&lt;yyyy-MM-dd_HH_mm_ss&gt;.log, and every rebuild starts a new file.
    /// </summary>
    private static string CreateFilePath(string logFilePathPrefix) => Path.Combine(logFilePathPrefix, $"{DateTime.Now:yyyy-MM-dd_HH_mm_ss}.log");
}
