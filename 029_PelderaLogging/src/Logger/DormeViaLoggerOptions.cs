/*
 * Extends ConsoleLoggerOptions with a level, a quiet flag and a logs directory, all of which every
 * initializer must set.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Console;

namespace Peldera.Logging.Logger;

public class DormeViaLoggerOptions : ConsoleLoggerOptions
{
    public required LogLevel LogLevel { get; init; }
    public required bool IsQuiet { get; init; }
    public required string LogsDirectory { get; init; }
}
