using System;
using System.Collections.Generic;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;

namespace Peldera.SourceResolver.Infrastructure.ScanMetadata
{
    /// <summary>
    /// Top-level description of one scan. StartTime defaults to UTC at construction.
    /// </summary>
    public sealed class ScanMetadata
    {
        public string ScanPath { get; set; }

        public ScanArguments ScanArguments { get; set; }

        public DateTime StartTime { get; set; } = DateTime.UtcNow;

        public IDictionary<string, object> ScanDiagnostics { get; set; }

        public DateTime EndTime { get; set; }

        /// <summary>
        /// The private package the scan was started for, when it was.
        /// </summary>
        public string PackageName { get; set; }

        public string PackageVersion { get; set; }

        public string PackageType { get; set; }

        /// <summary>
        /// The results are those of the reference scan, reused.
        /// </summary>
        public bool DeltaScan { get; set; }

        public Guid DeltaScanReferenceScanId { get; set; }
    }
}
