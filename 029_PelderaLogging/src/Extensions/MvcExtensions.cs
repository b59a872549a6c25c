/*
 * Registers the extended logger with a host's dependency injection. When services are configured,
 * a provider is built from the given configuration, or from environment variables when none is
 * given. All previously registered logging providers are then removed. A fixed set of noisy
 * categories is silenced, the caller's filters and minimum level are applied, and that single
 * provider is added.
 */
using System;
using System.Collections.Generic;
using Peldera.Infra;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.Logging.Logger;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using MoreLinq.Extensions;

namespace Peldera.Logging.Extensions;

public static class MvcExtensions
{
    public static IHostBuilder ConfigureExtendedLogger(this IHostBuilder hostBuilder,
        ICustomLoggerConfiguration configuration = null,
        LogLevel minimumLevel = LogLevel.Warning,
        bool suppressExceptionHandlerMiddlewareLog = true,
        IDictionary<string, LogLevel> filters = null)
    {
        // The lambda calls BuildLoggerConfigAction, so the configuration is loaded and the
        // provider is built when ConfigureServices runs, not when this extension method is called.
        hostBuilder.ConfigureServices((_, collection) =>
            BuildLoggerConfigAction(suppressExceptionHandlerMiddlewareLog, configuration, filters, minimumLevel)(collection));

        return hostBuilder;
    }

    private static Action<IServiceCollection> BuildLoggerConfigAction(bool suppressExceptionHandlerMiddlewareLog, ICustomLoggerConfiguration configuration = null,
        IDictionary<string, LogLevel> filters = null, LogLevel minimumLevel = LogLevel.Warning)
    {
        // When the caller passes no configuration, values are read from environment variables
        // through the ICustomLoggerConfiguration interface.
        configuration = configuration ?? ConfigurationProvider.LoadFromEnvironmentVariables<ICustomLoggerConfiguration>();
        // Building the provider initializes the global LogManager with an ExtendedLoggerFactory,
        // but only if LogManager has no factory yet.
        var loggerProvider = new ExtendedLoggerProvider(configuration);

        return (services) =>
        {
            services.AddLogging(builder => ConfigureLogging(builder, minimumLevel, loggerProvider, filters, suppressExceptionHandlerMiddlewareLog));
        };
    }

    private static void ConfigureLogging(ILoggingBuilder builder, LogLevel minimumLevel, ILoggerProvider loggerProvider, IDictionary<string, LogLevel> filters,
        bool suppressExceptionHandlerMiddlewareLog)
    {
        // Removing earlier providers leaves the extended provider as the only sink for
        // Microsoft.Extensions.Logging output.
        builder.ClearProviders();
        if (suppressExceptionHandlerMiddlewareLog)
        {
            builder.AddFilter("Microsoft.AspNetCore.Diagnostics.ExceptionHandlerMiddleware", LogLevel.None);
        }

        // LogLevel.None turns off every level for these category prefixes, so Polly, HttpClient
        // and hosting diagnostics write nothing.
        builder.AddFilter("Polly", LogLevel.None);
        builder.AddFilter("System.Net.Http.HttpClient", LogLevel.None);
        builder.AddFilter("Microsoft.AspNetCore.Hosting.Diagnostics", LogLevel.None);

        if (filters != null)
        {
            // The caller's filters are added after the built-in ones, so each entry's category and
            // level go into the same filter set.
            filters.ForEach(f => builder.AddFilter(f.Key, f.Value));
        }

        // The minimum level applies to categories without a more specific filter; it defaults to
        // Warning.
        builder.SetMinimumLevel(minimumLevel);
        builder.AddProvider(loggerProvider);
    }
}
