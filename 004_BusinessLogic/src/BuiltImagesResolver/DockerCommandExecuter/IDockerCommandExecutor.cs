using Peldera.CommandLineExecution.Abstractions;

namespace BusinessLogic.BuiltImagesResolver.DockerCommandExecuter;

public interface IDockerCommandExecutor
{
    /// <summary>
    /// Runs docker with the arguments in workingDir. A non-zero exit code is returned as it is, or,
    /// with throwOnError, raised as an ImageResolutionException.
    /// </summary>
    CommandLineResult ExecuteDockerCommand(string workingDir, string args, bool throwOnError);
}
