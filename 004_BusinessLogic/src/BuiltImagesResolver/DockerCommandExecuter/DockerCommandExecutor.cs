/*
 * Runs the docker executable through the command-line service, first creating the working
 * directory, and logs each command. A non-zero exit code is logged as a warning with the command
 * and its error output. It is then either thrown as ImageResolutionException or returned to the
 * caller, as throwOnError chooses; a zero exit returns the result as it came.
 */
using BusinessLogic.Exceptions;
using Peldera.CommandLineExecution.Abstractions;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.Infrastructure.FileSystem;

namespace BusinessLogic.BuiltImagesResolver.DockerCommandExecuter;

public sealed class DockerCommandExecutor : IDockerCommandExecutor
{
    private readonly ICommandLineService _commandLineService;
    private readonly IFileSystem _fileSystem;
    private readonly IExtendedLogger _logger;

    public DockerCommandExecutor(ICommandLineService commandLineService, IFileSystem fileSystem, IExtendedLogger logger)
    {
        _commandLineService = commandLineService;
        _fileSystem = fileSystem;
        _logger = logger;
    }

    public CommandLineResult ExecuteDockerCommand(string workingDir, string args, bool throwOnError)
    {
        // The working directory is the cache folder, which the first command of a run finds missing.
        _fileSystem.CreateDirectory(workingDir);
        _logger.Debug($"Running {DockerUtils.DockerExecutable} {args} in {workingDir}");

        var result = _commandLineService.Execute(workingDir, DockerUtils.DockerExecutable, args);
        // Only the exit code decides failure; text on the error stream with exit code 0 passes
        // unnoticed.
        if (result.ExitCode != 0)
        {
            var message = $"{DockerUtils.DockerExecutable} {args} exited with {result.ExitCode}: {result.Error}";
            _logger.Warning(message);
            if (throwOnError)
            {
                throw new ImageResolutionException(message);
            }
        }

        return result;
    }
}
