/*
 * Package-manager exception that keeps the base failed-to-resolve status; the two-argument
 * constructor passes only the message up, so Command, Error and Output stay null and only the
 * module type is set.
 */
namespace Peldera.SourceResolver.PackageManagersDomain.Exceptions
{
    public sealed class BuildDependenciesHierarchyException : PackageManagerException
    {
        public BuildDependenciesHierarchyException(string message, ResolvingModuleType resolvingModuleType, string command, string error, string output)
            : base(message, resolvingModuleType, command, error, output)
        {
        }

        public BuildDependenciesHierarchyException(string message, ResolvingModuleType resolvingModuleType)
            : base(message)
        {
            ResolvingModuleType = resolvingModuleType;
        }
    }
}
