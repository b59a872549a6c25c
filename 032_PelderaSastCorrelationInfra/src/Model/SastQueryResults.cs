/*
 * Gathers audit results into a form that can be serialized: each AuditScanResult becomes metadata
 * plus its mapped paths. PrepareString then turns a list of these into JSON, encodes it as UTF-8
 * bytes, gzips the bytes and returns them as Base64.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using ResultsServiceReference;

namespace Peldera.SastCorrelationInfra.Model;

public sealed class SastQueryResults
{
    public SastQueryMetadata Metadata { get; set; }
    public List<SastQueryPath> Results { get; set; }

    public static SastQueryResults FromAuditResults(AuditScanResult scanResult)
    {
        return new SastQueryResults
        {
            Metadata = SastQueryMetadata.FromAuditScanResult(scanResult),
            Results = scanResult.PathPerResult.Select(SastQueryPath.FromAuditResultPath).ToList()
        };
    }
    
    public static string PrepareString(List<SastQueryResults> sastResults)
    {
        try
        {
            var bytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(sastResults));
            return Convert.ToBase64String(Compress(bytes));
        }
        catch(Exception)
        {
            // Any failure in serializing or compressing yields null instead of an exception, so
            // callers have to check for null.
            return null;
        }
    }
    
    private static byte[] Compress(byte[] data)
    {
        using MemoryStream compressedStream = new MemoryStream();
        using (GZipStream zipStream = new GZipStream(compressedStream, CompressionMode.Compress))
        {
            zipStream.Write(data, 0, data.Length);
            // Closing the gzip stream writes its final block and footer before ToArray reads the
            // buffer. MemoryStream.ToArray still works after that close disposes the underlying
            // stream.
            zipStream.Close();
            return compressedStream.ToArray();
        }
    }
}
