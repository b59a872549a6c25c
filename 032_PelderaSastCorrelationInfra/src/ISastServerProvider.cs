using System;
using System.Threading.Tasks;

using Peldera.SastCorrelationInfra.Model;

namespace Peldera.SastCorrelationInfra
{
    public interface ISastServerProvider
    {
        /// <summary>
        /// Returns project exploitable path scan results or null if not found.
        /// </summary>
        /// <param name="projectId">Project Id</param>
        /// <returns>Latest Xml date from Sast</returns>
        Task<string> GetExploitablePathResultsAsync(
            SastServerSettings settings,
            string projectId);

        /// <summary>
        /// This reports success through the bool. The results text is handed to the callback, so
        /// callers should read it only after a true result.
        /// </summary>
        Task<bool> TryGetExploitablePathResultsAsync(
            SastServerSettings settings,
            Action<string> results);
    }
}
