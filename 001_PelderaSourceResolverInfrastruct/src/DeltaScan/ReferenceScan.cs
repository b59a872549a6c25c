using System;

namespace Peldera.SourceResolver.Infrastructure.DeltaScan
{
    /// <summary>
    /// The scan whose results stand for a set of files, as kept in the cache.
    /// </summary>
    public sealed class ReferenceScan
    {
        public Guid ScanId { get; set; }

        public DateTime CreationDateTime { get; set; }
    }
}
