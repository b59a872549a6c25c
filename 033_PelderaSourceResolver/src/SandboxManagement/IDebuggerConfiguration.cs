using Peldera.Infra;

namespace Peldera.SourceResolver.SandboxManagement;

/// <summary>
/// Whether the sandbox waits for a debugger, and how long; read from environment variables.
/// </summary>
public interface IDebuggerConfiguration
{
    [ConfigurationOptions(AllowDefault = true)]
    bool DebuggerEnabled { get; }

    [ConfigurationOptions(AllowDefault = true)]
    int DebuggerDelay { get; }
}
