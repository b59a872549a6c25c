/*
 * Keeps one GitHub API client per configured token and hands out the one used least recently.
 * CreateClients must run before GetClient, which throws while the list is empty. Callers report
 * each use through UpdateClient, whose LastUsed time is what GetClient orders by. One lock guards
 * the list, and CreateClients swaps in a whole new list at once.
 */
using Octokit;
using Octokit.Internal;

namespace Peldera.SourceResolver.GitHubClientBalancer;

public sealed class GithubClientBalancer : IClientBalancer<GithubServiceClient>
{
    private static readonly ProductHeaderValue ProductHeader = new("Peldera-SourceResolver");

    private readonly IGithubClientBalancerConfiguration _configuration;
    private readonly object _lock = new();
    private List<GithubServiceClient> _clients = new();

    public GithubClientBalancer(IGithubClientBalancerConfiguration configuration)
    {
        _configuration = configuration;
    }

    public void CreateClients(IHttpClient httpClient)
    {
        // Empty and whitespace-only entries are dropped, so "a, ,b" gives two tokens; a missing
        // setting gives none, and then one anonymous client is built.
        var tokens = (_configuration.GithubTokens ?? string.Empty)
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        var credentials = tokens.Length == 0
            ? new[] { Credentials.Anonymous }
            : tokens.Select(token => new Credentials(token)).ToArray();
        var baseAddress = new Uri(_configuration.GithubApiUrl);

        var clients = credentials
            .Select((credential, index) => new GithubServiceClient(index.ToString(),
                new GitHubClient(new Connection(ProductHeader, baseAddress, new InMemoryCredentialStore(credential),
                    httpClient, new SimpleJsonSerializer()))))
            .ToList();

        lock (_lock)
        {
            _clients = clients;
        }
    }

    public GithubServiceClient GetClient()
    {
        lock (_lock)
        {
            if (_clients.Count == 0)
            {
                throw new InvalidOperationException("No GitHub client was created");
            }

            // GetClient does not touch LastUsed itself. All clients start at DateTime.MinValue, so
            // unused clients come first; among equal times, MinBy returns the earliest in the
            // list.
            return _clients.MinBy(client => client.LastUsed);
        }
    }

    public void UpdateClient(string id, DateTime lastUsed)
    {
        lock (_lock)
        {
            var client = _clients.FirstOrDefault(current => current.Id == id);
            if (client != null)
            {
                client.LastUsed = lastUsed;
            }
        }
    }
}
