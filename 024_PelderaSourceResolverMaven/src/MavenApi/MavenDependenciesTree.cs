/*
 * Models the JSON the native resolver writes. NativeMavenApiService deserializes it and walks only
 * HierarchicalDependencies, recursing through NestedDependencies. Failures on a node make the
 * service skip it. MavenApiException is the error type the service throws for resolver and
 * conversion failures.
 */
namespace Peldera.SourceResolver.Maven.MavenApi
{
    using System;
    using System.Collections.Generic;

    public class MavenDependenciesTree
    {
        public ICollection<HierarchicalMavenDependencyNode> HierarchicalDependencies { get; set; }

        public ICollection<MavenDependencyNode> FlatDependencies { get; set; }

        public int DependenciesCount { get; set; }

        public int FailedResolutionsCount { get; set; }
    }

    /// <summary>
    /// Properties bind by name when the resolver's JSON is deserialized with Newtonsoft.
    /// </summary>
    public class MavenDependencyNode
    {
        public string ArtifactId { get; set; }

        public string GroupId { get; set; }

        public string Extension { get; set; }

        public string Classifier { get; set; }

        public string Version { get; set; }

        public ICollection<string> Repositories { get; set; }

        public string Scope { get; set; }

        public bool IsOptional { get; set; }

        /// <summary>
        /// A non-empty list makes the service drop this node and its whole subtree and mark the
        /// result partial. Null counts as no failures.
        /// </summary>
        public ICollection<ResolutionFailure> Failures { get; set; }

        public string PremanagedVersion { get; set; }

        public string PremanagedScope { get; set; }

        public HierarchicalMavenDependencyNode OverridingNode { get; set; }

        public bool NestedNodeResolutionFailed { get; set; }

        /// <summary>
        /// Group org.x, artifact lib and version 1.2 give "org.x:lib:1.2". A null part becomes
        /// empty, as in "org.x:lib:".
        /// </summary>
        public override string ToString()
        {
            return this.GroupId + ":" + this.ArtifactId + ":" + this.Version;
        }
    }

    /// <summary>
    /// NestedDependencies holds the children, and null marks a leaf. The service recurses into it
    /// with isDirect false.
    /// </summary>
    public class HierarchicalMavenDependencyNode : MavenDependencyNode
    {
        public ICollection<HierarchicalMavenDependencyNode> NestedDependencies { get; set; }
    }

    [Serializable]
    public class MavenApiException : Exception
    {
        public MavenApiException()
        {
        }

        public MavenApiException(string message) : base(message)
        {
        }

        public MavenApiException(string message, Exception inner) : base(message, inner)
        {
        }

        /// <summary>
        /// Restores the exception from serialized data, to go with the [Serializable] attribute.
        /// </summary>
        protected MavenApiException(
            System.Runtime.Serialization.SerializationInfo info,
            System.Runtime.Serialization.StreamingContext context) : base(info, context)
        {
        }
    }
}
