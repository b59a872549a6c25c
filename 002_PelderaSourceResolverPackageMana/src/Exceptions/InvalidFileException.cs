/*
 * Package-manager exception whose sole constructor requires module type, command, error and
 * output, and which keeps the default status.
 */
namespace Peldera.SourceResolver.PackageManagersDomain.Exceptions
{
    public sealed class InvalidFileException : PackageManagerException
    {
        public InvalidFileException(string message, ResolvingModuleType resolvingModuleType, string command, string error, string output) :
            base(message, resolvingModuleType, command, error, output)
        {
        }
    }
}
