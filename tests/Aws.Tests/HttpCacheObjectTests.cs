using System.Net;
using Peldera.AwsInfra.Utils.Model;
using Xunit;

namespace Aws.Tests;

public class HttpCacheObjectTests
{
    /// <summary>
    /// As the types say: the cached object keeps the caller's collections, so later changes show
    /// through, and its tag stays changeable.
    /// </summary>
    [Fact]
    public void CachedObjectSharesWhatItWasGivenAndItsTagStaysChangeable()
    {
        var content = new byte[] { 1, 2 };
        var headers = new Dictionary<string, IEnumerable<string>> { ["Cache-Control"] = new[] { "max-age=60" } };
        var cached = new HttpCacheObject(new ETag("\"v1\"", false), DateTime.UtcNow, content, HttpStatusCode.OK,
            headers, contentHeaders: null);

        headers["Vary"] = new[] { "Accept" };
        content[0] = 9;
        cached.ETag.Value = "\"v2\"";
        cached.ETag.IsWeak = true;

        Assert.Equal(new[] { "Accept" }, cached.Headers["Vary"]);
        Assert.Equal(9, cached.ResponseContent[0]);
        Assert.Equal(("\"v2\"", true), (cached.ETag.Value, cached.ETag.IsWeak));
        Assert.Null(cached.ContentHeaders);
    }
}
