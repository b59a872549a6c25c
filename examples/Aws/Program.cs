// Assumes a role with the credentials in the environment and prints the caller identity under it; then
// registers storage (RegisterStorage), uploads an object, reads it back and prints its download URLs.
// Usage: Aws <role arn> [object path]
// Environment: AWS_ACCESS_KEY_ID, AWS_SECRET_ACCESS_KEY, AWS_REGION, AWS_ENDPOINT_URL (e.g. moto_server at
// http://127.0.0.1:5000), BucketName, CloudFrontDomain, CloudFrontKeyPairId, CloudFrontPrivateKeyPath.
using Amazon;
using Amazon.S3.Util;
using Autofac;
using CxSca.Storage.Abstractions;
using Peldera.AwsInfra;
using Peldera.AwsInfra.Autofac.Extensions;

if (args.Length is < 1 or > 2)
{
    Console.Error.WriteLine("Usage: Aws <role arn> [object path]");
    return 2;
}

var region = RegionEndpoint.GetBySystemName(Environment.GetEnvironmentVariable("AWS_REGION") ?? "us-east-1");
var credentials = await StsClient.AssumeRoleWithEnvVariablesCredentialsAsync(args[0], "aws-example", region);
Environment.SetEnvironmentVariable("AWS_ACCESS_KEY_ID", credentials.AccessKeyId);
Environment.SetEnvironmentVariable("AWS_SECRET_ACCESS_KEY", credentials.SecretAccessKey);
Environment.SetEnvironmentVariable("AWS_SESSION_TOKEN", credentials.SessionToken);
Console.WriteLine($"Caller identity: {await StsClient.GetCurrentCallerIdentityArnAsync()}");

var builder = new ContainerBuilder();
builder.RegisterStorage();
using var container = builder.Build();

var configuration = container.Resolve<IS3ClientConfiguration>();
var s3 = AwsClientFactory.AmazonS3Client(configuration);
if (!await AmazonS3Util.DoesS3BucketExistV2Async(s3, configuration.BucketName))
{
    await s3.PutBucketAsync(configuration.BucketName);
}

var path = args.Length == 2 ? args[1] : "examples/hello.txt";
var storage = container.Resolve<DormeVia.Storage.Abstractions.IStorageClient>();
await storage.UploadStringAsync($"Hello from {credentials.AccessKeyId}", path);
using var reader = new StreamReader(await storage.GetObjectAsync(path));
Console.WriteLine($"s3://{configuration.BucketName}/{path}: {await reader.ReadToEndAsync()}");

foreach (var generator in container.Resolve<IEnumerable<IPreSignedUrlGenerator>>())
{
    Console.WriteLine($"{generator.GetType().Name}: {await generator.GenerateDownloadUrlAsync(path, TimeSpan.FromMinutes(15))}");
}

return 0;
