/*
 * Runs one shell command through the command executor of a host with command-output storage
 * switched on. After that host is disposed, it reads the single object stored for the scan back
 * from the S3 bucket. A host without the setting must resolve an executor of a different type.
 */
using Amazon.S3.Model;
using Autofac;
using Peldera.SourceResolver.CommandExecution;
using Peldera.SourceResolver.CommandExecution.Decorators;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Xunit;

namespace SourceResolverResults.Tests;

/// <summary>
/// The WriteToS3 decorator as SourceResolverRegistrar joins it, against moto_server.
/// </summary>
public sealed class CommandOutputTests
{
    [Fact]
    public async Task WithOutputStorageOnEachCommandsOutputIsKeptInTheBucketUnderItsScan()
    {
        var scanArguments = new ScanArguments();
        using (var host = new ResultsHost(("EnableCommandOutputStorage", "true")))
        {
            host.StartScan(scanArguments);
            var executor = host.Scope.Resolve<ICommandExecutor>();

            // The command prints to stdout, prints to stderr and exits with 3. The stored text
            // keeps the command, then "exit code: 3", then each stream under its own header.
            var result = await executor.ExecuteCommand(new CommandRequest("echo kept && echo failed >&2 && exit 3"));

            Assert.IsType<WriteToS3>(executor);
            Assert.Equal(3, result.ExitCode);
        }

        using var s3 = ResultsHost.S3();
        // Objects are keyed under the scan id followed by "commands/", and the one command gives
        // exactly one object.
        var stored = Assert.Single((await s3.ListObjectsV2Async(new ListObjectsV2Request
        {
            BucketName = ResultsHost.Bucket, Prefix = $"{scanArguments.ScanId}/commands/"
        })).S3Objects);
        using var content = await s3.GetObjectAsync(ResultsHost.Bucket, stored.Key);
        Assert.Equal("echo kept && echo failed >&2 && exit 3\nexit code: 3\n--- output ---\nkept\n\n--- error ---\nfailed\n",
            await new StreamReader(content.ResponseStream).ReadToEndAsync());

        using var withoutStorage = new ResultsHost();
        Assert.IsNotType<WriteToS3>(withoutStorage.Scope.Resolve<ICommandExecutor>());
    }
}
