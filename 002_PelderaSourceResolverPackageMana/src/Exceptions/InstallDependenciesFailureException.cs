/*
 * Package-manager exception that keeps the base failed-to-resolve status; the short constructor
 * chains to the full one with null command, error and output.
 */
namespace Peldera.SourceResolver.PackageManagersDomain.Exceptions
{
    public sealed class InstallDependenciesFailureException : PackageManagerException
    {
        public InstallDependenciesFailureException(string message, ResolvingModuleType resolvingModuleType, string command, string error, string output)
            : base(message, resolvingModuleType, command, error, output)
        {
        }

        /// <summary>
        /// Because Command, Error and Output are null here, the base Log call reports only the
        /// message and module type for this form.
        /// </summary>
        public InstallDependenciesFailureException(string message, ResolvingModuleType resolvingModuleType) : this(message, resolvingModuleType, null, null, null)
        {
            ResolvingModuleType = resolvingModuleType;
        }
    }
}
