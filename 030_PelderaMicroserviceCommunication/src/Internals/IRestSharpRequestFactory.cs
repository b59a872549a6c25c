/*
 * Declares how a RestSharp request is built from a method, a resource, an optional body, an
 * authentication-header delegate and request adapters.
 */
using System;
using System.Collections.Generic;
using RestSharp;

namespace Peldera.MicroserviceCommunication.ApiClient.Internals
{
    public interface IRestSharpRequestFactory
    {
        IRestRequest CreateRequest(Method method,
                                   string resource,
                                   object body,
                                   AuthenticationHeadersFactory authenticationHeadersFactory,
                                   IList<Action<IRestRequest>> restRequestAdapters);
    }
}
