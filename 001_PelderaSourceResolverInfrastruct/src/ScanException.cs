using System;

namespace Peldera.SourceResolver.Infrastructure
{
    /// <summary>
    /// A failure of one of a scan's steps, reported as a failure of the scan.
    /// </summary>
    public abstract class ScanException : Exception
    {
        protected ScanException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
