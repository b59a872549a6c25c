using System;

namespace Peldera.SourceResolver.PackageManagersDomain.Exceptions
{
    /// <summary>
    /// The language versions the project needs are not those installed, so nothing could be
    /// resolved.
    /// </summary>
    public sealed class InvalidLanguageVersionException : Exception
    {
        public InvalidLanguageVersionException(string message) : base(message)
        {
        }
    }
}
