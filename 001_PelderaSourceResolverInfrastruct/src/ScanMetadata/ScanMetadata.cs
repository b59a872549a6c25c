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
    }
}
