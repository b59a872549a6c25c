/*
 * Names the secret that holds a CodeArtifact token for a single execution.
 */
namespace Peldera.SourceResolver.SandboxManagement.CodeArtifact;

public static class CodeArtifactSecret
{
    public const string TokenKey = "CodeArtifactToken";

    /// <summary>
    /// For example, release "rel-" and execution "42" give "rel-sr-ca-42"; no separator is added
    /// after the release name.
    /// </summary>
    public static string GetSecretName(string releaseName, string internalExecutionId)
        => $"{releaseName}sr-ca-{internalExecutionId}";
}
