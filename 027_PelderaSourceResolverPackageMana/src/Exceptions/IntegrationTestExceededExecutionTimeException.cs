/*
 * Plain message-only exception outside the PackageManagerException family, so it carries no
 * Status.
 */
using System;

namespace Peldera.SourceResolver.PackageManagersDomain.Exceptions
{
    public sealed class IntegrationTestExceededExecutionTimeException : Exception
    {
        public IntegrationTestExceededExecutionTimeException(string message) :base(message)
        {
        }


    }
}
