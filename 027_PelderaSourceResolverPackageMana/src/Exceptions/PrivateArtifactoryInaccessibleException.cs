/*
 * Package-manager failure reporting PrivateArtifactoryInaccessible as its Status, and built only
 * with the full command, error and output.
 */
namespace Peldera.SourceResolver.PackageManagersDomain.Exceptions
{
    public sealed class PrivateArtifactoryInaccessibleException : PackageManagerException
    {
        public override DependencyResolverStatus Status { get; } = DependencyResolverStatus.PrivateArtifactoryInaccessible;

        public PrivateArtifactoryInaccessibleException(string message, ResolvingModuleType resolvingModuleType, string command, string error, string output) : base(message, resolvingModuleType, command, error, output)
        {
        }


    }
}
