/*
 * Contract starting a heartbeat for a consumption context, handed back as a Timer.
 */
using System.Threading;
using Peldera.Distributed.Redis.Consumer;

namespace Peldera.Distributed.Redis.ErrorHandling;

public interface IConsumerHeartbeatProvider
{
    Timer ProduceHeartbeat(RedisConsumptionContext context);
}
