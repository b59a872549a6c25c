/*
 * Declares the contract for running a prepared RestSharp request against a client, using retry
 * options and a caller-supplied success check. It returns either a deserialized value or the raw
 * response bytes. Two flags choose whether successful calls and failed attempts are logged.
 */
using System;
using System.Threading.Tasks;
using RestSharp;

namespace Peldera.MicroserviceCommunication.ApiClient.Internals
{
    public interface IRestSharpRequestExecutor
    {
        Task<T> Execute<T>(IRestClient client,
                           IRestRequest request,
                           MicroserviceRestRequestRetryOptions retryOptions,
                           Func<IRestResponse, bool> successVerifier,
                           bool logSuccess,
                           bool logFailures);

        /// <summary>
        /// Executes a rest request and returns the raw byte response.
        /// </summary>
        Task<byte[]> Execute(IRestClient client,
                             IRestRequest request,
                             MicroserviceRestRequestRetryOptions retryOptions,
                             Func<IRestResponse, bool> successVerifier,
                             bool logSuccess,
                             bool logFailures);
    }
}
