/*
 * Wraps an inner exception as a ScanException with a fixed message about failing to store
 * evidences.
 */
using System;
using Peldera.SourceResolver.Infrastructure;

namespace Peldera.SourceResolver.ScanResults.Exceptions
{
    internal sealed class StoreEvidencesException : ScanException
    {
        public StoreEvidencesException(Exception innerException)
            : base($"Error: Failed to store evidences", innerException)
        {
        }
    }
}
