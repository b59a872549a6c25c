/*
 * Contract giving the DistributedConsumerSettings for one pairing of consumer type and message
 * type.
 */
using Peldera.Distributed.Queue;
using Microsoft.Extensions.DependencyInjection;

namespace Peldera.Distributed.Redis.Consumer;

internal interface IConsumerSettingsProvider<TConsumer, TMessage> where TConsumer : IDistributedConsumer<TMessage>
{
    DistributedConsumerSettings GetSettings();
}
