using Peldera.SourceResolver.CommandExecution.ExecutionEnvironments;

namespace Peldera.SourceResolver.SandboxManagement;

/// <summary>
/// Writes the files that start a scan's sandbox (Kubernetes manifests or Compose files).
/// </summary>
public interface ITemplateManager
{
    string MainContainerName { get; }

    string PackageManagersContainerName { get; }

    bool SecureSandbox { get; }

    /// <summary>
    /// Writes the sandbox file and returns the name of the resource it starts.
    /// </summary>
    Task<string> CreateSandboxTemplate(IEnumerable<ExecutionEnvironment> executionEnvironments, string templateFilePath,
        string parameters);

    Task<string> CreatePackageManagersTemplate(IEnumerable<ExecutionEnvironment> executionEnvironments,
        string templateFilePath);

    Task<string> CreatePullImagesTemplate(string templateFilePath);
}
