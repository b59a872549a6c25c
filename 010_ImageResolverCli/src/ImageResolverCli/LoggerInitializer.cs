/*
 * Sets up the global logging factory with pretty, debug-level output to the console and to a file,
 * and returns a logger for the caller. It must run before anything asks LogManager for a logger.
 */
using System.Diagnostics;
using BusinessLogic;
using Peldera.SourceResolver.Docker.DockerHub;
using CommandLine;
using ImageResolverCli.Configuration;
using Peldera.CommandLineExecution.Implementations;
using Peldera.Infra;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.Logging.Logger;
using Serilog.Events;
 

namespace ImageResolverCli;

public class LoggerInitializer
{
    public static IExtendedLogger? InitLogger()
    {
        // If the executable path is unknown, the empty directory makes Path.Combine yield the
        // relative "logs/image-resolver" under the working directory.
        var directoryName = Path.GetDirectoryName(Process.GetCurrentProcess().MainModule?.FileName) ?? string.Empty;
        var logFileLocation = Path.Combine(directoryName, "logs", "image-resolver");
        Console.WriteLine($"Writing logs to {logFileLocation}");
        
        LogManager.Initialize(new ExtendedLoggerFactory(new CustomLoggerConfiguration()
        {
            Pretty = true,
            LogFileLocation = logFileLocation,
            EnableStdout = true,
            LogEventLevel = LogEventLevel.Debug.ToString(),
        }));

        return LogManager.GetCurrentClassLogger();
    }
}
