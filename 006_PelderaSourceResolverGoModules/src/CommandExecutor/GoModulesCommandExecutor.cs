/*
 * Builds the go commands of the Go modules resolver and hands them to the shared command executor.
 * The version check is given only the command and reports just whether it succeeded. The graph and
 * get commands run in the given folder with the proxy environment variables. Those variables are
 * taken from the scan arguments afresh on every call, so a proxy set after construction is still
 * picked up. Results come back unparsed, and reading them is left to the caller.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Peldera.Infra;
using Peldera.SourceResolver.CommandExecution;
using Peldera.SourceResolver.GoModules.Proxy;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;

namespace Peldera.SourceResolver.GoModules.CommandExecutor
{
    /// <summary>
    /// The go commands of the resolver, run with the scan's proxy as https_proxy.
    /// </summary>
    public sealed class GoModulesCommandExecutor : IGoModulesCommandExecutor
    {
        public const string VersionCommand = "go version";
        public const string GraphCommand = "go mod graph";
        private const string InstallCommandFormat = "go get {0}";

        private readonly ICommandExecutor _commandExecutor;
        private readonly IGoModulesProxyBuilder _proxyBuilder;
        private readonly IScanArgumentsProvider _scanArgumentsProvider;

        public GoModulesCommandExecutor(ICommandExecutor commandExecutor, IGoModulesProxyBuilder proxyBuilder,
            IScanArgumentsProvider scanArgumentsProvider)
        {
            _commandExecutor = commandExecutor;
            _proxyBuilder = proxyBuilder;
            _scanArgumentsProvider = scanArgumentsProvider;
        }

        /// <summary>
        /// Only success matters here; the version text itself is not read.
        /// </summary>
        public Task<bool> IsInstalled() =>
            _commandExecutor.IsCommandSuccessfullyExecuted(new CommandRequest(VersionCommand));

        /// <summary>
        /// The raw graph output is returned for the caller to parse.
        /// </summary>
        public Task<CommandResult> GenerateGraph(string workdir) =>
            _commandExecutor.ExecuteCommand(new CommandRequest(workdir, GraphCommand, GetProxies()));

        /// <summary>
        /// The module path and version come from the scanned go.mod, so they reach the shell as one
        /// quoted word.
        /// </summary>
        public Task<CommandResult> InstallDependency(string workdir, string name, string version) =>
            _commandExecutor.ExecuteCommand(new CommandRequest(workdir,
                string.Format(InstallCommandFormat, PathUtil.SanitizeFilePath($"{name}@{version}")), GetProxies()));

        /// <summary>
        /// With no scan arguments the ?. yields null proxies. When IsNullOrEmpty holds, null is
        /// returned and the command gets no proxy variables; otherwise the builder turns the
        /// proxies into the variable map.
        /// </summary>
        private IDictionary<string, string> GetProxies()
        {
            var proxies = _scanArgumentsProvider.GetScanArguments()?.Proxies;
            return proxies.IsNullOrEmpty() ? null : _proxyBuilder.GetProxy(proxies);
        }
    }
}
