/*
 * Declares a single asynchronous, cancellable call that returns an authorization token as a
 * string.
 */
namespace Peldera.SourceResolver.SandboxManagement.CodeArtifact;

public interface ICodeArtifactTokenProvider
{
    Task<string> GetAuthorizationTokenAsync(CancellationToken cancellationToken);
}
