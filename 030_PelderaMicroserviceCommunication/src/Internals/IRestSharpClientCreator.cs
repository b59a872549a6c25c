/*
 * Declares client creation from a URL-based factory, collections of serializer factories and
 * client adapters, and the target URL.
 */
using System;
using System.Collections.Generic;
using RestSharp;
using RestSharp.Serialization;

namespace Peldera.MicroserviceCommunication.ApiClient.Internals
{
    public interface IRestSharpClientCreator
    {
        IRestClient CreateClient(Func<string, IRestClient> factory,
                                 ICollection<Func<IRestSerializer>> serializers,
                                 ICollection<Action<IRestClient>> adapters,
                                 string url);
    }
}
