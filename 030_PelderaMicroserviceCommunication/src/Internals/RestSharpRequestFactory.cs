/*
 * Builds a RestSharp request for a method and resource, attaches an optional JSON body and the
 * headers made by the authentication delegate, then lets each adapter change the finished request.
 */
using System;
using System.Collections.Generic;
using Peldera.Infra;
using MoreLinq;
using RestSharp;

namespace Peldera.MicroserviceCommunication.ApiClient.Internals
{
    public class RestSharpRequestFactory : IRestSharpRequestFactory
    {
        private readonly IRequestHeadersCreator _requestHeadersCreator;

        public RestSharpRequestFactory(IRequestHeadersCreator requestHeadersCreator)
        {
            _requestHeadersCreator = requestHeadersCreator;
        }

        public IRestRequest CreateRequest(Method method, string resource, object body,
                                          AuthenticationHeadersFactory authenticationHeadersFactory,
                                          IList<Action<IRestRequest>> restRequestAdapters)
        {
            var request = new RestRequest(resource, method);

            if (body != null)
            {
                request.AddJsonBody(body);
            }

            // The delegate is called every time, so it must not be null; it receives the injected
            // headers creator.
            IDictionary<string, string> headers = authenticationHeadersFactory(_requestHeadersCreator);

            if (!headers.IsNullOrEmpty())
            {
                request.AddHeaders(headers);
            }

            // Adapters run last, in list order, so they see the body and headers and may change
            // them; a null list is skipped.
            restRequestAdapters?.ForEach(requestAdapter => requestAdapter(request));

            return request;
        }
    }
}
