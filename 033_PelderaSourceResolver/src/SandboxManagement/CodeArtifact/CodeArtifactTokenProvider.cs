/*
 * Fetches a CodeArtifact authorization token for the configured domain and owning account through
 * the AWS SDK client. The token string from the response is returned as is. If the call fails, the
 * error is logged together with the domain name and rethrown unchanged.
 */
using Amazon.CodeArtifact;
using Amazon.CodeArtifact.Model;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.Infrastructure.ScanConfiguration;

namespace Peldera.SourceResolver.SandboxManagement.CodeArtifact;

public sealed class CodeArtifactTokenProvider : ICodeArtifactTokenProvider
{
    private readonly IAmazonCodeArtifact _codeArtifactClient;
    private readonly ISourceResolverConfiguration _configuration;
    private readonly IExtendedLogger _logger;

    public CodeArtifactTokenProvider(IAmazonCodeArtifact codeArtifactClient,
        ISourceResolverConfiguration configuration,
        IExtendedLogger logger)
    {
        _codeArtifactClient = codeArtifactClient;
        _configuration = configuration;
        _logger = logger;
    }

    /// <summary>
    /// Every call sends a new request; nothing is cached between calls.
    /// </summary>
    public async Task<string> GetAuthorizationTokenAsync(CancellationToken cancellationToken)
    {
        try
        {
            var response = await _codeArtifactClient.GetAuthorizationTokenAsync(new GetAuthorizationTokenRequest
            {
                Domain = _configuration.CodeArtifactDomain,
                DomainOwner = _configuration.CodeArtifactAccount
            }, cancellationToken);

            return response.AuthorizationToken;
        }
        catch (Exception ex)
        {
            _logger.Error("Failed to generate CodeArtifact authorization token for domain '" + _configuration.CodeArtifactDomain + "'.", ex);
            // A bare throw keeps the original exception and its stack trace for the caller.
            throw;
        }
    }
}
