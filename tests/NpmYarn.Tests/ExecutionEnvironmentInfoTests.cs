using System.Reflection;
using Autofac;
using MediatR;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.CommandExecution.ExecutionEnvironments;
using Peldera.SourceResolver.Npm;
using Peldera.SourceResolver.Yarn;
using Xunit;

namespace NpmYarn.Tests;

public sealed class ExecutionEnvironmentInfoTests
{
    [Fact]
    public async Task EachRequestLogsTheVersionOfItsTool()
    {
        var messages = new List<string>();
        using var host = new ResolverHost("npm-install",
            register: builder => builder.RegisterInstance(InfoRecorder.Create(messages)).As<IExtendedLogger>());

        await host.Scope.Resolve<IRequestHandler<NpmExecutionEnvironmentInfoRequest>>().Handle(new(ExecutionEnvironment.Npm), default);
        await host.Scope.Resolve<IRequestHandler<LernaExecutionEnvironmentInfoRequest>>().Handle(new(ExecutionEnvironment.Lerna), default);
        await host.Scope.Resolve<IRequestHandler<YarnExecutionEnvironmentInfoRequest>>().Handle(new(ExecutionEnvironment.Yarn), default);

        Assert.Collection(messages,
            m => Assert.Matches(@"^npm version in execution environment NPM: \d+\.\d+\.\d+$", m),
            m => Assert.Matches(@"^lerna version in execution environment NPM: 6\.\d+\.\d+$", m),
            m => Assert.Matches(@"^yarn version in execution environment YARN: 1\.\d+\.\d+$", m));
    }

    /// <summary>
    /// A logger that keeps the messages of its Info calls.
    /// </summary>
    public class InfoRecorder : DispatchProxy
    {
        private List<string> _messages;

        public static IExtendedLogger Create(List<string> messages)
        {
            var logger = Create<IExtendedLogger, InfoRecorder>();
            ((InfoRecorder)(object)logger)._messages = messages;
            return logger;
        }

        protected override object Invoke(MethodInfo targetMethod, object[] args)
        {
            if (targetMethod.Name == nameof(IExtendedLogger.Info))
            {
                _messages.Add((string)args[0]);
            }

            return targetMethod.ReturnType == typeof(bool) ? false : null;
        }
    }
}
