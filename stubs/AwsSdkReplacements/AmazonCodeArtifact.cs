// Replacement for the client interface and the GetAuthorizationToken request and response of
// AWSSDK.CodeArtifact (not served here): the members that
// Peldera.SourceResolver.SandboxManagement.CodeArtifact.CodeArtifactTokenProvider calls. The host
// hands in the client; the project constructs none.
using Amazon.CodeArtifact.Model;

namespace Amazon.CodeArtifact
{
    public interface IAmazonCodeArtifact
    {
        /// <summary>
        /// A temporary authorization token for the domain, owned by the given account.
        /// </summary>
        Task<GetAuthorizationTokenResponse> GetAuthorizationTokenAsync(GetAuthorizationTokenRequest request,
            CancellationToken cancellationToken = default);
    }
}

namespace Amazon.CodeArtifact.Model
{
    public class GetAuthorizationTokenRequest
    {
        public string Domain { get; set; }

        public string DomainOwner { get; set; }
    }

    public class GetAuthorizationTokenResponse
    {
        public string AuthorizationToken { get; set; }
    }
}
