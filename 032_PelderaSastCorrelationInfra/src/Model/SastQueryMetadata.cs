/*
 * Builds query metadata from an AuditScanResult by reshaping its group and query names, and gives
 * every result fixed Id and Severity values.
 */
using System;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using ResultsServiceReference;

namespace Peldera.SastCorrelationInfra.Model;

public sealed class SastQueryMetadata
{
    public long? Id { get; set; }
    public string QueryName { get; set; }
    public string GroupName { get; set; }
    [JsonConverter(typeof(StringEnumConverter))]
    public SastQuerySeverity? Severity { get; set; }

    public static SastQueryMetadata FromAuditScanResult(AuditScanResult scanResult)
    {
        // The group name swaps underscores for colons, so "CSharp_High_Risk" becomes
        // "CSharp:High:Risk". The query name loses a leading run of letters plus "Find_", then all
        // underscores, so "CSharp_Find_SQL_Injection" becomes "SQLInjection".
        return new SastQueryMetadata
        {
            GroupName = string.Join(':', scanResult.QueryGroupName.Split("_")),
            QueryName = Regex.Replace(scanResult.QueryName, "^[a-z|A-Z]*_?Find_", "").Replace("_", ""),

            // All queries are currently defaulting to Information severity. 
            Id = 0,
            Severity = SastQuerySeverity.Information
        };
    }
}
