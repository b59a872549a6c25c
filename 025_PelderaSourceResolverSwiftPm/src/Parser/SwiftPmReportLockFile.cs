/*
 * Holds one pin from a resolved-packages file: a package, its repository URL and a state whose
 * Version starts as "undefined", so that text remains when the pin gives no version.
 */
using System.Runtime.Serialization;

namespace Peldera.SourceResolver.SwiftPm.Parser
{
    public sealed class SwiftPmReportLockFile
    {
        [DataMember(Name = "package")]
        public string Package { get; set; }
        
        [DataMember(Name = "repositoryURL")]
        public string RepositoryUrl { get; set; }

        [DataMember(Name = "state")]
        public State State { get; set; }

        public bool IsDirect { get; set; }
    }

    public sealed class State
    {
        [DataMember(Name = "branch")]
        public string Branch { get; set; }
        
        [DataMember(Name = "revision")]
        public string Revision { get; set; }
        
        [DataMember(Name = "version")]
        public string Version { get; set; } = "undefined";
    }
}
