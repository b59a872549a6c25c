/*
 * Creates one new PipService for each Create call and passes along the collaborators it holds. The
 * scan arguments are read from their provider at each call, so a service sees the arguments that
 * are current when it is made. Every service gets its own virtual-environment folder from its
 * field initializer, but it shares the same commands provider, executor, extra-arguments provider,
 * proxy builder and logger with the others. The caller owns the returned service and disposes it
 * to remove that folder.
 */
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.CommandExecution;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.Pip.Proxy;

namespace Peldera.SourceResolver.Pip.Services
{
    /// <summary>
    /// Makes the services of one Python version, which its commands provider decides.
    /// </summary>
    public sealed class PipServiceFactory : IPipServiceFactory
    {
        private readonly IPipServiceCommandsProvider _commandsProvider;
        private readonly ICommandExecutor _commandExecutor;
        private readonly IPipExtraArgumentsProvider _extraArgumentsProvider;
        private readonly IScanArgumentsProvider _scanArgumentsProvider;
        private readonly IPipProxyBuilder _proxyBuilder;
        private readonly IExtendedLogger _logger;

        public PipServiceFactory(IPipServiceCommandsProvider commandsProvider,
            ICommandExecutor commandExecutor,
            IPipExtraArgumentsProvider extraArgumentsProvider,
            IScanArgumentsProvider scanArgumentsProvider,
            IPipProxyBuilder proxyBuilder,
            IExtendedLogger logger)
        {
            _commandsProvider = commandsProvider;
            _commandExecutor = commandExecutor;
            _extraArgumentsProvider = extraArgumentsProvider;
            _scanArgumentsProvider = scanArgumentsProvider;
            _proxyBuilder = proxyBuilder;
            _logger = logger;
        }

        /// <summary>
        /// GetScanArguments is called here rather than in the constructor, which ties the arguments
        /// to creation time.
        /// </summary>
        public IPipService Create() =>
            new PipService(_commandsProvider, _commandExecutor, _extraArgumentsProvider,
                _scanArgumentsProvider.GetScanArguments(), _proxyBuilder, _logger);
    }
}
