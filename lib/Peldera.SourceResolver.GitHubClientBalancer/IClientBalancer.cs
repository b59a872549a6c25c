using Octokit.Internal;

namespace Peldera.SourceResolver.GitHubClientBalancer;

/// <summary>
/// Spreads API calls over several clients (one per token): each call takes the client used least
/// recently and reports back when it used it.
/// </summary>
public interface IClientBalancer<out T>
{
    /// <summary>
    /// Builds the clients from the configured tokens on the given connection, replacing any built
    /// before.
    /// </summary>
    void CreateClients(IHttpClient httpClient);

    T GetClient();

    void UpdateClient(string id, DateTime lastUsed);
}
