// Scans a project folder as the hosting service does: builds the Autofac container with
// SourceResolverRegistrar and what a host hands in (the logger, MediatR, the file system, the
// platform, command execution, the configuration, and the Redis cache and S3 storage that the
// delta-scan check of every scan is built with), runs ScanProjectAsync and prints the
// SourceResolverResult as JSON. With --check-result it calls CheckIfScaResolverResult instead.
// Settings come from environment variables; those not set point at a Redis on 127.0.0.1:6379 and
// an S3 server (moto_server) on 127.0.0.1:5000, where the bucket is made if it is missing.
// Usage: ScanFolder <folder> [--env KEY[:Env]]... [--exclude PATTERNS] [--ignore-dev] [--ignore-test]
//          [--new-tree] [--env-var NAME=VALUE]... [--tenant ID] [--check-result] [--output FILE]
//          [--log-level LEVEL]
using Amazon.S3;
using Autofac;
using Autofac.Extensions.DependencyInjection;
using BusinessLogic.OperatingSystem;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Peldera.AwsInfra;
using Peldera.Distributed.Redis;
using Peldera.Infra;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.Logging.Logger;
using Peldera.SourceResolver;
using Peldera.SourceResolver.CommandExecution;
using Peldera.SourceResolver.CommandExecution.ExecutionEnvironments;
using Peldera.SourceResolver.Infrastructure.OperatingSystem;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.Infrastructure.ScanConfiguration;
using Peldera.SourceResolver.SandboxManagement;
using ISourceResolver = Peldera.SourceResolver.Interfaces.ISourceResolver;

if (args.Length == 0 || args[0].StartsWith("--"))
{
    Console.Error.WriteLine("Usage: ScanFolder <folder> [--env KEY[:Env]]... [--exclude PATTERNS] [--ignore-dev] " +
                            "[--ignore-test] [--new-tree] [--env-var NAME=VALUE]... [--tenant ID] [--check-result] " +
                            "[--output FILE] [--log-level LEVEL]");
    return 2;
}

var folder = Path.GetFullPath(args[0]);
var scanArguments = new ScanArguments { TenantId = "scan-folder-example" };
var environments = new List<ExecutionEnvironment>();
string output = null;
var checkResult = false;
var logLevel = "Information";
for (var i = 1; i < args.Length; i++)
{
    switch (args[i])
    {
        case "--env":
            var name = args[++i];
            environments.Add(Enumeration.GetAll<ExecutionEnvironment>().FirstOrDefault(e => e.ToString() == name)
                             ?? throw new ArgumentException($"Unknown execution environment {name}"));
            break;
        case "--exclude": scanArguments.ExcludePatterns = new ScanFilePattern(args[++i]); break;
        case "--ignore-dev": scanArguments.IgnoreDevDependencies = true; break;
        case "--ignore-test": scanArguments.IgnoreTestDependencies = true; break;
        case "--new-tree": scanArguments.ShouldUseNewTreeStructure = true; break;
        case "--env-var":
            var variable = args[++i].Split('=', 2);
            scanArguments.EnvironmentVariables[variable[0]] = variable[1];
            break;
        case "--tenant": scanArguments.TenantId = args[++i]; break;
        case "--check-result": checkResult = true; break;
        case "--output": output = args[++i]; break;
        case "--log-level": logLevel = args[++i]; break;
        default:
            Console.Error.WriteLine($"Unknown option {args[i]}");
            return 2;
    }
}

SetIfUnset("RedisAddresses", "127.0.0.1:6379");
SetIfUnset("ServiceName", "scan-folder-example");
SetIfUnset("RedisSharedS3Bucket", "scan-folder-example");
SetIfUnset("MinioServiceUrl", "http://127.0.0.1:5000");
SetIfUnset("BucketName", "scan-folder-example");
SetIfUnset("CloudFrontDomain", "127.0.0.1");
SetIfUnset("CloudFrontKeyPairId", "scan-folder-example");
SetIfUnset("CloudFrontPrivateKeyPath", "/dev/null");
SetIfUnset("AWS_ACCESS_KEY_ID", "example");
SetIfUnset("AWS_SECRET_ACCESS_KEY", "example");
SetIfUnset("AWS_REGION", "us-east-1");
SetIfUnset("AWS_ENDPOINT_URL", "http://127.0.0.1:5000");

if (environments.Count == 0)
{
    environments.Add(ExecutionEnvironment.Default);
}

LogManager.Initialize(new ExtendedLoggerFactory(new CustomLoggerConfiguration { EnableStdout = true, LogEventLevel = logLevel }));

var services = new ServiceCollection();
services.AddMediatR(configuration => configuration.RegisterServicesFromAssemblyContaining<SourceResolverRegistrar>());
services.AddRedisStreams();
var builder = new ContainerBuilder();
builder.Populate(services);
builder.RegisterModule<SourceResolverRegistrar>();
builder.RegisterModule<CommandExecutionRegistrar>();
builder.RegisterModule<StorageRegistrar>();
builder.RegisterInstance(LogManager.GetLogger(typeof(Program))).As<IExtendedLogger>();
builder.RegisterConfiguration<ISourceResolverConfiguration>();
builder.RegisterType<OperatingSystemProvider>().As<IOperatingSystemProvider>().SingleInstance();
builder.RegisterType<System.IO.Abstractions.FileSystem>().As<System.IO.Abstractions.IFileSystem>().SingleInstance();
await using var container = builder.Build();
await CreateBucketIfMissing(Environment.GetEnvironmentVariable("BucketName"));

var sourceResolver = container.Resolve<ISourceResolver>();
var result = checkResult
    ? await sourceResolver.CheckIfScaResolverResult(scanArguments, folder)
    : await sourceResolver.ScanProjectAsync(folder, InternalExecutionIdGenerator.GenerateInternalExecutionId(),
        scanArguments, environments);

var json = JsonConvert.SerializeObject(result, Formatting.Indented, new StringEnumConverter());
if (output is null)
{
    Console.WriteLine(json);
}
else
{
    await File.WriteAllTextAsync(output, json);
}

return result is null ? 1 : 0;

static async Task CreateBucketIfMissing(string bucket)
{
    using var s3 = new AmazonS3Client(new AmazonS3Config { ForcePathStyle = true });
    try
    {
        await s3.PutBucketAsync(bucket);
    }
    catch (AmazonS3Exception e) when (e.ErrorCode is "BucketAlreadyOwnedByYou" or "BucketAlreadyExists")
    {
    }
}

static void SetIfUnset(string name, string value) =>
    Environment.SetEnvironmentVariable(name, Environment.GetEnvironmentVariable(name) ?? value);
