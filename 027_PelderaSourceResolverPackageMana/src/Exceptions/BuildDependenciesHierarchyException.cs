/*
 * Package-manager failure carrying the module type. The full constructor also records the command
 * with its error and output, while the short form leaves those three null.
 */
namespace Peldera.SourceResolver.PackageManagersDomain.Exceptions
{
    public sealed class BuildDependenciesHierarchyException : PackageManagerException
    {
         public BuildDependenciesHierarchyException(string message, ResolvingModuleType resolvingModuleType, string command, string error, string output) : base(message, resolvingModuleType, command, error, output)
        {
        }

         public BuildDependenciesHierarchyException(string message, ResolvingModuleType resolvingModuleType) : base(message)
         {
             ResolvingModuleType = resolvingModuleType;
         }
    }
}
