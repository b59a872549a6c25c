using System;

namespace Peldera.SourceResolver.Infrastructure.DeltaScan
{
    public sealed class DeltaScanInfoDetails
    {
        /// <summary>
        /// The cache key under which the reference scan of these files is stored.
        /// </summary>
        public string CacheKey { get; set; }

        /// <summary>
        /// A reference scan was found.
        /// </summary>
        public bool PotentialDeltaScan { get; set; }

        /// <summary>
        /// The reference scan's results are reused instead of resolving again.
        /// </summary>
        public bool DeltaScan { get; set; }

        public Guid ReferenceScanId { get; set; }

        public bool FixedPackagesVersions { get; set; }

        public double ReferenceScanElapsedTime { get; set; }
    }
}
