/*
 * Builds a Redis Streams service provider for tests from settings placed in process environment
 * variables, plus an order consumer that records every delivery with its attempt number. The host
 * constructor writes the settings first, then builds the provider, resolves the database and sets
 * the request context that publishes carry. StartWorker resolves a consumer worker for
 * OrderConsumer and starts it, and DisposeAsync disposes those workers before the provider that
 * made them. WaitUntil polls a condition every 50 ms and fails the test once the deadline has
 * passed.
 */
using Microsoft.Extensions.DependencyInjection;
using Peldera.Distributed.Queue;
using Peldera.Distributed.Redis;
using Peldera.Distributed.Redis.Db;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.Logging.Logger;
using Peldera.MicroserviceCommunication;
using StackExchange.Redis;
using Xunit;

namespace Redis.Tests;

public record OrderPlacedMessage(string OrderId, string Note);

/// <summary>
/// Hands each message to the test's handler and keeps every delivery it saw.
/// </summary>
public class OrderConsumer : IDistributedConsumer<OrderPlacedMessage>
{
    private readonly Func<OrderPlacedMessage, IConsumptionContext, Task> _handler;

    public OrderConsumer(Func<OrderPlacedMessage, IConsumptionContext, Task> handler = null)
    {
        // A null handler becomes one that completes at once, so Consume can always await it.
        _handler = handler ?? ((_, _) => Task.CompletedTask);
    }

    public DistributedConsumerSettings Settings { get; init; }

    public List<(OrderPlacedMessage Message, int Attempt)> Deliveries { get; } = new();

    public async Task Consume(OrderPlacedMessage message, IConsumptionContext context)
    {
        // The delivery is recorded before the handler runs, so it counts even when the handler
        // throws; adds take a lock on the list itself.
        lock (Deliveries)
        {
            Deliveries.Add((message, context.Attempt));
        }

        await _handler(message, context);
    }
}

/// <summary>
/// The library as a service joins it: AddRedisStreams on a service collection, configured by
/// environment variables with short timeouts, against the Redis at RedisAddresses (127.0.0.1:6379
/// unless set), each host under a service name of its own.
/// </summary>
public sealed class RedisTestHost : IAsyncDisposable
{
    private readonly List<IAsyncDisposable> _workers = new();

    static RedisTestHost()
    {
        // Runs once per process, before any host exists, so every host logs through the same
        // factory at Warning level.
        LogManager.Initialize(new ExtendedLoggerFactory(new CustomLoggerConfiguration { LogEventLevel = "Warning" }));
    }

    public RedisTestHost(OrderConsumer consumer = null, long maxPayloadSizeInBytes = 64000)
    {
        SetIfUnset("RedisAddresses", "127.0.0.1:6379");
        // These six are written every time, unlike the SetIfUnset ones, and environment variables
        // are process-wide, so each new host overwrites them for the whole process. ServiceName
        // already holds its value here because property initializers run before the constructor
        // body.
        Environment.SetEnvironmentVariable("ServiceName", ServiceName);
        Environment.SetEnvironmentVariable("ConsumerIdlePeriod", "50");
        Environment.SetEnvironmentVariable("HeartbeatInterval", "100");
        Environment.SetEnvironmentVariable("HeartbeatUnhealthyThreshold", "500");
        Environment.SetEnvironmentVariable("DefaultMaxAttempts", "3");
        Environment.SetEnvironmentVariable("MaxPayloadSizeInBytes", maxPayloadSizeInBytes.ToString());
        // Deferred payloads go to the S3 server at MinioServiceUrl (moto_server on 127.0.0.1:5000
        // unless set), which takes any credentials.
        SetIfUnset("RedisSharedS3Bucket", "redis-tests");
        SetIfUnset("MinioServiceUrl", "http://127.0.0.1:5000");
        SetIfUnset("AWS_ACCESS_KEY_ID", "test");
        SetIfUnset("AWS_SECRET_ACCESS_KEY", "test");
        SetIfUnset("AWS_REGION", "us-east-1");

        var services = new ServiceCollection()
            .AddSingleton<IExtendedLogger>(LogManager.GetLogger(typeof(RedisTestHost)))
            .AddRedisStreams();
        if (consumer != null)
        {
            // Registering the caller's instance rather than the type makes it the one
            // OrderConsumer the provider hands out, so the test can read its Deliveries.
            services.AddSingleton(consumer);
        }

        Services = services.BuildServiceProvider();
        Database = Services.GetRequiredService<IRedisDatabaseProvider>().GetDatabase();
        // A publish carries the request context of the request that makes it.
        Services.GetRequiredService<IRequestContextAccessor>().RequestContext =
            new RequestContext { RequestId = "request-1", TenantId = "tenant-1" };
    }

    /// <summary>
    /// The "N" format gives 32 hex digits without hyphens, new for each host.
    /// </summary>
    public string ServiceName { get; } = "redis-tests-" + Guid.NewGuid().ToString("N");

    public ServiceProvider Services { get; }

    public IDatabase Database { get; }

    public IDistributedPublisher Publisher => Services.GetRequiredService<IDistributedPublisher>();

    public void StartWorker()
    {
        var worker = Services.GetRequiredService<IConsumerWorker<OrderConsumer, OrderPlacedMessage>>();
        // Added before Start, so DisposeAsync disposes the worker even if Start throws.
        _workers.Add(worker);
        worker.Start();
    }

    private static void SetIfUnset(string name, string value) =>
        Environment.SetEnvironmentVariable(name, Environment.GetEnvironmentVariable(name) ?? value);

    public static async Task WaitUntil(Func<Task<bool>> condition, int timeoutMs = 10000)
    {
        var deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs);
        // A condition true on its first check returns at once; with the default 10000 ms the loop
        // makes about 200 checks before the assertion fails.
        while (!await condition())
        {
            Assert.True(DateTime.UtcNow < deadline, "condition not met in time");
            await Task.Delay(50);
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Workers go first because they came from Services, which is disposed last.
        foreach (var worker in _workers)
        {
            await worker.DisposeAsync();
        }

        await Services.DisposeAsync();
    }
}
