/*
 * Autofac calls Start once the container is built. On Linux, when ./scripts exists and holds at
 * least one file, Start marks every file there executable so later commands such as create-user.sh
 * can run.
 */
using System.IO;
using Autofac;
using Peldera.SourceResolver.CommandExecution;
using Peldera.SourceResolver.Infrastructure.OperatingSystem;

namespace Peldera.SourceResolver;

public sealed class ScriptsInitializer : IStartable
{
    private readonly ICommandExecutor _commandExecutor;
    private readonly IOperatingSystemProvider _operatingSystemProvider;

    public ScriptsInitializer(ICommandExecutor commandExecutor, IOperatingSystemProvider operatingSystemProvider)
    {
        _commandExecutor = commandExecutor;
        _operatingSystemProvider = operatingSystemProvider;
    }

    public void Start()
    {
        if (_operatingSystemProvider.IsLinux() && Directory.Exists("./scripts") && Directory.GetFiles("./scripts").Length > 0)
        {
            _commandExecutor.ExecuteCommand(new CommandRequest("./", $"chmod +x ./scripts/*"));
        }
    }
}
