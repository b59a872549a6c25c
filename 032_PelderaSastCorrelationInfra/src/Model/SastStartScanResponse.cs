/*
 * Holds a started scan's id and links to its status and results.
 */
using System;

namespace Peldera.SastCorrelationInfra.Model;

public sealed class SastStartScanResponse
{
    public Guid ScanId { get; set; }
    public string StatusLink { get; set; }
    public string ResultsLink { get; set; }
    public string ResultsStringLink { get; set; }
}
