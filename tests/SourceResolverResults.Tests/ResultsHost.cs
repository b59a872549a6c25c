using Amazon.S3;
using Autofac;
using CxSca.Storage.Abstractions;
using Peldera.AwsInfra;
using Peldera.Infra;
using Peldera.MicroserviceCommunication;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using SourceResolver.Tests;

namespace SourceResolverResults.Tests;

/// <summary>
/// The host of examples/ScanFolder (ScanHost) with S3 at moto_server, whose download URLs the
/// results are published with: S3 on 127.0.0.1:5000 and Redis on 127.0.0.1:6379 are started by
/// .ci/run. Settings are environment variables, set before the container is built.
/// </summary>
public sealed class ResultsHost : IDisposable
{
    public const string Bucket = "source-resolver-results-tests";

    static ResultsHost()
    {
        Environment.SetEnvironmentVariable("BucketName", Bucket);
        Environment.SetEnvironmentVariable("AWS_ENDPOINT_URL", Environment.GetEnvironmentVariable("AWS_ENDPOINT_URL") ?? "http://127.0.0.1:5000");
        Environment.SetEnvironmentVariable("MinioServiceUrl", Environment.GetEnvironmentVariable("AWS_ENDPOINT_URL"));
        Environment.SetEnvironmentVariable("AWS_ACCESS_KEY_ID", "testing");
        Environment.SetEnvironmentVariable("AWS_SECRET_ACCESS_KEY", "testing");
        Environment.SetEnvironmentVariable("AWS_REGION", "us-east-1");
        using var s3 = new AmazonS3Client();
        try
        {
            s3.PutBucketAsync(Bucket).GetAwaiter().GetResult();
        }
        catch (AmazonS3Exception e) when (e.ErrorCode is "BucketAlreadyOwnedByYou" or "BucketAlreadyExists")
        {
        }
    }

    public ResultsHost(params (string Name, string Value)[] settings)
    {
        _settings = settings.Select(setting => (setting.Name, Environment.GetEnvironmentVariable(setting.Name))).ToArray();
        foreach (var (name, value) in settings)
        {
            Environment.SetEnvironmentVariable(name, value);
        }

        Logger = new RecordingLogger();
        Container = ScanHost.Build(Logger);
        // The host hands out S3's own download URLs, which moto_server answers.
        Scope = Container.BeginLifetimeScope(builder => builder
            .Register(_ => new S3PreSignedUrlGenerator(ConfigurationProvider.LoadFromEnvironmentVariables<IS3ClientConfiguration>()))
            .As<IPreSignedUrlGenerator>());
        // Messages carry the context of the request that publishes them.
        Scope.Resolve<IRequestContextAccessor>().RequestContext = new RequestContext { RequestId = Guid.NewGuid().ToString() };
    }

    private readonly (string Name, string Value)[] _settings;

    public RecordingLogger Logger { get; }

    public IContainer Container { get; }

    public ILifetimeScope Scope { get; }

    public static AmazonS3Client S3() => new();

    /// <summary>
    /// Makes the arguments those of the current scan, as the scan settings builder does.
    /// </summary>
    public ScanArguments StartScan(ScanArguments scanArguments, string projectPath = "/")
    {
        ScanHost.StartScan(Scope, projectPath, scanArguments);
        return scanArguments;
    }

    public void Dispose()
    {
        Scope.Dispose();
        Container.Dispose();
        foreach (var (name, value) in _settings)
        {
            Environment.SetEnvironmentVariable(name, value);
        }
    }
}
