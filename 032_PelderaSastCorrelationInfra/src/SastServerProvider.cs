/*
 * Reads the result rows of a SAST project's latest scan from the audit web service. A login opens
 * a session, then the service finds the project among the projects with scans, fetches that scan's
 * results and converts each row with SastQueryResults.FromAuditResults before packing them into
 * one string. The session is logged out and the client disposed in the finally block, so this
 * cleanup also runs when a later call throws. EnsureSuccess turns any unsuccessful service
 * response into an exception, and TryGetExploitablePathResultsAsync adds a check for a missing
 * project id and hands the string to a callback.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Peldera.SastCorrelationInfra.Model;
using ResultsServiceReference;

namespace Peldera.SastCorrelationInfra
{
    /// <summary>
    /// Reads the results of a project's latest scan from the SAST server's audit web service and returns
    /// them as SastQueryResults.PrepareString gives them (base64 of gzipped JSON).
    /// </summary>
    public class SastServerProvider : ISastServerProvider
    {
        /// <summary>Locale of the server's messages: en-US.</summary>
        private const int Lcid = 1033;

        private readonly IClientsProvider _clientsProvider;

        public SastServerProvider(IClientsProvider clientsProvider)
        {
            _clientsProvider = clientsProvider;
        }

        public async Task<string> GetExploitablePathResultsAsync(SastServerSettings settings, string projectId)
        {
            var client = _clientsProvider.GetWcfClient(settings.SastServerUrl);
            // A null AuthenticationDetails gives a null password rather than throwing here.
            var credentials = new Credentials { User = settings.Username, Pass = settings.AuthenticationDetails?.Value };
            // Login sits outside the try block: if it throws, there is no session, so no logout is
            // attempted.
            var login = EnsureSuccess(await client.LoginAsync(credentials, Lcid), "Login");
            try
            {
                var projects = EnsureSuccess(await client.GetProjectsWithScansAsync(login.SessionId), "GetProjectsWithScans");
                // A non-numeric projectId throws FormatException here; the finally block still
                // logs the session out.
                var id = long.Parse(projectId);
                // Both a null ProjectsScans and a project id with no match lead to null.
                var project = projects.ProjectsScans?.FirstOrDefault(p => p.ProjectId == id);
                if (project == null)
                {
                    return null;
                }

                var results = EnsureSuccess(await client.GetResultsAsync(login.SessionId, project.LastScanId), "GetResults");
                return SastQueryResults.PrepareString(
                    results.ResultCollection.Results.Select(SastQueryResults.FromAuditResults).ToList());
            }
            finally
            {
                await client.LogoutAsync(login.SessionId);
                (client as IDisposable)?.Dispose();
            }
        }

        /// <summary>
        /// The callback runs only when results were found; false covers both an empty project id
        /// and an unknown project.
        /// </summary>
        public async Task<bool> TryGetExploitablePathResultsAsync(SastServerSettings settings, Action<string> results)
        {
            if (string.IsNullOrEmpty(settings.SastProjectId))
            {
                return false;
            }

            var found = await GetExploitablePathResultsAsync(settings, settings.SastProjectId);
            if (found == null)
            {
                return false;
            }

            results(found);
            return true;
        }

        /// <summary>
        /// The generic return keeps the concrete response type, so callers read its own fields,
        /// e.g. login.SessionId; a failed Login throws "SAST Login failed: " followed by the
        /// server's message.
        /// </summary>
        private static T EnsureSuccess<T>(T response, string operation) where T : CxWSBasicRepsonse
        {
            if (!response.IsSuccessful)
            {
                throw new InvalidOperationException($"SAST {operation} failed: {response.ErrorMessage}");
            }

            return response;
        }
    }
}
