// Scans a project folder as the hosting service does: builds the Autofac container with
// SourceResolverRegistrar and what a host hands in (the logger, MediatR, the file system, the
// platform, command execution, the configuration, and the Redis cache and S3 storage that the
// delta-scan check of every scan is built with), runs ScanProjectAsync and prints the
// SourceResolverResult as JSON. With --check-result it calls CheckIfScaResolverResult instead.
// With --sandbox it creates the scan's sandbox for the folder instead (kubectl apply when the
// setting IsKubernetes is true, else docker-compose up), prints the sandbox's resource name and
// logs the cluster's events for it.
// The hosting service's part around a scan, each when asked: --save-results zips the result to S3
// and publishes its download URL (Redis); --store-evidences posts the evidences to the scan-results
// service at ScanResultsServiceUrl (package names matching --obfuscate PATTERN are obfuscated when
// the feature flag ScaObfuscationEnabled is true); --delta turns delta scan on and keeps a full scan
// as the reference of its files in the Redis cache, so that a scan of the same files skips
// resolution; --user-context runs the scan as the tenant's own system user (made with useradd,
// run as root) and hands the folder to it. The scan-time estimate is logged when ElasticHost,
// ElasticUsername and ElasticPassword name an Elasticsearch; EnableCommandOutputStorage=true keeps
// each command's output in the bucket.
// Settings come from environment variables; those not set point at a Redis on 127.0.0.1:6379 and
// an S3 server (moto_server) on 127.0.0.1:5000, where the bucket is made if it is missing.
// Usage: ScanFolder <folder> [--env KEY[:Env]]... [--exclude PATTERNS] [--ignore-dev] [--ignore-test]
//          [--new-tree] [--env-var NAME=VALUE]... [--tenant ID] [--check-result] [--sandbox]
//          [--save-results] [--store-evidences] [--obfuscate PATTERN] [--delta] [--user-context]
//          [--output FILE] [--log-level LEVEL]
using Amazon.S3;
using Autofac;
using Autofac.Extensions.DependencyInjection;
using BusinessLogic.OperatingSystem;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Peldera.AwsInfra;
using Peldera.Distributed.Cache;
using Peldera.Distributed.Redis;
using Peldera.Infra;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.Logging.Logger;
using Peldera.MicroserviceCommunication;
using Peldera.SourceResolver;
using Peldera.SourceResolver.CommandExecution;
using Peldera.SourceResolver.CommandExecution.ExecutionEnvironments;
using Peldera.SourceResolver.Infrastructure;
using Peldera.SourceResolver.Infrastructure.DeltaScan;
using Peldera.SourceResolver.Infrastructure.DeltaScanContextConfiguration;
using Peldera.SourceResolver.Infrastructure.OperatingSystem;
using Peldera.SourceResolver.Infrastructure.PermissionsManagement;
using Peldera.SourceResolver.Infrastructure.ProjectContextConfiguration;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.Infrastructure.ScanConfiguration;
using Peldera.SourceResolver.Infrastructure.ScanMetadata;
using Peldera.SourceResolver.Infrastructure.UserContextConfiguration;
using Peldera.SourceResolver.PackageManagersDomain.Models;
using Peldera.SourceResolver.ResultsManagement;
using Peldera.SourceResolver.ResultsManagement.Redis;
using Peldera.SourceResolver.SandboxManagement;
using Peldera.SourceResolver.ScanResults;
using ISourceResolver = Peldera.SourceResolver.Interfaces.ISourceResolver;

if (args.Length == 0 || args[0].StartsWith("--"))
{
    Console.Error.WriteLine("Usage: ScanFolder <folder> [--env KEY[:Env]]... [--exclude PATTERNS] [--ignore-dev] " +
                            "[--ignore-test] [--new-tree] [--env-var NAME=VALUE]... [--tenant ID] [--check-result] " +
                            "[--sandbox] [--save-results] [--store-evidences] [--obfuscate PATTERN] [--delta] " +
                            "[--user-context] [--output FILE] [--log-level LEVEL]");
    return 2;
}

var folder = Path.GetFullPath(args[0]);
var scanArguments = new ScanArguments { TenantId = "scan-folder-example" };
var environments = new List<ExecutionEnvironment>();
string output = null;
var checkResult = false;
var sandbox = false;
var saveResults = false;
var storeEvidences = false;
var delta = false;
var userContext = false;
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
        case "--sandbox": sandbox = true; break;
        case "--save-results": saveResults = true; break;
        case "--store-evidences": storeEvidences = true; break;
        case "--obfuscate": scanArguments.ProjectSettings.ObfuscatePackagesPattern = args[++i]; break;
        case "--delta": delta = true; break;
        case "--user-context": userContext = true; break;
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
if (delta)
{
    SetIfUnset("DeltaScanEnabled", "true");
    SetIfUnset("DeltaScanTtlInDays", "7");
}

if (userContext)
{
    // The tenant-user scripts are run as ./scripts/… beside the program.
    output = output is null ? null : Path.GetFullPath(output);
    Directory.SetCurrentDirectory(AppContext.BaseDirectory);
}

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
// Results are published with S3's own download URLs.
builder.Register(_ => new S3PreSignedUrlGenerator(ConfigurationProvider.LoadFromEnvironmentVariables<IS3ClientConfiguration>()))
    .As<CxSca.Storage.Abstractions.IPreSignedUrlGenerator>();
if (userContext)
{
    builder.RegisterType<TenantContextProvider>().As<ISourceResolverContextProvider>();
}

await using var container = builder.Build();
if (sandbox)
{
    return await CreateSandbox(container, folder, scanArguments);
}

await CreateBucketIfMissing(Environment.GetEnvironmentVariable("BucketName"));

var sourceResolver = container.Resolve<ISourceResolver>();
var deltaScanContext = new DeltaScanContext();
container.Resolve<IDeltaScanContextProvider>().SetDeltaScanContext(deltaScanContext);
container.Resolve<IRequestContextAccessor>().RequestContext =
    new RequestContext { RequestId = Guid.NewGuid().ToString(), TenantId = scanArguments.TenantId };
var result = checkResult
    ? await sourceResolver.CheckIfScaResolverResult(scanArguments, folder)
    : await sourceResolver.ScanProjectAsync(folder, InternalExecutionIdGenerator.GenerateInternalExecutionId(),
        scanArguments, environments);
if (result is not null && !checkResult)
{
    await AfterScan(container, result, deltaScanContext.DeltaScanInfo, saveResults, storeEvidences, delta);
}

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

// As the hosting service does before a scan: the folder becomes the scan's project, which the
// sandbox creator reads; then the sandbox is created and the cluster's events for it are logged.
static async Task<int> CreateSandbox(IContainer container, string folder, ScanArguments scanArguments)
{
    var internalExecutionId = InternalExecutionIdGenerator.GenerateInternalExecutionId();
    scanArguments.InternalExecutionId = internalExecutionId;
    var scanSettings = container.Resolve<IScanSettingsBuilder>();
    scanSettings.SetupScan(scanArguments);
    var (userContext, projectContext) = await scanSettings.InitializeContexts(scanArguments, new PrivateDependencyInfo(), folder);
    scanSettings.SetupScanContexts(projectContext, userContext);

    var sourceResolver = container.Resolve<ISourceResolver>();
    var resourceName = await sourceResolver.CreateSandbox(new SandboxParameters
    {
        ScanArguments = scanArguments,
        InternalExecutionId = internalExecutionId,
        UsingSandbox = true,
        RequestContext = new RequestContext { RequestId = Guid.NewGuid().ToString(), TenantId = scanArguments.TenantId }
    });
    Console.WriteLine(resourceName);
    await sourceResolver.LogSandboxEvents(resourceName);
    return 0;
}

// As the hosting service does after a scan: keeps a full scan as the reference of its files (delta
// scan), saves the results and publishes where they are, and stores the evidences (for a delta scan,
// its fingerprints and a copy of the reference scan's other evidences).
static async Task AfterScan(IContainer container, SourceResolverResult result, DeltaScanInfo deltaScanInfo,
    bool saveResults, bool storeEvidences, bool delta)
{
    var scanId = result.ScanMetadata.ScanArguments.ScanId;
    var isDeltaScan = result.ScanMetadata.DeltaScan;
    container.Resolve<IScanArgumentsProvider>().SetScanArguments(result.ScanMetadata.ScanArguments);
    if (saveResults)
    {
        await container.Resolve<IResultsManager>().SaveResults(result, scanId);
        Console.Error.WriteLine($"Results of scan {scanId}: {await container.Resolve<IRedisCachePublisher>().GetScanStatus(scanId)}");
    }

    if (storeEvidences)
    {
        var scanResultsProvider = container.Resolve<IScanResultsProvider>();
        if (isDeltaScan)
        {
            await scanResultsProvider.CopyScanEvidencesDeltaScanAsync(result.ScanMetadata.DeltaScanReferenceScanId, scanId);
            await scanResultsProvider.StoreEvidencesDeltaScanAsync(scanId, result);
        }
        else
        {
            await scanResultsProvider.StoreEvidencesAsync(scanId, result);
        }

        Console.Error.WriteLine($"Evidences of scan {scanId} stored");
    }

    if (isDeltaScan)
    {
        Console.Error.WriteLine($"Scan {scanId} is a delta scan of {result.ScanMetadata.DeltaScanReferenceScanId}");
    }
    else if (delta)
    {
        var cache = container.Resolve<IDistributedCacheProvider>();
        var reference = new ReferenceScan { ScanId = scanId, CreationDateTime = DateTime.Now };
        foreach (var details in deltaScanInfo.PackageManagersDeltaScanInfoDetails.Values.Append(deltaScanInfo.DeltaScanInfoDetails))
        {
            await cache.PutValue(details.CacheKey, reference, TimeSpan.FromDays(deltaScanInfo.DeltaScanTtl));
        }

        Console.Error.WriteLine($"Scan {scanId} is the reference of its files for {deltaScanInfo.DeltaScanTtl} days");
    }
}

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

/// <summary>
/// The hosting service's contexts with --user-context: the tenant's own system user runs the scan's
/// commands, and the project folder is handed to that user alone.
/// </summary>
internal sealed class TenantContextProvider(IUserContextsManager userContextsManager, IPermissionsManager permissionsManager,
    IOperatingSystemProvider operatingSystemProvider) : ISourceResolverContextProvider
{
    public IUserContext GetUserContext(IScanArguments scanArguments) =>
        userContextsManager.GetUserContext(scanArguments.TenantId, scanArguments, operatingSystemProvider);

    public async Task<IProjectContext> CreateProjectContext(string projectRootPath, string temporaryFilesPath,
        ScanArguments scanArguments, IPrivateDependencyInfo privateDependencyInfo)
    {
        await permissionsManager.AssignExclusivePermissions(projectRootPath, GetUserContext(scanArguments));
        return new ProjectContext(projectRootPath, scanArguments, privateDependencyInfo);
    }
}
