using Peldera.SourceResolver.CommandExecution;
using Peldera.SourceResolver.Docker.ImageResolver.CommandGenerator;
using Peldera.SourceResolver.Infrastructure.FileSystem;

namespace Peldera.SourceResolver.Docker.ImageResolver.CommandExecuter;

/// <summary>
/// This class provides implementation to execute commands against the image resolver.
/// </summary>
public class ImageResolverCommandExecuter : IImageResolverCommandExecuter
{
    private readonly ICommandExecutor _commandExecutor;
    private readonly IFileSystem _fileSystem;
    private readonly IImageResolverCommandGenerator _imageResolverCommandGenerator;

    /// <summary>
    /// Initializes a new instance of the <see cref="ImageResolverCommandExecuter" /> class.
    /// </summary>
    public ImageResolverCommandExecuter(ICommandExecutor commandExecutor, IFileSystem fileSystem,
        IImageResolverCommandGenerator imageResolverCommandGenerator)
    {
        _commandExecutor = commandExecutor;
        _fileSystem = fileSystem;
        _imageResolverCommandGenerator = imageResolverCommandGenerator;
    }

    /// <inheritdoc />
    public Task<CommandResult?> InvokeCli(string command)
    {
        // A null result from the executor is passed through; ImageResolverClient treats it as
        // neither a failure nor a reason to collect logs.
        return _commandExecutor.ExecuteCommand(new CommandRequest(command));
    }

    /// <inheritdoc />
    public bool IsImageResolverCliExists()
    {
        return _fileSystem.FileExists(_imageResolverCommandGenerator.ExecutablePath);
    }
}
