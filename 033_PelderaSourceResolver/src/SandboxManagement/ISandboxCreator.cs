using Peldera.SourceResolver.CommandExecution;

namespace Peldera.SourceResolver.SandboxManagement;

public interface ISandboxCreator
{
    /// <summary>
    /// Starts the scan's sandbox and returns the name of its resource.
    /// </summary>
    Task<string> CreateSandbox(SandboxParameters sandboxParameters);

    Task<CommandResult> GetSandboxEvents(string resourceName);
}
