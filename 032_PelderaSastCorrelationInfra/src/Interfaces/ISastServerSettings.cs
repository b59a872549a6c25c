using System.Net;
using Peldera.SastCorrelationInfra.Model;

namespace Peldera.SastCorrelationInfra.Interfaces
{
    /// <summary>
    /// Where a SAST server is and how to sign in to it (implemented by SastServerSettings).
    /// </summary>
    public interface ISastServerSettings
    {
        string SourceFolder { get; }
        string SastProjectId { get; }
        string SastProjectName { get; }
        string SastServerUrl { get; }
        string Username { get; }
        string RemoteStorageUrl { get; }
        SastServerAuthenticationDetails AuthenticationDetails { get; }
        IWebProxy WebProxy { get; }
    }
}
