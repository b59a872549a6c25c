/*
 * Registers, in one call, everything the Redis streams messaging and the Redis cache need in
 * Microsoft dependency injection. Configurations, the request context accessor, the keyed S3
 * client and the cache provider use TryAdd, so a registration the caller made beforehand wins. The
 * other services use plain Add, so a second call registers them again and the last registration is
 * the one resolved. Infrastructure services are singletons, while the consumer pipeline pieces are
 * transient open generics.
 */
using DormeVia.Storage.Abstractions;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Peldera.Distributed.Cache;
using Peldera.Distributed.Queue;
using Peldera.Distributed.Redis.Cache;
using Peldera.Distributed.Redis.Common.Request;
using Peldera.Distributed.Redis.Configuration;
using Peldera.Distributed.Redis.Consumer;
using Peldera.Distributed.Redis.Db;
using Peldera.Distributed.Redis.ErrorHandling;
using Peldera.Distributed.Redis.Publisher;
using Peldera.Distributed.Redis.Storage;
using Peldera.Infra;
using Peldera.MicroserviceCommunication;

namespace Peldera.Distributed.Redis;

public static class ServiceCollectionExtensions
{
    /// <summary>
    /// Registers the Redis streams publisher, the consumer worker (resolve
    /// IConsumerWorker&lt;TConsumer, TMessage&gt; after registering TConsumer) and the distributed cache.
    /// The configurations are read from environment variables; the caller registers IExtendedLogger.
    /// Payloads over the size limit go to the shared S3 bucket (RedisSharedS3Bucket, with
    /// MinioServiceUrl for an S3-compatible server).
    /// </summary>
    public static IServiceCollection AddRedisStreams(this IServiceCollection services)
    {
        // Each factory runs once, on first resolution, so environment variables are read then and
        // not at registration.
        services.TryAddSingleton(_ => ConfigurationProvider.LoadFromEnvironmentVariables<IRedisConfiguration>());
        services.TryAddSingleton(_ => ConfigurationProvider.LoadFromEnvironmentVariables<IRedisStreamsConfiguration>());
        services.TryAddSingleton(_ => ConfigurationProvider.LoadFromEnvironmentVariables<IRedisStorageConfiguration>());
        services.TryAddSingleton(_ => ConfigurationProvider.LoadFromEnvironmentVariables<IS3DistributedConfigProxy>());
        services.TryAddSingleton<IRequestContextAccessor, RequestContextAccessor>();
        // Keyed as "Distributed", so it does not collide with an unkeyed IStorageClient registered
        // elsewhere.
        services.TryAddKeyedSingleton<IStorageClient, DistributedS3Client>("Distributed");

        services.AddSingleton<IConnectionMultiplexerProvider, ConnectionMultiplexerProvider>();
        services.AddSingleton<IRedisDatabaseProvider, RedisDatabaseProvider>();
        services.AddSingleton<IRedisRequestProvider, RedisRequestProvider>();
        services.AddSingleton<IDeferredPayloadProvider, DeferredPayloadProvider>();
        services.AddSingleton<IRedisMessageCreator, RedisMessageCreator>();
        services.AddSingleton<IDistributedPublisher, RedisDistributedPublisher>();
        services.AddSingleton<IRedisStreamConsumerAcknowledger, RedisStreamConsumerAcknowledger>();
        services.AddSingleton<IDeadLetterQueuePublisher, DeadLetterQueuePublisher>();
        services.AddSingleton<IConsumerHeartbeatProvider, ConsumerHeartbeatProvider>();
        services.AddSingleton<IConsumerGroupCreator, ConsumerGroupCreator>();
        services.AddSingleton<IMessagePuller, MessagePuller>();
        services.AddSingleton<IConsumerMessageProvider, ConsumerMessageProvider>();
        services.AddSingleton<IExitApp, ExitApp>();
        // Open generics, closed per consumer and message type and built anew on each resolve.
        services.AddTransient(typeof(IConsumerSettingsProvider<,>), typeof(ConsumerSettingsProvider<,>));
        services.AddTransient(typeof(IConsumerMessageProcessor<,>), typeof(ConsumerMessageProcessor<,>));
        services.AddTransient(typeof(INextMessageConsumer<,>), typeof(NextMessageConsumer<,>));
        services.AddTransient(typeof(IConsumerWorker<,>), typeof(ConsumerWorker<,>));

        // A cache provider registered before this call is kept.
        services.TryAddSingleton<IDistributedCacheProvider, RedisDistributedCacheProvider>();
        return services;
    }
}
