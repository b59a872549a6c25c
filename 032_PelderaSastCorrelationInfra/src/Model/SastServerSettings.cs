/*
 * Holds server settings behind ISastServerSettings: every value comes in through the constructor
 * and is exposed through get-only properties.
 */
using System.Net;
using System.Runtime.CompilerServices;
using Peldera.SastCorrelationInfra.Interfaces;

namespace Peldera.SastCorrelationInfra.Model
{
    public class SastServerSettings : ISastServerSettings
    {
        public string SourceFolder { get; }
        public string SastProjectId { get; }
        public string SastProjectName { get; }
        public string SastServerUrl { get; }
        public string Username { get; }
        public string RemoteStorageUrl { get; }
        public SastServerAuthenticationDetails AuthenticationDetails { get; }
        public IWebProxy WebProxy { get; }

        /// <summary>
        /// Only url is required, and the rest default to null. Most parameters are strings, so a
        /// positional call that skips or reorders one puts a value in the wrong property without a
        /// compile error. Named arguments keep the mapping clear; for example, remoteStorageUrl
        /// comes last, after webProxy.
        /// </summary>
        public SastServerSettings(
            string url,
            string userName = null,
            SastServerAuthenticationDetails details = null,
            string folderPath = null,
            string sastProjectId = null,
            string sastProjectName = null,            
            IWebProxy webProxy = null,
            string remoteStorageUrl = null
        )
        {
            this.SastServerUrl = url;
            this.Username = userName;
            this.AuthenticationDetails = details;
            this.SourceFolder = folderPath;
            this.SastProjectId = sastProjectId;
            this.SastProjectName = sastProjectName;
            this.WebProxy = webProxy;
            this.RemoteStorageUrl = remoteStorageUrl;
        }
    }
}
