/*
 * Message-only exception outside the package-manager family, so it carries no status, module type
 * or command output.
 */
using System;

namespace Peldera.SourceResolver.PackageManagersDomain.Exceptions
{
    public sealed class IntegrationTestExceededExecutionTimeException : Exception
    {
        public IntegrationTestExceededExecutionTimeException(string message) : base(message)
        {
        }
    }
}
