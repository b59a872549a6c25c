using System.Collections.Generic;

namespace Peldera.SourceResolver.Infrastructure.DeltaScan
{
    /// <summary>
    /// Whether a scan can reuse the results of an earlier scan of the same files, for the scan as a
    /// whole and per package manager. A new instance holds empty details: no delta scan.
    /// </summary>
    public sealed class DeltaScanInfo
    {
        public string TenantId { get; set; }

        public string ProjectId { get; set; }

        public string ScanId { get; set; }

        public bool DeltaScanEnable { get; set; }

        public int DeltaScanTtl { get; set; }

        public DeltaScanInfoDetails DeltaScanInfoDetails { get; set; } = new DeltaScanInfoDetails();

        public IDictionary<string, DeltaScanInfoDetails> PackageManagersDeltaScanInfoDetails { get; set; } =
            new Dictionary<string, DeltaScanInfoDetails>();
    }
}
