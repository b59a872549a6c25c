/*
 * Plain exception outside the PackageManagerException family; the parameterless constructor
 * supplies a fixed message.
 */
using System;

namespace Peldera.SourceResolver.PackageManagersDomain.Exceptions
{
    public sealed class InvalidOsFileException : Exception
    {
        public InvalidOsFileException() : this("Invalid OS file")
        { }

        public InvalidOsFileException(string message) : base(message)
        { }
    }
}
