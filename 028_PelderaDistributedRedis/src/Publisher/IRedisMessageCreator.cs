/*
 * Contract building a RedisStreamMessage from a message string, a stream name, a UTC expiry time
 * and a trace context dictionary.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Peldera.Distributed.Redis.Consumer;

namespace Peldera.Distributed.Redis.Publisher;

internal interface IRedisMessageCreator
{
    Task<RedisStreamMessage> Create(string message, string stream, DateTime expirationDateTimeUtc, Dictionary<string, string> traceContext);
}
