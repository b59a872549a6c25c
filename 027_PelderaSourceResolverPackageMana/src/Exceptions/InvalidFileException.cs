/*
 * Package-manager failure whose only constructor requires command, error and output, with Status
 * left at FailedToResolve.
 */
namespace Peldera.SourceResolver.PackageManagersDomain.Exceptions
{
    public sealed class InvalidFileException : PackageManagerException
    {
        public InvalidFileException(string message, ResolvingModuleType resolvingModuleType, string command, string error, string output) : base(message, resolvingModuleType, command, error, output)
        {
        }
    }
}
