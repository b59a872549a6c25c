/*
 * Works out the effective consumer settings by filling gaps in the consumer's own settings with
 * configured defaults. With no settings at all, it builds a fresh object from the defaults plus a
 * DefaultSerializer. Otherwise it fills in a copy, so the consumer's own settings object is not
 * changed.
 */
using Peldera.Distributed.Redis.Configuration;
using Peldera.Distributed.Serialization;

namespace Peldera.Distributed.Redis.Consumer;

internal class ConsumerSettingsProvider<TConsumer, TMessage> : IConsumerSettingsProvider<TConsumer, TMessage>
    where TConsumer : Distributed.Queue.IDistributedConsumer<TMessage>
{
    private readonly IRedisStreamsConfiguration _configuration;
    private readonly TConsumer _consumer;

    public ConsumerSettingsProvider(TConsumer consumer, IRedisStreamsConfiguration configuration)
    {
        _consumer = consumer;
        _configuration = configuration;
    }

    public Queue.DistributedConsumerSettings GetSettings()
    {
        if (_consumer.Settings == null)
        {
            return new Queue.DistributedConsumerSettings
            {
                DegreeOfParallelism = _configuration.DefaultDegreeOfParallelism,
                MaxAttempts = _configuration.DefaultMaxAttempts,
                Serializer = new DefaultSerializer(null)
            };
        }

        // The `with { }` expression copies the record, so the assignments below change the copy
        // and not the consumer's Settings instance.
        var settings = _consumer.Settings with { };
        // Zero counts as unset: settings with DegreeOfParallelism 0 and MaxAttempts 5 end up with
        // the configured parallelism and keep 5 attempts.
        settings.DegreeOfParallelism = settings.DegreeOfParallelism == 0
            ? _configuration.DefaultDegreeOfParallelism
            : settings.DegreeOfParallelism;

        if (settings.Serializer == null)
        {
            settings.Serializer = new DefaultSerializer(null);
        }

        // The null-coalescing expression only assigns the configured default when MaxAttempts is
        // null; the discard throws away the value of the expression.
        _ = settings.MaxAttempts
            ?? (settings.MaxAttempts = _configuration.DefaultMaxAttempts);

        return settings;
    }
}
