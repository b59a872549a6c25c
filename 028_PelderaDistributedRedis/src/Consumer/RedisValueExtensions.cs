/*
 * Reads a Redis value holding Unix seconds as a DateTime with Unspecified kind but UTC time; a
 * null or non-numeric value gives null.
 */
using StackExchange.Redis;

namespace Peldera.Distributed.Redis.Consumer;

public static class RedisValueExtensions
{
    public static DateTime? GetDateTimeFromUnixTimeSeconds(this RedisValue expValue)
    {
        DateTime? expirationDateTime = null;

        if (!expValue.IsNull && expValue.TryParse(out long result))
        {
            expirationDateTime = DateTimeOffset.FromUnixTimeSeconds(result).DateTime;
        }

        return expirationDateTime;
    }
}
