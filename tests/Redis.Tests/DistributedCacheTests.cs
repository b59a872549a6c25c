/*
 * Stores a value with a 400 ms lifetime and reads back an equal value, then after 600 ms expects
 * null because the entry has expired.
 */
using Microsoft.Extensions.DependencyInjection;
using Peldera.Distributed.Cache;
using Xunit;

namespace Redis.Tests;

public class DistributedCacheTests
{
    [Fact]
    public async Task StoresReadsAndExpiresAValue()
    {
        await using var host = new RedisTestHost();
        var cache = host.Services.GetRequiredService<IDistributedCacheProvider>();
        var key = host.ServiceName + ":cache";

        Assert.True(await cache.PutValue(key, new OrderPlacedMessage("o-1", "cached"), TimeSpan.FromMilliseconds(400)));
        Assert.Equal(new OrderPlacedMessage("o-1", "cached"), await cache.GetValue<OrderPlacedMessage>(key));

        // Waits 200 ms past the lifetime so expiry has happened before the read.
        await Task.Delay(600);
        Assert.Null(await cache.GetValue<OrderPlacedMessage>(key));
    }
}
