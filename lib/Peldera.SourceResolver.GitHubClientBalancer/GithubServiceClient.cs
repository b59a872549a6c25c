using Octokit;

namespace Peldera.SourceResolver.GitHubClientBalancer;

/// <summary>
/// One GitHub API client of the balancer, with the time it was last used.
/// </summary>
public sealed class GithubServiceClient
{
    public GithubServiceClient(string id, IGitHubClient client)
    {
        Id = id;
        Client = client;
    }

    public string Id { get; }

    public IGitHubClient Client { get; }

    public DateTime LastUsed { get; set; } = DateTime.MinValue;
}
