/*
 * Fluent settings for request headers. Each authentication helper replaces the single header
 * factory in the options, so only the last one in a chain takes effect. Every helper starts from
 * the correlation headers that the credentials produce and then sets its own entries. AddHeaders
 * instead queues a request adapter that writes fixed headers onto each built request.
 */
using System.Collections.Generic;
using System.Linq;
using System.Web;
using Peldera.Infra;
using Peldera.MicroserviceCommunication.ApiClient.Internals;
using Peldera.MicroserviceCommunication.Configuration;

namespace Peldera.MicroserviceCommunication.ApiClient.MicroserviceRestClientStateProviderExtensions;

public static class MicroserviceRestClientStateProviderHeadersExtensions
{
    public static IMicroserviceRestClientState UseContentType(
        this IMicroserviceRestClientStateProvider stateProvider,
        string contentTypeValue) => stateProvider.GetState()
        .AddHeaders(new Dictionary<string, string>
        {
            { "Content-Type", contentTypeValue },
        });

    public static IMicroserviceRestClientState UseServiceAuthentication(
        this IMicroserviceRestClientStateProvider stateProvider, IMicroserviceCommunicationConfiguration configuration = null)
    {
        return stateProvider.GetState().SetAuthenticationHeadersFactory(c =>
        {
            var headers = c.CreateCorrelationHeaders();

            // Without a configuration, the service type is always set. With one, it is set only
            // when EnableServiceAuthentication is true; otherwise only the correlation headers are
            // sent.
            if (configuration == null || configuration.EnableServiceAuthentication)
                headers["Cx-Authentication-Type"] = AuthenticationTypes.Service;

            return headers;
        });
    }

    public static IMicroserviceRestClientState UseUserAuthentication(
        this IMicroserviceRestClientStateProvider stateProvider, string tenantId, string userId, params string[] permissions)
        => stateProvider.GetState().SetAuthenticationHeadersFactory(c =>
        {
            var headers = c.CreateCorrelationHeaders();

            headers["Cx-Authentication-Type"] = AuthenticationTypes.User;
            headers["Cx-Tenant-Id"] = tenantId;
            headers["Cx-User-Id"] = userId;
            // Permissions are joined with commas, so "read" and "write" become "read,write", and
            // no permissions give an empty string.
            headers["Cx-Permissions"] = string.Join(",", permissions);

            return headers;
        });

    public static IMicroserviceRestClientState UseAuthorization(
        this IMicroserviceRestClientStateProvider stateProvider, string accessToken)
        => stateProvider.GetState().SetAuthenticationHeadersFactory(c =>
        {
            var headers = c.CreateCorrelationHeaders();

            // The value is "Bearer " followed by the token exactly as passed in.
            headers["Authorization"] = "Bearer " + accessToken;

            return headers;
        });

    public static IMicroserviceRestClientState UseCurrentContextHeaders(
        this IMicroserviceRestClientStateProvider stateProvider)
        => stateProvider.GetState().SetAuthenticationHeadersFactory(c => c.CreateAllHeaders());

    public static IMicroserviceRestClientState SetAuthenticationHeadersFactory(
        this IMicroserviceRestClientStateProvider stateProvider,
        AuthenticationHeadersFactory authenticationHeadersFactory)
    {
        var state = stateProvider.GetState();
        state.Options.AuthenticationHeadersFactory = authenticationHeadersFactory;
        return state;
    }

    public static IMicroserviceRestClientState AddHeaders(
        this IMicroserviceRestClientStateProvider stateProvider,
        IDictionary<string, string> headers)
    {
        Ensure.NotNullOrEmpty(nameof(headers), headers);

        // The Cx-Teams value is HTML-encoded in the caller's own dictionary; for example, "a&b"
        // becomes "a&amp;b".
        if (headers.TryGetValue("Cx-Teams", out var teamsHeaderValue))
            headers["Cx-Teams"] = HttpUtility.HtmlEncode(teamsHeaderValue);

        // The lambda captures the dictionary itself, so its contents are read when the request is
        // built, not when this method is called.
        return stateProvider.GetState()
            .AddRestRequestAdapter(request => { request.AddOrUpdateHeaders(headers); });
    }
}
