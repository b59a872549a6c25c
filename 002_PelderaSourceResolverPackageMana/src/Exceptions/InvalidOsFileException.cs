/*
 * Message-only exception; the parameterless constructor supplies the fixed default text "Invalid
 * OS file".
 */
using System;

namespace Peldera.SourceResolver.PackageManagersDomain.Exceptions
{
    public sealed class InvalidOsFileException : Exception
    {
        public InvalidOsFileException() : this("Invalid OS file") { }

        public InvalidOsFileException(string message) : base(message)
        {
        }
    }
}
