/*
 * Logger provider type for the library, adding no members to ILoggerProvider.
 */
namespace Peldera.Logging.Abstractions.Interfaces;

public interface IExtendedLoggerProvider : Microsoft.Extensions.Logging.ILoggerProvider
{
}
