using Autofac;
using MediatR;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.CommandExecution.ExecutionEnvironments;
using Peldera.SourceResolver.Npm;
using Peldera.SourceResolver.Yarn;
using SourceResolverFoundation.Tests;
using Xunit;

namespace NpmYarn.Tests;

public sealed class ExecutionEnvironmentInfoTests
{
    [Fact]
    public async Task EachRequestLogsTheVersionOfItsTool()
    {
        var logger = new RecordingLogger();
        using var host = new ResolverHost("npm-install", register: builder => builder.RegisterInstance(logger).As<IExtendedLogger>());

        await host.Scope.Resolve<IRequestHandler<NpmExecutionEnvironmentInfoRequest>>().Handle(new(ExecutionEnvironment.Npm), default);
        await host.Scope.Resolve<IRequestHandler<LernaExecutionEnvironmentInfoRequest>>().Handle(new(ExecutionEnvironment.Lerna), default);
        await host.Scope.Resolve<IRequestHandler<YarnExecutionEnvironmentInfoRequest>>().Handle(new(ExecutionEnvironment.Yarn), default);

        Assert.Collection(logger.InfoMessages,
            m => Assert.Matches(@"^npm version in execution environment NPM: \d+\.\d+\.\d+$", m),
            m => Assert.Matches(@"^lerna version in execution environment NPM: 6\.\d+\.\d+$", m),
            m => Assert.Matches(@"^yarn version in execution environment YARN: 1\.\d+\.\d+$", m));
    }

}
