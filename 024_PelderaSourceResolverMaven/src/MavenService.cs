/*
 * Resolves a project's Maven dependencies by running the Maven command line, which writes its
 * dependency tree to an output file that is then parsed into either a flat dependency list or a
 * tree-building service, depending on a scan argument. When proxies are configured, they are
 * merged into a Maven settings XML file before the run. That file is restored or deleted
 * afterwards, and the output file is deleted too. A non-zero exit code becomes an exception, with
 * a dedicated exception when the output names repositories that could not be reached.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Xml.Serialization;
using Castle.Core.Internal;
using Peldera.Infra;
using Peldera.SourceResolver.CommandExecution;
using Peldera.SourceResolver.Infrastructure;
using Peldera.SourceResolver.Infrastructure.Diagnostics;
using Peldera.SourceResolver.Infrastructure.FileSystem;
using Peldera.SourceResolver.Infrastructure.HttpRequests;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.Infrastructure.Utils;
using Peldera.SourceResolver.Maven.CommandExecutor;
using Peldera.SourceResolver.Maven.CommandGenerator;
using Peldera.SourceResolver.Maven.FileSystemProvider;
using Peldera.SourceResolver.Maven.Models;
using Peldera.SourceResolver.Maven.Proxy;
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.Exceptions;
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;
using Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;
using Peldera.SourceResolver.PackageManagersDomain.TextTreeParser;
using Peldera.Logging.Abstractions.Interfaces;

namespace Peldera.SourceResolver.Maven
{
    public sealed class MavenService : IMavenService
    {
        private readonly IMavenCommandExecutor _mavenCommandExecutor;
        private readonly IMavenCommandGenerator _mavenCommandGenerator;
        private readonly IMavenFileSystemProvider _mavenFileSystemProvider;
        private readonly IFileSystem _fileSystem;
        private readonly IMavenProxyBuilder _proxyBuilder;
        private readonly IScanArguments _scanArguments;
        private readonly IExtendedLogger _logger;
        /// <summary>
        /// Matches a single "Could not transfer artifact ... from/to X (Y):" message. Group 1 takes
        /// the text between "from/to " and the next " (", and group 2 takes the text inside the
        /// parentheses; ExtractUnresolvedRepositories pairs these two groups.
        /// </summary>
        private const string PrivateArtifactoryErrorRegex = @"Could not transfer artifact [^\(]*from/to ([^w]*) \((.*?)\):";

        public MavenService(IMavenCommandExecutor mavenCommandExecutor, IMavenCommandGenerator mavenCommandGenerator, IMavenFileSystemProvider mavenFileSystemProvider,
            IFileSystem fileSystem, IMavenProxyBuilder proxyBuilder, IScanArgumentsProvider scanArgumentsProvider, IExtendedLogger logger)
        {
            _mavenCommandExecutor = mavenCommandExecutor;
            _mavenCommandGenerator = mavenCommandGenerator;
            _mavenFileSystemProvider = mavenFileSystemProvider;
            _fileSystem = fileSystem;
            _proxyBuilder = proxyBuilder;
            // Scan arguments are fetched once here and reused by every call on this instance.
            _scanArguments = scanArgumentsProvider.GetScanArguments();
            _logger = logger;
        }

        /// <summary>
        /// Starts from a result marked Failure and returns it early with RunnerToolNotFound when
        /// Maven is absent. Otherwise it returns the converted parse result or rethrows the
        /// failure. When proxies are configured, the caller's pathSettingsFile is replaced by the
        /// options path or a default path under workingDirectory.
        /// </summary>
        public async Task<DependencyResolutionResult> TryResolveDependencies(IScanMetadataCollectionScope scope, MavenResolveOptions options,
            string workingDirectory, string relativeFilePath, string pathSettingsFile)
        {
            DependencyResolutionResult dependencyResolutionResult;
            // The same ShouldUseNewTreeStructure flag later picks the parse path in
            // DependencyResolutionResult, so the V1/V2 result type and the parsed data stay in
            // step.
            if (!_scanArguments.ShouldUseNewTreeStructure)
            {
                dependencyResolutionResult = new DependencyResolutionResultV1(null);
                dependencyResolutionResult.PackageManagerFile = relativeFilePath;
                dependencyResolutionResult.ResolvingModuleType = ResolvingModuleType.MavenCommandLine;
                dependencyResolutionResult.DependencyResolverStatus = DependencyResolverStatus.Failure;
            }
            else
            {
                dependencyResolutionResult = new DependencyResolutionResultV2(null, null);
                dependencyResolutionResult.PackageManagerFile = relativeFilePath;
                dependencyResolutionResult.ResolvingModuleType = ResolvingModuleType.MavenCommandLine;
                dependencyResolutionResult.DependencyResolverStatus = DependencyResolverStatus.Failure;
            }

            var mavenInstalled = await _mavenCommandExecutor.IsMavenInstalled();
            
            if (!mavenInstalled)
            {
                dependencyResolutionResult.DependencyResolverStatus = DependencyResolverStatus.RunnerToolNotFound;
                return dependencyResolutionResult;
            }

            // Stays empty when no settings file exists. RestoreSettingsXmlFile reads empty as
            // "delete the file" rather than "rewrite it".
            var originalSettingsFileContent = string.Empty;
            var hasProxies = !_scanArguments.Proxies.IsNullOrEmpty();
            if (hasProxies)
            {
                pathSettingsFile = options.ConfigFileFullPath.IsNullOrEmpty()
                    ? Path.Combine(workingDirectory, Constants.ConfigurationFileName)
                    : options.ConfigFileFullPath;

                // The existing content is captured before HandleProxies overwrites the file, so it
                // can be put back after the run.
                if (_fileSystem.FileExists(pathSettingsFile))
                {
                    originalSettingsFileContent = await _fileSystem.ReadFileAsync(pathSettingsFile);
                }

                var mavenXmlProxies = _proxyBuilder.GetProxy(_scanArguments.Proxies);
                HandleProxies(pathSettingsFile, originalSettingsFileContent, mavenXmlProxies);
            }

            // When no build-time arguments are configured, additionalScanArguments keeps its
            // default value and is passed on as is.
            _scanArguments.AdditionalScanArguments.TryGetValue(DependencyType.BuildTime, out var additionalScanArguments);
            var outputFilePath = _mavenFileSystemProvider.GetOutputFile(workingDirectory);
            // The output path goes into the command so that Maven writes the tree there;
            // DependencyResolutionResult reads that file back after a zero exit code.
            var command = _mavenCommandGenerator.BuildArgs(pathSettingsFile, additionalScanArguments, outputFilePath);
            // Using blocks dispose in reverse order, so the settings file is restored first and
            // the output file is deleted second. Both run whether the block returns or throws.
            using (new Disposable(() =>
            {
                if (File.Exists(outputFilePath))
                {
                    File.Delete(outputFilePath);
                }
            }, _logger))
            using (new Disposable(() =>
            {
                // hasProxies is captured, so the settings file is only restored or deleted when
                // this call changed it.
                if (hasProxies)
                {
                    RestoreSettingsXmlFile(pathSettingsFile, originalSettingsFileContent);
                }
            }, _logger))
            {
                try
                {
                    // A non-zero exit code does not throw here; DependencyResolutionResult checks
                    // it and throws the parsed error.
                    var output = await _mavenCommandExecutor.InvokeCliService(workingDirectory, command, null);
                    return MavenResolution.ConvertMavenResultsToDependencyResolutionResult(
                        DependencyResolutionResult(command, output, outputFilePath, relativeFilePath, scope), dependencyResolutionResult);
                }

                catch (PackageManagerException ex)
                {
                    // PackageManagerException carries its own status, such as the
                    // private-repository or install failure built by
                    // ParseDependencyTreeCommandError. The bare throw keeps the original stack.
                    ex.Log(_logger);
                    dependencyResolutionResult.DependencyResolverStatus = ex.Status;
                    dependencyResolutionResult.Message = $"Maven package manager failed - {ex.Message}";
                    throw;
                }
                catch (Exception ex)
                {
                    _logger.Error("MavenDependencyResolver failed.", ex);
                    dependencyResolutionResult.DependencyResolverStatus = DependencyResolverStatus.Failure;
                    dependencyResolutionResult.Message = $"MavenDependencyResolver failed - {ex.Message}";
                    throw;
                }
            }
        }


        private static void HandleProxies(string pathSettingsFile, string originalSettingsFileContent, IEnumerable<Models.Proxy> xmlProxies)
        {
            // An empty or missing original file gets a fresh settings document holding only the
            // proxies; otherwise the proxies are appended to the parsed original.
            var settings =  originalSettingsFileContent.IsNullOrEmpty() ? CreateSettingsXml(xmlProxies) : AppendProxyToSettingsXml(originalSettingsFileContent, xmlProxies);
            WriteSettingsXmlFile(pathSettingsFile, settings);
        }

        /// <summary>
        /// Any deserialization error, such as a root element or namespace that does not match
        /// Settings, falls back to a document with only the proxies. The original text is still put
        /// back by RestoreSettingsXmlFile after the run.
        /// </summary>
        private static Settings AppendProxyToSettingsXml(string originalFileSettingsContent, IEnumerable<Models.Proxy> proxies)
        {
            Settings mavenSettingsXml;
            try
            {
                var xmlSerializer = new XmlSerializer(typeof(Settings));
                mavenSettingsXml = (Settings)xmlSerializer.Deserialize(new StringReader(originalFileSettingsContent)) ?? CreateSettingsXml(proxies);

                // Files without a proxies section deserialize with these members null, so both
                // levels are created before the proxies are added.
                mavenSettingsXml.Proxies = mavenSettingsXml.Proxies ?? new Proxies();
                mavenSettingsXml.Proxies.Proxy = mavenSettingsXml.Proxies.Proxy ?? new List<Models.Proxy>();
                foreach (var proxyXml in proxies)
                {
                    mavenSettingsXml.Proxies.Proxy.Add(proxyXml);
                }
            }
            catch (Exception)
            {
                mavenSettingsXml = CreateSettingsXml(proxies);
            }

            return mavenSettingsXml;
        }

        private static Settings CreateSettingsXml(IEnumerable<Models.Proxy> proxies)
        {
            var mavenSettingsXml = new Settings() {Proxies = new Proxies()};

            mavenSettingsXml.Proxies.Proxy = new List<Models.Proxy>();

            foreach (var proxyXml in proxies)
            {
                mavenSettingsXml.Proxies.Proxy.Add(proxyXml);
            }

            return mavenSettingsXml;
        }

        /// <summary>
        /// StreamWriter truncates an existing file, so the written document fully replaces the
        /// previous content until the restore step runs.
        /// </summary>
        private static void WriteSettingsXmlFile(string pathSettingsFile, Settings mavenSettingsXml)
        {
            var xmlSerializer = new XmlSerializer(typeof(Settings));
            var writer = new StreamWriter(pathSettingsFile);
            xmlSerializer.Serialize(writer, mavenSettingsXml);
            writer.Close();
        }

        private void RestoreSettingsXmlFile(string pathSettingsFile, string originalFileSettingsContent)
        {
            // An empty original means the file was created by this run or was already empty, so it
            // is removed instead of being rewritten.
            if (string.IsNullOrEmpty(originalFileSettingsContent))
            {
                _fileSystem.DeleteFile(pathSettingsFile);
                return;
            }

            Ensure.NotNullOrEmpty(nameof(pathSettingsFile), pathSettingsFile);
            // File.CreateText overwrites the settings file with the exact original text, undoing
            // the serialized version.
            using var fileWriter = File.CreateText(pathSettingsFile);
            fileWriter.Write(originalFileSettingsContent);
            fileWriter.Close();
        }

        /// <summary>
        /// Turns the finished Maven run into a MavenDependencyServiceResolutionResult. Only one of
        /// Dependencies and DependencyResolutionService carries the tree, chosen by the new-tree
        /// flag.
        /// </summary>
        private MavenDependencyServiceResolutionResult DependencyResolutionResult(string command, CommandResult output, string outputFilePath, string manifestFileRelativePath,
            IScanMetadataCollectionScope diagnosticsScope)
        {
            // Any non-zero exit code aborts before the output file is read, since Maven may not
            // have written it.
            if (output.ExitCode != 0)
            {
                _logger.Debug($"Maven dependency resolution step has failed with exit code {output.ExitCode}");
                throw ParseDependencyTreeCommandError(command, output.Output, output.Error, diagnosticsScope);
            }

            var dependencyTree = File.ReadAllText(outputFilePath);
            _logger.Debug($"Dependency tree: {dependencyTree}");

            var mavenTreeRows = MavenTextTreeRow.Parse(dependencyTree);

            IReadOnlyCollection<ResolvedDependency> dependencyTreeV1 = null;
            IDependencyResolutionService dependencyResolutionService = null;
            if (_scanArguments.ShouldUseNewTreeStructure)
            {
                dependencyResolutionService = new DependencyResolutionService();
                // The service is reset and tagged with the manifest path and module type before
                // the V2 resolver fills it from the parsed rows.
                dependencyResolutionService.ResetDependencyResolution();
                dependencyResolutionService.SetPackageManagerFile(manifestFileRelativePath);
                dependencyResolutionService.SetResolvingModuleType(ResolvingModuleType.MavenCommandLine);
                TextTreeDependencyResolverV2<MavenTextTreeRow>.ResolveTreeDependencies(mavenTreeRows, dependencyResolutionService);
            }
            else
            {
                dependencyTreeV1 = TextTreeDependencyResolver<MavenTextTreeRow>.ResolveTreeDependencies(mavenTreeRows);
            }

            var mavenDependencyResolutionResult = new MavenDependencyServiceResolutionResult
            {
                Dependencies = dependencyTreeV1 ?? new List<ResolvedDependency>(),
                ManifestFileRelativePath = manifestFileRelativePath,
                DependencyResolutionService = dependencyResolutionService
            };

            _logger.Debug($"Resolved {mavenDependencyResolutionResult.GetDependencyCount()} dependencies");

            return mavenDependencyResolutionResult;
        }

        /// <summary>
        /// Returns the exception rather than throwing it, so the caller's throw statement sets the
        /// stack. It also records a diagnostic value that says which kind of failure happened.
        /// </summary>
        private static Exception ParseDependencyTreeCommandError(string command, string processOutput, string processError,
            IScanMetadataCollectionScope diagnosticsScope)
        {
            var result = Regex.Match(processOutput, PrivateArtifactoryErrorRegex);
            // Output with no transfer-failure message is treated as a general install failure
            // carrying both process streams.
            if (!result.Success)
            {
                diagnosticsScope.AddDiagnosticStringValue("CommandResult_Failure", "Dependency installation failure");
                return new InstallDependenciesFailureException($"Failed to resolve", ResolvingModuleType.MavenCommandLine, command, processError, processOutput);
            }

            diagnosticsScope.AddDiagnosticStringValue("privateRepository_Failure", "Private repositories");

            var unresolvedRepositoryMessages = ExtractUnresolvedRepositories(result);

            return new PrivateArtifactoryInaccessibleException($"Failed to resolve {Environment.NewLine} " + string.Join(Environment.NewLine, unresolvedRepositoryMessages), ResolvingModuleType.MavenCommandLine, command, processError, processOutput);
        }

        /// <summary>
        /// Skips group 0, the whole match, and zips the captures of groups 1 and 2. For "...from/to
        /// myrepo (R):" this yields "Repository 'myrepo' not found at R". Since Regex.Match returns
        /// one match, this gives one message.
        /// </summary>
        private static IEnumerable<string> ExtractUnresolvedRepositories(Match result)
        {
            var captures = result.Groups.Cast<Group>().Skip(1).Select(x => x.Captures);
            return captures.ElementAt(0).Zip(captures.ElementAt(1), (x, y) => new { group1 = x, group2 = y })
                .Select(x => string.Format("Repository '{0}' not found at {1}", x.group1, x.group2));
        }
    }
}
