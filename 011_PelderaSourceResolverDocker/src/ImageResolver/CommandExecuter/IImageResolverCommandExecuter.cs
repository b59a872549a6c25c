using Peldera.SourceResolver.CommandExecution;

namespace Peldera.SourceResolver.Docker.ImageResolver.CommandExecuter;

/// <summary>
/// Runs commands against the image resolver CLI.
/// </summary>
public interface IImageResolverCommandExecuter
{
    Task<CommandResult?> InvokeCli(string command);

    /// <summary>
    /// Whether the CLI's executable is where the command generator expects it.
    /// </summary>
    bool IsImageResolverCliExists();
}
