/*
 * Entry point of the CLI. It parses the verb and its options into one ImageResolverConfiguration,
 * then initializes logging, builds the container and runs the chosen scan. Option errors end the
 * run with ParsingError before logging starts. A docker-files scan writes its result as JSON to
 * the output path, while an images scan is handed to the built-images resolver only if a docker
 * version command succeeds. Caught exceptions map to exit codes, and past parsing the logging
 * factory is disposed at the end.
 */
using Autofac;
using BusinessLogic;
using BusinessLogic.BuiltImagesResolver;
using BusinessLogic.BuiltImagesResolver.DockerCommandExecuter;
using BusinessLogic.Exceptions;
using CommandLine;
using ImageResolverCli;
using ImageResolverCli.Configuration;
using ImageResolverCli.ExitCode;
using Peldera.CommandLineExecution.Implementations;
using Peldera.Infra;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.Logging.Apm.Extensions;
using Peldera.Logging.Enrichers;
using Peldera.Logging.Logger;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Serilog;
using Serilog.Events;

Console.WriteLine("Starting ImageResolver.CLI");
new ApplicationBuilder(new ServiceCollection().BuildServiceProvider()).UseApm();


var imageResolverConfiguration = new ImageResolverConfiguration();
ParserResult<object> result;
try
{
    result = ParseCommandLineArgs(args);
    // Only the callback whose type matches the parsed verb runs. On a parse failure such as --help
    // or an unknown verb, neither runs, and no case of the switch below matches.
    result.WithParsed<DockerFilesConfiguration>(config => CommandLineFillers.DockerFilesCommandLineFiller(imageResolverConfiguration, config))
        .WithParsed<ImagesConfiguration>(config => CommandLineFillers.ImagesCommandLineFiller(imageResolverConfiguration, config));
}
catch (ArgumentException e)
{
    Console.Error.WriteLine(e.Message);
    Environment.ExitCode = (int)ErrorCode.ParsingError;
    // Returning here skips disposing the logging factory, which has not been initialized at this
    // point.
    return;
}

Peldera.Logging.Abstractions.Interfaces.IExtendedLogger? logger = null;
try
{
    logger = LoggerInitializer.InitLogger();
    var container = ContainerInitializer.BuildContainer(logger);
   // configure enrichers
    new ExtendedLoggerContextEnricher().Enrich(new Dictionary<string, object> { [nameof(imageResolverConfiguration.ScanId)] = imageResolverConfiguration.ScanId });
    var imageResolver = container.Resolve<IImageResolver>();
    var builtImagesResolver = container.Resolve<IBuiltImagesResolver>();
    var dockerCommandExecutor = container.Resolve<IDockerCommandExecutor>();
    switch (result.Value)
    {
        case DockerFilesConfiguration:
        {
            var resolutionResult = await imageResolver.ResolveDockerFilesAsync(basePath: imageResolverConfiguration.BasePath,
                dockerFilesRelativePaths: imageResolverConfiguration.DockerFilePaths,
                settingsFilesRelativePaths: imageResolverConfiguration.SettingsFilePaths,
                proxySettings: imageResolverConfiguration.ProxySettings);

            SaveToFile(imageResolverConfiguration.OutputFilePath, resolutionResult);
            break;
        }
        case ImagesConfiguration:
            // A docker version run must exit with 0 before built images are read. Otherwise only
            // an error is logged and the exit code stays 0.
            if (dockerCommandExecutor
                    .ExecuteDockerCommand(imageResolverConfiguration.CacheDir, DockerUtils.DockerVersionArg, false)
                    .ExitCode == 0)
            {
                await builtImagesResolver.GetPackagesFromBuiltImages(
                    images: imageResolverConfiguration.Images,
                    cacheDir: imageResolverConfiguration.CacheDir,
                    scanId: imageResolverConfiguration.ScanId,
                    tenantId: imageResolverConfiguration.TenantId,
                    outputFilePath: imageResolverConfiguration.OutputFilePath);
            }
            else
            {
                logger.Error("Docker is not installed on machine - Running dockerfiles scan");
            }
            break;
    }
}
catch (UnauthorizedAccessException e)
{
    Console.Error.WriteLine($"Unauthorized: {e.Message}");
    logger?.Error(e.StackTrace);
    Environment.ExitCode = (int)ErrorCode.AuthenticationFailure;
}
catch (ImageResolutionException e)
{
    // This failure is only logged and leaves the exit code unchanged.
    logger?.Error($"Failed trying to scan built images: {imageResolverConfiguration.Images}. Exception: {e}");
}
catch (Exception e)
{
    Console.Error.WriteLine($"An unexpected error occured: {e.Message}");
    logger?.Error(e.StackTrace);
    Environment.ExitCode = (int)ErrorCode.InternalError;
}

// The log sinks write in the background; flushing them keeps the last lines of the run.
(LogManager.GetFactory() as IDisposable)?.Dispose();


// Serializes with Json.NET's default settings and overwrites any existing file. For this verb the
// filler's ThrowIfNull has already made sure the path is non-null.
static void SaveToFile(string outputFilePath, object obj)
{
    var content = JsonConvert.SerializeObject(obj);
    File.WriteAllText(outputFilePath, content);
}

// Normalizes each argument before the verbs are parsed; arguments that do not start with "-", such
// as the verb name, pass through unchanged.
static ParserResult<object> ParseCommandLineArgs(string[] args)
{
    var normalizedArgs = args.Select((arg, _) =>
    {
        if (arg == "-h")
        {
            return "--help";
        }

        if (arg.StartsWith("-"))
        {
            // Splitting at the first "=" only turns underscores into hyphens in the name, so
            // "--scan_id=a_b" becomes "--scan-id=a_b". Values that contain "=" also stay whole.
            var parts = arg.Split(separator: '=', count: 2);
            var argName = parts[0].Replace("_", "-");
            var argValue = parts.Length == 2 ? $"={parts[1]}" : string.Empty;
            return $"{argName}{argValue}";
        }

        return arg;
    });

    // AutoHelp makes --help print the generated help text, while --version is not handled because
    // AutoVersion is off.
    return new Parser(settings =>
            {
                settings.AutoHelp = true;
                settings.AutoVersion = false;
            })
        .ParseArguments<DockerFilesConfiguration, ImagesConfiguration>(normalizedArgs);
}
