/*
 * Adds a bearer Authorization header and returns the same request so that calls can be chained.
 */
namespace Peldera.SourceResolver.Infrastructure.HttpRequests
{
    using RestSharp;

    public static class RestRequestExtensions
    {
        public static RestRequest AuthorizeRequestBearer(this RestRequest restRequest, string token)
        {
            restRequest.AddHeader("Authorization", $"Bearer {token}");

            return restRequest;
        }
    }
}
