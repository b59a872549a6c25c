/*
 * Tests the Redis-streams publisher and consumer worker against a live Redis through
 * RedisTestHost. A message is published to the stream "{service}:OrderPlaced", or with IsGlobal to
 * "_Global:{name}", as fields holding the payload and its metadata. A worker reads with a consumer
 * group named after the service and acknowledges each handled message. It retries failures up to
 * MaxAttempts and then copies the message to a ":Failed" stream. Workers claim messages left
 * pending by a silent consumer, unless heartbeats show the owner is still working. The worker runs
 * in the background, so each test polls Redis and the consumer's record with WaitUntil before
 * asserting.
 */
using System.Text.Json;
using Peldera.Distributed.Queue;
using StackExchange.Redis;
using Xunit;

namespace Redis.Tests;

public class RedisStreamsTests
{
    [Fact]
    public async Task PublishesToTheServiceStreamAndToTheGlobalStream()
    {
        await using var host = new RedisTestHost();

        await host.Publisher.Publish(new OrderPlacedMessage("o-1", "first"));
        // Prefixed with the service name so this test's global stream is its own; it is deleted at
        // the end, since its key carries no service prefix.
        var globalName = "tests-" + host.ServiceName;
        await host.Publisher.Publish(new OrderPlacedMessage("o-2", "second"),
            new DistributedPublisherSettings { IsGlobal = true, CustomName = globalName });

        // The service stream must hold exactly one entry: the global message did not go there as
        // well.
        var entry = Assert.Single(await host.Database.StreamRangeAsync($"{host.ServiceName}:OrderPlaced"));
        var fields = entry.Values.ToDictionary(v => v.Name.ToString(), v => v.Value.ToString());
        Assert.Equal(host.ServiceName, fields["Publisher"]);
        // Payload holds the message as JSON, and InStorage is "0" for a message carried in the
        // stream itself.
        Assert.Equal("0", fields["InStorage"]);
        Assert.Equal(new OrderPlacedMessage("o-1", "first"), JsonSerializer.Deserialize<OrderPlacedMessage>(fields["Payload"]));
        Assert.Equal("request-1", JsonDocument.Parse(fields["RedisRequestContext"]).RootElement.GetProperty("RequestId").GetString());
        // Two hours by default.
        var expiration = DateTimeOffset.FromUnixTimeSeconds(long.Parse(fields["ExpirationDateTime"]));
        Assert.InRange(expiration - DateTimeOffset.UtcNow, TimeSpan.FromMinutes(119), TimeSpan.FromMinutes(121));

        var global = Assert.Single(await host.Database.StreamRangeAsync($"_Global:{globalName}"));
        Assert.Contains("o-2", global.Values.Single(v => v.Name == "Payload").Value.ToString());
        await host.Database.KeyDeleteAsync($"_Global:{globalName}");
    }

    [Fact]
    public async Task ConsumesWithTheServiceConsumerGroupAndAcknowledges()
    {
        var consumer = new OrderConsumer();
        await using var host = new RedisTestHost(consumer);
        var stream = $"{host.ServiceName}:OrderPlaced";

        await host.Publisher.Publish(new OrderPlacedMessage("o-1", "consume me"));
        host.StartWorker();

        // Waiting for both the delivery and an empty pending list shows the message was handled
        // and acknowledged.
        await RedisTestHost.WaitUntil(async () => consumer.Deliveries.Count == 1
                                                  && (await host.Database.StreamPendingAsync(stream, host.ServiceName)).PendingMessageCount == 0);
        var delivery = Assert.Single(consumer.Deliveries);
        Assert.Equal(new OrderPlacedMessage("o-1", "consume me"), delivery.Message);
        // A first delivery is counted as attempt 1.
        Assert.Equal(1, delivery.Attempt);
        // The worker created exactly one group on the stream, named after the service.
        var group = Assert.Single(await host.Database.StreamGroupInfoAsync(stream));
        Assert.Equal(host.ServiceName, group.Name);
    }

    [Fact]
    public async Task RetriesUpToMaxAttemptsThenMovesTheMessageToTheDeadLetterStream()
    {
        // The handler always throws, and MaxAttempts 2 allows two deliveries before the message is
        // moved.
        var consumer = new OrderConsumer((_, _) => throw new InvalidOperationException("cannot handle"))
        {
            Settings = new DistributedConsumerSettings { MaxAttempts = 2 }
        };
        await using var host = new RedisTestHost(consumer);
        var stream = $"{host.ServiceName}:OrderPlaced";
        // At first the failure stream's key holds a string, so the copy fails: the message stays
        // pending until the key is free.
        await host.Database.StringSetAsync(stream + ":Failed", "not a stream");

        await host.Publisher.Publish(new OrderPlacedMessage("o-1", "always fails"));
        host.StartWorker();

        await RedisTestHost.WaitUntil(() => Task.FromResult(consumer.Deliveries.Count == 2));
        // The pause gives the worker time to try the copy; the message is still pending because
        // the failure stream's key holds a string.
        await Task.Delay(300);
        Assert.Equal(1, (await host.Database.StreamPendingAsync(stream, host.ServiceName)).PendingMessageCount);
        // Once the key is free, the next copy creates the failure stream.
        await host.Database.KeyDeleteAsync(stream + ":Failed");
        await RedisTestHost.WaitUntil(async () => await host.Database.StreamLengthAsync(stream + ":Failed") == 1);
        // Exactly two attempts, so no third delivery followed the failed copy.
        Assert.Equal(new[] { 1, 2 }, consumer.Deliveries.Select(d => d.Attempt));
        var failed = Assert.Single(await host.Database.StreamRangeAsync(stream + ":Failed"));
        Assert.Contains("always fails", failed.Values.Single(v => v.Name == "Payload").Value.ToString());
        // After the copy succeeds, the original message is acknowledged.
        Assert.Equal(0, (await host.Database.StreamPendingAsync(stream, host.ServiceName)).PendingMessageCount);
    }

    [Fact]
    public async Task AnotherConsumerClaimsAStalledMessage()
    {
        var consumer = new OrderConsumer();
        await using var host = new RedisTestHost(consumer);
        var stream = $"{host.ServiceName}:OrderPlaced";
        await host.Publisher.Publish(new OrderPlacedMessage("o-1", "stalled"));
        // A consumer of the group reads the message and then sends no heartbeat (it died).
        await host.Database.StreamCreateConsumerGroupAsync(stream, host.ServiceName, StreamPosition.Beginning);
        Assert.Single(await host.Database.StreamReadGroupAsync(stream, host.ServiceName, "dead-consumer", ">", 1));

        host.StartWorker();

        await RedisTestHost.WaitUntil(async () => consumer.Deliveries.Count == 1
                                                  && (await host.Database.StreamPendingAsync(stream, host.ServiceName)).PendingMessageCount == 0);
        // The claimed message counts as its second attempt, after the dead consumer's read.
        Assert.Equal(2, Assert.Single(consumer.Deliveries).Attempt);
    }

    [Fact]
    public async Task HeartbeatsKeepASlowMessageFromBeingClaimed()
    {
        // The handler runs three times the unhealthy threshold while a second worker looks for
        // stalled messages.
        var consumer = new OrderConsumer((_, _) => Task.Delay(1500));
        await using var host = new RedisTestHost(consumer);
        var stream = $"{host.ServiceName}:OrderPlaced";

        await host.Publisher.Publish(new OrderPlacedMessage("o-1", "slow"));
        host.StartWorker();
        // The second worker is the one that would claim the slow message if heartbeats stopped.
        host.StartWorker();

        await RedisTestHost.WaitUntil(async () => consumer.Deliveries.Count >= 1
                                                  && (await host.Database.StreamPendingAsync(stream, host.ServiceName)).PendingMessageCount == 0);
        // The pause leaves time for any late duplicate delivery to appear before counting.
        await Task.Delay(300);
        Assert.Equal(1, Assert.Single(consumer.Deliveries).Attempt);
    }

    [Fact]
    public async Task AnExpiredMessageIsAcknowledgedWithoutBeingConsumed()
    {
        var consumer = new OrderConsumer();
        await using var host = new RedisTestHost(consumer);
        var stream = $"{host.ServiceName}:OrderPlaced";

        await host.Publisher.Publish(new OrderPlacedMessage("o-1", "too late"),
            new DistributedPublisherSettings { Expiration = TimeSpan.FromSeconds(-5) });
        await host.Publisher.Publish(new OrderPlacedMessage("o-2", "in time"));
        host.StartWorker();

        await RedisTestHost.WaitUntil(async () => consumer.Deliveries.Count == 1
                                                  && (await host.Database.StreamPendingAsync(stream, host.ServiceName)).PendingMessageCount == 0);
        // Only o-2 reaches the handler, and the empty pending list shows o-1 was acknowledged as
        // well.
        Assert.Equal("o-2", Assert.Single(consumer.Deliveries).Message.OrderId);
    }
}
