/*
 * Tests the storage clients and URL generators that RegisterStorage builds from environment
 * variables, against the collection's moto_server. xunit makes a new instance for each test. The
 * constructor creates a uniquely named bucket, writes a fresh RSA key as PEM to a temp file, sets
 * the variables and builds the container; Dispose removes the container, the key file and the
 * variables. The last test builds S3Client by hand to see which configuration wins.
 */
using System.Security.Cryptography;
using System.Text;
using Amazon.S3;
using Autofac;
using Peldera.AwsInfra;
using Peldera.AwsInfra.Autofac.Extensions;
using Peldera.Infra;
using Xunit;
using DistributedStorage = DormeVia.Storage.Abstractions;
using ScaStorage = CxSca.Storage.Abstractions;

namespace Aws.Tests;

/// <summary>
/// The clients as RegisterStorage builds them from the environment, against moto_server.
/// </summary>
[Collection(MotoCollection.Name)]
public class StorageRegistrarTests : IDisposable
{
    private readonly string _bucket = "storage-" + Guid.NewGuid().ToString("N");
    private readonly string _keyPath = Path.GetTempFileName();
    /// <summary>
    /// This 2048-bit key both signs, through the configured key path, and verifies the CloudFront
    /// signature in the test.
    /// </summary>
    private readonly RSA _cloudFrontKey = RSA.Create(2048);
    private readonly IContainer _container;

    public StorageRegistrarTests(MotoServer moto)
    {
        // The client is built with no explicit settings, so it relies on what MotoServer put into
        // the environment.
        new AmazonS3Client().PutBucketAsync(_bucket).GetAwaiter().GetResult();
        File.WriteAllText(_keyPath, _cloudFrontKey.ExportRSAPrivateKeyPem());
        Environment.SetEnvironmentVariable("BucketName", _bucket);
        // The CloudFront domain and key pair id are only compared with the generated URL; no
        // CloudFront service is contacted.
        Environment.SetEnvironmentVariable("CloudFrontDomain", "d111111abcdef8.cloudfront.net");
        Environment.SetEnvironmentVariable("CloudFrontKeyPairId", "K2JCJMDEHXQW5F");
        Environment.SetEnvironmentVariable("CloudFrontPrivateKeyPath", _keyPath);

        var builder = new ContainerBuilder();
        builder.RegisterStorage();
        _container = builder.Build();
    }

    public void Dispose()
    {
        _container.Dispose();
        File.Delete(_keyPath);
        foreach (var name in new[] { "BucketName", "CloudFrontDomain", "CloudFrontKeyPairId", "CloudFrontPrivateKeyPath" })
        {
            Environment.SetEnvironmentVariable(name, null);
        }
    }

    [Fact]
    public async Task StoresAndReadsBackObjects()
    {
        var distributed = _container.Resolve<DistributedStorage.IStorageClient>();
        var storage = _container.Resolve<ScaStorage.IStorageClient>();
        var localFile = Path.GetTempFileName();
        await File.WriteAllTextAsync(localFile, "zip bytes");

        await distributed.UploadStringAsync("{\"big\":true}", "service/payload.json");
        await storage.UploadFileAsync(localFile, "scan/results.zip");

        Assert.Equal("{\"big\":true}", await new StreamReader(await distributed.GetObjectAsync("service/payload.json")).ReadToEndAsync());
        var stored = await storage.GetObjectAsync("scan/results.zip");
        // 9 is the length of "zip bytes", the text written to the uploaded file.
        Assert.Equal(9, stored.Length);
        Assert.True(await storage.ExistsAsync("scan/results.zip"));
        Assert.False(await storage.ExistsAsync("scan/missing.zip"));
        File.Delete(localFile);
    }

    [Fact]
    public async Task S3UrlDownloadsTheObjectWithoutCredentials()
    {
        await _container.Resolve<ScaStorage.IStorageClient>().UploadFileAsync(WriteTemp("report"), "scan/report.txt");
        var generator = _container.Resolve<IEnumerable<ScaStorage.IPreSignedUrlGenerator>>()
            .OfType<S3PreSignedUrlGenerator>().Single();

        // The URL is then fetched with a plain HttpClient carrying no AWS credentials, so the
        // download succeeds only through what the URL itself carries.
        var url = await generator.GenerateDownloadUrlAsync("scan/report.txt", TimeSpan.FromMinutes(5));

        using var http = new HttpClient();
        Assert.Equal("report", await http.GetStringAsync(url));
    }

    [Fact]
    public async Task CloudFrontUrlIsSignedWithTheKeyPairUntilItExpires()
    {
        var generator = _container.Resolve<IEnumerable<ScaStorage.IPreSignedUrlGenerator>>()
            .OfType<CloudFrontPreSignedUrlGenerator>().Single();

        var url = await generator.GenerateDownloadUrlAsync("scan/results.zip", TimeSpan.FromMinutes(10));

        Assert.Equal("https://d111111abcdef8.cloudfront.net/scan/results.zip", url.GetLeftPart(UriPartial.Path));
        var query = System.Web.HttpUtility.ParseQueryString(url.Query);
        Assert.Equal("K2JCJMDEHXQW5F", query["Key-Pair-Id"]);
        var expires = long.Parse(query["Expires"]!);
        // Expires lies 10 minutes (600 s) ahead; the range 590 to 600 allows for seconds passing
        // between generating and checking.
        Assert.InRange(expires - DateTimeOffset.UtcNow.ToUnixTimeSeconds(), 590, 600);
        // The policy is rebuilt from the expected resource and the Expires value read back. The
        // signature verifies only if the generator signed exactly this text with the key.
        var policy = "{\"Statement\":[{\"Resource\":\"https://d111111abcdef8.cloudfront.net/scan/results.zip\"," +
                     "\"Condition\":{\"DateLessThan\":{\"AWS:EpochTime\":" + expires + "}}}]}";
        // Undoes CloudFront's URL-safe base64 by turning '-', '_' and '~' back into '+', '=' and
        // '/'.
        var signature = Convert.FromBase64String(query["Signature"]!.Replace('-', '+').Replace('_', '=').Replace('~', '/'));
        Assert.True(_cloudFrontKey.VerifyData(Encoding.UTF8.GetBytes(policy), signature, HashAlgorithmName.SHA1,
            RSASignaturePadding.Pkcs1));
    }

    /// <summary>
    /// The Redis library's storage configuration names a MinIO server and redeclares the bucket under
    /// a shared alias; the client then talks to that server and bucket, whatever the SDK's own
    /// endpoint setting and the plain bucket setting say.
    /// </summary>
    [Fact]
    public async Task RedeclaredBucketAndMinioServerTakePrecedence()
    {
        // The moto address is saved so the finally block can restore it. The SDK endpoint is then
        // pointed at port 9, where no server is started here, so the upload can reach moto only
        // through MinioServiceUrl.
        var motoUrl = Environment.GetEnvironmentVariable("AWS_ENDPOINT_URL");
        var sharedBucket = "shared-" + Guid.NewGuid().ToString("N");
        await new AmazonS3Client().PutBucketAsync(sharedBucket);
        try
        {
            // With BucketName cleared, the bucket name can come only through the SharedTestBucket
            // alias declared on ISharedBucketConfiguration.
            Environment.SetEnvironmentVariable("BucketName", null);
            Environment.SetEnvironmentVariable("SharedTestBucket", sharedBucket);
            Environment.SetEnvironmentVariable("MinioServiceUrl", motoUrl);
            Environment.SetEnvironmentVariable("AWS_ENDPOINT_URL", "http://127.0.0.1:9");
            var client = new S3Client(ConfigurationProvider.LoadFromEnvironmentVariables<ISharedBucketConfiguration>(), null);

            await client.UploadStringAsync("payload", "minio/payload.json");

            Environment.SetEnvironmentVariable("AWS_ENDPOINT_URL", motoUrl);
            // The check goes to moto directly with the plain bucket name, showing that the object
            // landed in the shared bucket.
            Assert.True(await new S3Client(new BucketConfiguration(sharedBucket), null).ExistsAsync("minio/payload.json"));
        }
        finally
        {
            Environment.SetEnvironmentVariable("AWS_ENDPOINT_URL", motoUrl);
            Environment.SetEnvironmentVariable("MinioServiceUrl", null);
            Environment.SetEnvironmentVariable("SharedTestBucket", null);
        }
    }

    /// <summary>
    /// Joins the S3, MinIO and remote storage configurations and redeclares BucketName under the
    /// alias, so one load from the environment fills them all.
    /// </summary>
    public interface ISharedBucketConfiguration : IS3ClientConfiguration, IMinioStorageConfiguration,
        IRemoteStorageServiceClientConfiguration
    {
        [ConfigurationOptions(Alias = "SharedTestBucket")]
        string BucketName { get; }
    }

    private sealed record BucketConfiguration(string BucketName) : IS3ClientConfiguration;

    private static string WriteTemp(string content)
    {
        var path = Path.GetTempFileName();
        File.WriteAllText(path, content);
        return path;
    }
}
