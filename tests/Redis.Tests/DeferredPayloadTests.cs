/*
 * Publishes a message to a host whose payload limit is 1000 bytes. It checks that the stream entry
 * holds a storage key instead of the body, that the object in the S3-compatible bucket holds the
 * body, and that the consumer still gets the whole message.
 */
using Amazon.S3;
using Amazon.S3.Model;
using Xunit;

namespace Redis.Tests;

public class DeferredPayloadTests
{
    [Fact]
    public async Task APayloadOverTheLimitGoesToStorageAndComesBackWhole()
    {
        var consumer = new OrderConsumer();
        await using var host = new RedisTestHost(consumer, maxPayloadSizeInBytes: 1000);
        var bucket = Environment.GetEnvironmentVariable("RedisSharedS3Bucket");
        // Path-style addressing puts the bucket in the URL path, not in the host name of the
        // service URL.
        using var s3 = new AmazonS3Client(new AmazonS3Config
        {
            ServiceURL = Environment.GetEnvironmentVariable("MinioServiceUrl"), ForcePathStyle = true
        });
        // Creating the bucket may fail only when this account already owns it.
        try
        {
            await s3.PutBucketAsync(bucket);
        }
        catch (AmazonS3Exception e) when (e.ErrorCode == "BucketAlreadyOwnedByYou")
        {
        }

        var stream = $"{host.ServiceName}:OrderPlaced";
        var large = new OrderPlacedMessage("o-1", new string('x', 600) + "end");
        await host.Publisher.Publish(large);

        var fields = Assert.Single(await host.Database.StreamRangeAsync(stream)).Values
            .ToDictionary(v => v.Name.ToString(), v => v.Value.ToString());
        Assert.Equal("1", fields["InStorage"]);
        Assert.StartsWith(stream + "/", fields["Payload"]);
        using var stored = await s3.GetObjectAsync(bucket, fields["Payload"]);
        Assert.Contains("xend", await new StreamReader(stored.ResponseStream).ReadToEndAsync());

        host.StartWorker();
        await RedisTestHost.WaitUntil(() => Task.FromResult(consumer.Deliveries.Count == 1));
        Assert.Equal(large, consumer.Deliveries[0].Message);
    }
}
