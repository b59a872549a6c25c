/*
 * Checks that SastResultsDto stores raw results as base64 of gzip-compressed UTF-8 text after
 * trimming surrounding whitespace and one pair of quotes, and that text already in that form,
 * quoted or not, is kept as it is; Restore reverses the encoding.
 */
using System.IO.Compression;
using System.Text;
using Peldera.SastCorrelationInfra.Model;
using Xunit;

namespace Sast.Tests;

public class SastResultsDtoTests
{
    private static string Restore(string base64)
    {
        using var gzip = new GZipStream(new MemoryStream(Convert.FromBase64String(base64)), CompressionMode.Decompress);
        return new StreamReader(gzip, Encoding.UTF8).ReadToEnd();
    }

    [Fact]
    public void CompressesQuotedRawResultsWithoutTheQuotes()
    {
        var dto = new SastResultsDto(" \"<Query name=\\\"ü\\\"/>\" ");

        // The escaped quotes and the ü inside survive; only the outer spaces and quotes go.
        Assert.Equal("<Query name=\\\"ü\\\"/>", Restore(dto.SastRawResults));
    }

    [Fact]
    public void KeepsResultsThatAreAlreadyBase64()
    {
        var compressed = new SastResultsDto("<Query/>").SastRawResults;

        Assert.Equal(compressed, new SastResultsDto("\"" + compressed + "\"").SastRawResults);
    }
}
