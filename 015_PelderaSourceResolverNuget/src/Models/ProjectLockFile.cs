/*
 * JSON model of a NuGet package lock file: the top-level dependencies object is keyed first by
 * target framework and then by package name, and each entry gives its type, resolved version and
 * its own dependency map.
 */
using System.Collections.Generic;
using Peldera.SourceResolver.PackageManagersDomain;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Peldera.SourceResolver.Nuget.Models
{
    public sealed class ProjectLockFile
    {
        [JsonProperty(PropertyName = "version")]
        public int Version {get; set;}

        [JsonProperty(PropertyName = "dependencies")]
        public Dictionary<string, Dictionary<string, ProjectLockFileDependency>> TargetFrameWorks { get; set; }
        
        /// <summary>
        /// Has no JsonProperty mapping, so it stays Ok after deserializing until
        /// ResolveDependencies sets the status it reached.
        /// </summary>
        public DependencyResolverStatus DependencyResolverStatus { get; set; } = DependencyResolverStatus.Ok;
    }

    public sealed class ProjectLockFileDependency
    {
        [JsonProperty(PropertyName = "dependencies")]
        public Dictionary<string, string> Dependencies { get; set; }
        
        [JsonProperty(PropertyName = "type")]
        [JsonConverter(typeof(StringEnumConverter))]
        public NugetDependencyType Type { get; set; }
        
        [JsonProperty(PropertyName = "resolved")]
        public string Version { get; set; } 
        
        
    }
}
