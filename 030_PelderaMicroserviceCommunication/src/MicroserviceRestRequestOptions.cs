/*
 * Bundles the settings for one call. The defaults are a plain RestClient per base URL, all
 * credential headers, success when RestSharp reports it, the default retry options, and both logs
 * on. The lists and Retries are get-only, so extensions can only add to or edit them, never
 * replace them.
 */
using System;
using System.Collections.Generic;
using Peldera.MicroserviceCommunication.ApiClient.Internals;
using RestSharp;
using RestSharp.Serialization;

namespace Peldera.MicroserviceCommunication.ApiClient;

public class MicroserviceRestRequestOptions
{
    public Func<string, IRestClient> RestClientFactory { get; set; } = s => new RestClient(s);
    public IList<Action<IRestClient>> RestClientAdapters { get; } = new List<Action<IRestClient>>();
    public IList<Action<IRestRequest>> RestRequestAdapters { get; } = new List<Action<IRestRequest>>();
    public IList<Func<IRestSerializer>> Serializers { get; } = new List<Func<IRestSerializer>>();
    public AuthenticationHeadersFactory AuthenticationHeadersFactory { get; set; } = credentials => credentials.CreateAllHeaders();
    public Func<IRestResponse, bool> SuccessVerifier { get; set; } = r => r.IsSuccessful;
    public MicroserviceRestRequestRetryOptions Retries { get; } = new();

    public bool LogSuccessfulRequests { get; set; } = true;
    public bool LogFailedRequests { get; set; } = true;
}
