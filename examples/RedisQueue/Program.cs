// Publishes four messages to a Redis stream, one of them over the deferred-payload limit (it goes
// to S3), and consumes them with ConsumerWorker and the consumer below, printing each one.
// Settings come from environment variables; those not set point at a Redis on 127.0.0.1:6379 and
// an S3 server (moto_server) on 127.0.0.1:5000.
using Amazon.S3;
using Microsoft.Extensions.DependencyInjection;
using Peldera.AwsInfra;
using Peldera.Distributed.Queue;
using Peldera.Distributed.Redis;
using Peldera.Distributed.Redis.Storage;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.Logging.Logger;
using Peldera.MicroserviceCommunication;

SetIfUnset("RedisAddresses", "127.0.0.1:6379");
SetIfUnset("ServiceName", "redis-queue-example");
SetIfUnset("RedisSharedS3Bucket", "redis-queue-example");
SetIfUnset("MinioServiceUrl", "http://127.0.0.1:5000");
SetIfUnset("AWS_ACCESS_KEY_ID", "example");
SetIfUnset("AWS_SECRET_ACCESS_KEY", "example");
SetIfUnset("AWS_REGION", "us-east-1");

LogManager.Initialize(new ExtendedLoggerFactory(new CustomLoggerConfiguration { EnableStdout = true, LogEventLevel = "Warning" }));
await using var services = new ServiceCollection()
    .AddSingleton<IExtendedLogger>(LogManager.GetLogger(typeof(Program)))
    .AddRedisStreams()
    .AddSingleton<PrintingConsumer>()
    .BuildServiceProvider();

await CreateBucketIfMissing(services.GetRequiredService<IS3DistributedConfigProxy>());

// Messages carry the context of the request that publishes them.
services.GetRequiredService<IRequestContextAccessor>().RequestContext = new RequestContext { RequestId = Guid.NewGuid().ToString() };
var publisher = services.GetRequiredService<IDistributedPublisher>();
foreach (var content in new[] { "small scan", "another scan", new string('x', 40000), "last scan" })
{
    await publisher.Publish(new ScanRequestedMessage(Guid.NewGuid().ToString(), content));
}

var consumer = services.GetRequiredService<PrintingConsumer>();
await using (var worker = services.GetRequiredService<IConsumerWorker<PrintingConsumer, ScanRequestedMessage>>())
{
    worker.Start();
    await Task.WhenAny(consumer.AllConsumed.Task, Task.Delay(TimeSpan.FromSeconds(30)));
}

Console.WriteLine(consumer.AllConsumed.Task.IsCompleted ? "consumed all 4 messages" : "timed out");
return consumer.AllConsumed.Task.IsCompleted ? 0 : 1;

static void SetIfUnset(string name, string value) =>
    Environment.SetEnvironmentVariable(name, Environment.GetEnvironmentVariable(name) ?? value);

// The bucket and S3 server that the library's deferred payloads use.
static async Task CreateBucketIfMissing(IS3DistributedConfigProxy storage)
{
    using var s3 = AwsClientFactory.AmazonS3Client(storage);
    try
    {
        await s3.PutBucketAsync(storage.BucketName);
    }
    catch (AmazonS3Exception e) when (e.ErrorCode == "BucketAlreadyOwnedByYou")
    {
    }
}

public record ScanRequestedMessage(string ScanId, string Content);

public class PrintingConsumer : IDistributedConsumer<ScanRequestedMessage>
{
    private int _consumed;

    public DistributedConsumerSettings Settings => null;

    public TaskCompletionSource AllConsumed { get; } = new();

    public Task Consume(ScanRequestedMessage message, IConsumptionContext context)
    {
        var preview = message.Content.Length > 20 ? message.Content[..20] + "..." : message.Content;
        Console.WriteLine($"consumed scan {message.ScanId}: {message.Content.Length} chars \"{preview}\" (attempt {context.Attempt})");
        if (Interlocked.Increment(ref _consumed) == 4)
        {
            AllConsumed.TrySetResult();
        }

        return Task.CompletedTask;
    }
}
