/*
 * Contract for getting the current request's context as a RedisRequestContext.
 */
namespace Peldera.Distributed.Redis.Common.Request;

public interface IRedisRequestProvider
{
    RedisRequestContext GetCurrentRedisRequestContext();
}
