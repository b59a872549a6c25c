/*
 * Holds one process-wide logger factory that callers install once and then ask for per-type
 * loggers. The GetLogger overloads fail when no factory is installed. GetCurrentClassLogger finds
 * the calling method's declaring type from the stack.
 */
using System;
using System.Diagnostics;
using Peldera.Logging.Abstractions.Interfaces;
using Serilog.Core;

namespace Peldera.Logging.Logger;

public static class LogManager
{
    private static ILoggerFactory _loggerFactory;

	public static void Initialize(ILoggerFactory loggerFactory)
	{
		ArgumentNullException.ThrowIfNull(loggerFactory);
		// A later call replaces the stored factory; loggers already handed out keep working from
		// the old one.
		_loggerFactory = loggerFactory;
	}
	
	public static bool IsInitialized() => _loggerFactory != null;
	
	public static IExtendedLogger GetLogger(Type type)
    {
        ArgumentNullException.ThrowIfNull(type);
        var logger = _loggerFactory?.Create(type);
        if (logger == null)
        {
            // Both overloads throw TypeInitializationException when the factory is missing or
            // returns null.
            throw new TypeInitializationException("LogManager is not initialized", null);
        }

        return logger;
    }

    public static IExtendedLogger GetLogger(Type type, Guid sessionId)
    {
        ArgumentNullException.ThrowIfNull(type);
        var logger = _loggerFactory?.Create(type, sessionId);
        if (logger == null)
        {
            throw new TypeInitializationException("LogManager is not initialized", null);
        }

        return logger;
    }

    public static ILoggerFactory GetFactory() => _loggerFactory;

    public static IExtendedLogger GetCurrentClassLogger()
    {
        // Frame 1 is the method that called GetCurrentClassLogger, so its declaring type names the
        // logger.
        var declaringType = new StackFrame(1).GetMethod().DeclaringType;
        // Unlike GetLogger, this overload does not check for a missing factory, so a
        // NullReferenceException occurs instead.
        return _loggerFactory.Create(declaringType);
    }

    public static void AddEnricher(ILogEventEnricher enricher) => _loggerFactory.AddEnricher(enricher);
}
