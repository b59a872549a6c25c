using Peldera.Infra;

namespace Peldera.SourceResolver.GitHubClientBalancer;

/// <summary>
/// Read from environment variables: the API address (GitHub's by default; a GitHub Enterprise or
/// a local server may stand there) and the tokens, separated by commas. With no token one
/// anonymous client is made.
/// </summary>
public interface IGithubClientBalancerConfiguration
{
    [ConfigurationOptions(DefaultValue = "https://api.github.com/")]
    string GithubApiUrl { get; }

    [ConfigurationOptions(AllowDefault = true)]
    string GithubTokens { get; }
}
