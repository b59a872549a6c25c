/*
 * Package-manager failure carrying module type, command, error and output, with Status left at
 * FailedToResolve.
 */
namespace Peldera.SourceResolver.PackageManagersDomain.Exceptions
{
    public sealed class InstallDependenciesFailureException : PackageManagerException
    {
         public InstallDependenciesFailureException(string message, ResolvingModuleType resolvingModuleType,
            string command, string error, string output) : base(message, resolvingModuleType, command, error,
            output)
        { }

        /// <summary>
        /// Chains to the full constructor with null command, error and output, so Log then reports
        /// only the message and module type.
        /// </summary>
        public InstallDependenciesFailureException(string message, ResolvingModuleType resolvingModuleType) : this(
            message,
            resolvingModuleType, null, null, null)
        {
            ResolvingModuleType = resolvingModuleType;
        }
    }
}
