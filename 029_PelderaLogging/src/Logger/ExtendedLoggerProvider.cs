using Peldera.Logging.Abstractions.Interfaces;
using Microsoft.Extensions.Logging;

namespace Peldera.Logging.Logger;

/// <summary>
/// Bridges host logging to LogManager.
/// </summary>
public class ExtendedLoggerProvider : IExtendedLoggerProvider
{
    private IExtendedLogger _logger;
    
    /// <summary>
    /// A LogManager that is already set up is kept, and this configuration then has no effect.
    /// </summary>
    public ExtendedLoggerProvider(ICustomLoggerConfiguration configuration)
    {
        //NOTE: If LogManager is not initialized, we will go with our default logger initialization. It's required when other logger provider is inited before and Peldera infra can't find proper config in the DI as result
        if (!LogManager.IsInitialized())
        {
            LogManager.Initialize(new ExtendedLoggerFactory(configuration));
        }
    }
    
    public void Dispose()
    {
    }

    /// <summary>
    /// Every category gets a logger tagged with this provider's class.
    /// </summary>
    public ILogger CreateLogger(string categoryName)
    {
        _logger = LogManager.GetLogger(typeof(ExtendedLoggerProvider));
        return _logger;
    }
}
