/*
 * Sends a RestSharp request under a Polly wait-and-retry policy, logs retries and the final
 * outcome, and turns failures into MicroserviceRestClientException. The generic and byte-array
 * paths mirror each other: Execute builds the policy from the retry options and success verifier,
 * runs the call through ExecuteOnPolicy, then gives the final verdict in ProcessErrorLog and logs
 * success. OnRetry cannot see the caller's locals, so the client, request, logFailures flag and
 * stopwatch reach it through the Polly context dictionary. One stopwatch per call is restarted by
 * the request's OnBeforeRequest hook.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading.Tasks;
using Peldera.Logging.Abstractions.Interfaces;
using MoreLinq;
using Polly;
using Polly.Retry;
using RestSharp;
using Method = RestSharp.Method;

namespace Peldera.MicroserviceCommunication.ApiClient.Internals
{
    public class RestSharpRequestExecutor : IRestSharpRequestExecutor
    {
        private readonly IExtendedLogger _logger;

        public RestSharpRequestExecutor(IExtendedLogger logger)
        {
            _logger = logger;
        }

        public async Task<T> Execute<T>(IRestClient client,
                                        IRestRequest request,
                                        MicroserviceRestRequestRetryOptions retryOptions,
                                        Func<IRestResponse, bool> successVerifier,
                                        bool logSuccess,
                                        bool logFailures)
        {
            // The stopwatch is restarted rather than merely started, so after retries
            // ElapsedMilliseconds counts from the start of the latest attempt, not from the start
            // of the whole call with its retry delays.
            var stopwatch = new Stopwatch();

            request.OnBeforeRequest += _ => { stopwatch.Restart(); };

            IRestResponse<T> response;
            try
            {
                // Any exception or any response the verifier rejects triggers a retry. Once the
                // retries are used up, a rejected response is returned as the result, while an
                // exception is rethrown into the catch below.
                AsyncRetryPolicy<IRestResponse<T>> policy = GetRetryPolicy<T>(retryOptions, successVerifier);

                response = await ExecuteOnPolicy(policy, client, request, logFailures, stopwatch);
            }
            catch (Exception exception)
            {
                // Only exceptions get here, so no response exists and the wrapped exception
                // carries a null response.
                string message = ProcessRestSharpException(client, request, stopwatch, exception);

                throw new MicroserviceRestClientException(message, exception, request, null);
            }

            // The attempt count is taken from the request itself, not from Polly's retry number.
            var logInfo = new ApiCallLogInfo(client, request, response, request.Attempts, stopwatch.ElapsedMilliseconds);

            // ProcessErrorLog sits outside the try so that its MicroserviceRestClientException is
            // not caught and wrapped a second time. It throws whenever the verifier rejects the
            // final response, so the lines below run only for accepted responses.
            ProcessErrorLog(request, successVerifier, logFailures, response, logInfo);
            ProcessSuccessLog(logSuccess, logInfo);

            // The verifier and IsSuccessful can disagree. For example, a verifier that accepts a
            // 404 lets the call reach this line, and because IsSuccessful is false the caller gets
            // default(T), which is null for reference types.
            return response.IsSuccessful ? response.Data : default;
        }

        /// <summary>
        /// Executes a rest request and returns the raw byte response.
        /// </summary>
        public async Task<byte[]> Execute(IRestClient client,
                                          IRestRequest request,
                                          MicroserviceRestRequestRetryOptions retryOptions,
                                          Func<IRestResponse, bool> successVerifier,
                                          bool logSuccess,
                                          bool logFailures)
        {
            var stopwatch = new Stopwatch();

            request.OnBeforeRequest += _ => { stopwatch.Restart(); };

            IRestResponse response;
            try
            {
                AsyncRetryPolicy<IRestResponse> policy = GetRetryPolicy(retryOptions, successVerifier);

                response = await ExecuteOnPolicy(policy, client, request, logFailures, stopwatch);
            }
            catch (Exception exception)
            {
                string message = ProcessRestSharpException(client, request, stopwatch, exception);

                throw new MicroserviceRestClientException(message, exception, request, null);
            }

            var logInfo = new ApiCallLogInfo(client, request, response, request.Attempts, stopwatch.ElapsedMilliseconds);

            ProcessErrorLog(request, successVerifier, logFailures, response, logInfo);
            ProcessSuccessLog(logSuccess, logInfo);

            // Unlike the generic path, this returns the raw bytes whenever the verifier accepted
            // the response, without checking IsSuccessful.
            return response.RawBytes;
        }

        #region Policies

        /// <summary>
        /// The context keys must match the ones OnRetry reads. A missing or misspelled key makes
        /// OnRetry throw when it indexes the context.
        /// </summary>
        private Task<IRestResponse<T>> ExecuteOnPolicy<T>(AsyncRetryPolicy<IRestResponse<T>> policy, IRestClient restClient, IRestRequest request, bool logFailures, Stopwatch stopwatch)
        {
            return policy.ExecuteAsync(async _ =>
            {
                return await restClient.ExecuteAsync<T>(request);
            }, new Dictionary<string, object>
            {
                { "IRestClient", restClient },
                { "IRestRequest", request },
                { "logFailures", logFailures },
                { "Stopwatch", stopwatch }
            });
        }

        private Task<IRestResponse> ExecuteOnPolicy(AsyncRetryPolicy<IRestResponse> policy, IRestClient restClient, IRestRequest request, bool logFailures, Stopwatch stopwatch)
        {
            return policy.ExecuteAsync(async _ =>
            {
                return await restClient.ExecuteAsync(request);
            }, new Dictionary<string, object>
            {
                { "IRestClient", restClient },
                { "IRestRequest", request },
                { "logFailures", logFailures },
                { "Stopwatch", stopwatch }
            });
        }

        /// <summary>
        /// retryCount counts retries after the first try, so a RetryCount of 2 allows up to three
        /// sends. GetAttemptDelay receives Polly's retry number, starting at 1, and returns the
        /// wait before that retry.
        /// </summary>
        private AsyncRetryPolicy<IRestResponse<T>> GetRetryPolicy<T>(MicroserviceRestRequestRetryOptions retryOptions, Func<IRestResponse, bool> successVerifier)
        {
            return Policy.Handle<Exception>()
                         .OrResult<IRestResponse<T>>(resp => !successVerifier(resp))
                         .WaitAndRetryAsync(retryCount: retryOptions.RetryCount, sleepDurationProvider: retryOptions.GetAttemptDelay, onRetry: OnRetry);
        }

        private AsyncRetryPolicy<IRestResponse> GetRetryPolicy(MicroserviceRestRequestRetryOptions retryOptions, Func<IRestResponse, bool> successVerifier)
        {
            return Policy.Handle<Exception>()
                         .OrResult<IRestResponse>(resp => !successVerifier(resp))
                         .WaitAndRetryAsync(retryCount: retryOptions.RetryCount, sleepDurationProvider: retryOptions.GetAttemptDelay, onRetry: OnRetry);
        }

        #endregion

        #region Logging

        /// <summary>
        /// Runs after each failed attempt that will be retried, before the wait, so the final
        /// failure is logged by ProcessErrorLog or ProcessRestSharpException instead. When the
        /// attempt threw, Result holds its default value and the exception is logged as an error
        /// even if logFailures is false. A rejected response is logged as a warning only when
        /// logFailures is true.
        /// </summary>
        private void OnRetry<T>(DelegateResult<IRestResponse<T>> results, TimeSpan timespan, int attempt, Context context)
        {
            var client = context["IRestClient"] as IRestClient;

            IRestResponse<T> response = results.Result;
            var request = (IRestRequest) context["IRestRequest"];
            var stopwatch = (Stopwatch) context["Stopwatch"];

            var logInfo = new ApiCallLogInfo(client, request, response, attempt, stopwatch.ElapsedMilliseconds);

            if (results.Exception != null)
            {
                _logger.Error("Failed to execute API call", results.Exception, logInfo);
            }
            else if ((bool) context["logFailures"])
            {
                _logger.Warning($"Failed to call API (attempt #{attempt}) [{logInfo.GetSummary()}]", logInfo.GetResponseException(), logInfo);
            }
        }

        /// <summary>
        /// Same logic as the generic overload, for untyped responses.
        /// </summary>
        private void OnRetry(DelegateResult<IRestResponse> results, TimeSpan timespan, int attempt, Context context)
        {
            var client = context["IRestClient"] as IRestClient;

            IRestResponse response = results.Result;
            var request = (IRestRequest) context["IRestRequest"];
            var stopwatch = (Stopwatch) context["Stopwatch"];

            var logInfo = new ApiCallLogInfo(client, request, response, attempt, stopwatch.ElapsedMilliseconds);

            if (results.Exception != null)
            {
                _logger.Error("Failed to execute API call", results.Exception, logInfo);
            }
            else if ((bool) context["logFailures"])
            {
                _logger.Warning($"Failed to call API (attempt #{attempt}) [{logInfo.GetSummary()}]", logInfo.GetResponseException(), logInfo);
            }
        }

        /// <summary>
        /// The log info has no response because the call ended in an exception. The message is both
        /// logged and returned, so the thrown exception carries the same text and request summary.
        /// </summary>
        private string ProcessRestSharpException(IRestClient client, IRestRequest request, Stopwatch stopwatch, Exception exception)
        {
            var logInfo = new ApiCallLogInfo(client, request, null, request.Attempts, stopwatch.ElapsedMilliseconds);
            string message = $"Failed to execute API call - {exception.Message} [{logInfo.GetSummary()}]";

            _logger.Error(message, exception, logInfo);

            return message;
        }

        /// <summary>
        /// Success logging is opt-in through logSuccess; ErrorMessage stays null in this payload.
        /// </summary>
        private void ProcessSuccessLog(bool logSuccess, ApiCallLogInfo logInfo)
        {
            if (logSuccess)
            {
                _logger.Info("Finished API call", GetLogInfo(logInfo));
            }
        }

        /// <summary>
        /// The verifier, not IsSuccessful, decides failure. The exception is thrown whether or not
        /// logging is on, with response.ErrorException as its inner exception, which is null when
        /// the server answered but the verifier rejected the response.
        /// </summary>
        private void ProcessErrorLog(IRestRequest request,
                                     Func<IRestResponse, bool> successVerifier,
                                     bool logFailures,
                                     IRestResponse response,
                                     ApiCallLogInfo logInfo)
        {
            if (!successVerifier(response))
            {
                if (logFailures)
                {
                    _logger.Error("API call didn't get a successful response.", response.ErrorException, GetLogInfo(logInfo, response.ErrorMessage));
                }

                throw new MicroserviceRestClientException("API call didn't get a successful response.", response.ErrorException, request, response);
            }
        }

        /// <summary>
        /// Copies only selected fields into an anonymous object, so the logger gets a small flat
        /// payload and not the whole ApiCallLogInfo.
        /// </summary>
        private static object GetLogInfo(ApiCallLogInfo logInfo, string errorMessage = null)
        {
            return new {
                               logInfo.Attempt,
                               logInfo.RequestMethod,
                               logInfo.RequestUrl,
                               ResponseStatusCode = logInfo.ResponseStatusCode,
                               logInfo.DurationMilliseconds,
                               ErrorMessage = errorMessage
                       };
        }

        #endregion
    }
}
