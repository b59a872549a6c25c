namespace Peldera.SourceResolver.PackageManagersDomain.Exceptions
{
    /// <summary>
    /// This exception occurs when during dependency resolution,
    /// we have identified that there is some inaccessible artifactory to be used
    /// </summary>
    public sealed class PrivateArtifactoryInaccessibleException : PackageManagerException
    {
        /// <summary>
        /// Computed property: the status is always PrivateArtifactoryInaccessible and cannot be
        /// overridden per instance.
        /// </summary>
        public override DependencyResolverStatus Status => DependencyResolverStatus.PrivateArtifactoryInaccessible;

        /// <summary>
        /// No module type or command details; ResolvingModuleType stays Unknown.
        /// </summary>
        public PrivateArtifactoryInaccessibleException() : base("Private artifactory inaccessible")
        {
        }

        public PrivateArtifactoryInaccessibleException(string message, ResolvingModuleType resolvingModuleType)
            : base(message, resolvingModuleType, null, null, null)
        {
        }

        public PrivateArtifactoryInaccessibleException(string message, ResolvingModuleType resolvingModuleType, string command, string error, string output) : base(message, resolvingModuleType, command, error, output)
        {
        }
    }
}
