/*
 * Resolves an sbt project's dependencies by editing its build setup for the duration of the run,
 * running sbt to write dot dependency graphs, and parsing those graphs into rows.
 * ResolveDependencies saves the current .sbtopts and project/plugins.sbt, appends the dependency
 * graph plugin, and rewrites .sbtopts to force Ivy and add proxy options. It then runs the compile
 * and test graph commands and restores both files in a finally block. The graph paths reported by
 * the compile run lead to compile and test dot files, which are parsed, compared to flag test-only
 * rows as development dependencies, and deleted. Failed runs become exceptions, and artifactory
 * access errors are recognised by regex.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Peldera.Infra;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.CommandExecution;
using Peldera.SourceResolver.Infrastructure;
using Peldera.SourceResolver.Infrastructure.FileSystem;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.Exceptions;
using Peldera.SourceResolver.PackageManagersDomain.Models;
using Peldera.SourceResolver.PackageManagersDomain.Services;
using Peldera.SourceResolver.Sbt.Models;
using Peldera.SourceResolver.Sbt.Proxy;

namespace Peldera.SourceResolver.Sbt.Services
{
    public sealed class SbtService : ISbtService
    {
        private readonly ICommandExecutor _commandExecutor;
        private readonly IScanArguments _scanArguments;
        private readonly IFileSystem _fileSystem;
        private readonly ISbtProxyBuilder _proxyBuilder;
        private const string SbtVersionCommand = "sbt --script-version";
        private const string SbtDependenciesCommand = "sbt \"dependencyDot\"";
        private const string SbtDependenciesTestCommand = "sbt \"test:dependencyDot\"";
        /// <summary>
        /// Any module not found line in the output makes a run fail even when sbt exits with code
        /// 0.
        /// </summary>
        private const string ModuleNotFoundRegex = @"module\s*not\s*found:\s*(?<dep>[^\n]*)";
        private const string PrivateArtifactoryWindowsTimeoutErrorRegex = @"Connection timed out: connect\)\)? while downloading \s*([^\n\r]*)";
        private const string PrivateArtifactoryLinuxTimeoutErrorRegex = @"Connection\stimed\sout\)\)?\swhile\sdownloading\s*([^\[]*)";
        private const string PrivateArtifactoryConnectionRefusedErrorRegex = @"Connection\srefused\)\)?\swhile\sdownloading\s*([^\[]*)";
        /// <summary>
        /// Captures the path written after "Wrote dependency graph to", stopping at the first
        /// apostrophe.
        /// </summary>
        private const string DotFileRegex = @"\[info\] Wrote dependency graph to \'*(?<dot>[^\']*)";
        private const string PrivateArtifactoryUsingIvy = @"(""Private\sRepository"".*)";
        private static IExtendedLogger Logger { get; } = Peldera.Logging.Logger.LogManager.GetCurrentClassLogger();
        public DependencyType DependencyType => DependencyType.Sbt;

        /// <summary>
        /// The parameterless overload always throws, since the check needs a directory to run sbt
        /// in.
        /// </summary>
        public Task<bool> IsInstalled()
        {
            throw new NotImplementedException("Please enter projectDirectory argument");
        }

        public Task<bool> IsInstalled(string projectDir)
        {
            // True when sbt --script-version succeeds in the given directory.
            return _commandExecutor.IsCommandSuccessfullyExecuted(new CommandRequest(projectDir, SbtVersionCommand));
        }

        /// <summary>
        /// TryMatchRegex checks these patterns in this order and the first match wins. Timeouts
        /// therefore take precedence over refused connections and over the Private Repository line.
        /// </summary>
        private readonly string[] _regexPatterns =
        {
            PrivateArtifactoryWindowsTimeoutErrorRegex,
            PrivateArtifactoryLinuxTimeoutErrorRegex,
            PrivateArtifactoryConnectionRefusedErrorRegex,
            PrivateArtifactoryUsingIvy
        };

        public SbtService(
            ICommandExecutor commandExecutor,
            IScanArgumentsProvider scanArgumentsProvider,
            IFileSystem fileSystem,
            ISbtProxyBuilder proxyBuilder)
        {
            _commandExecutor = commandExecutor;
            // Scan arguments are read once here and reused for every resolution made by this
            // instance.
            _scanArguments = scanArgumentsProvider.GetScanArguments();
            _fileSystem = fileSystem;
            _proxyBuilder = proxyBuilder;
        }

        public async Task<IEnumerable<DependencyServiceResolutionResult<SbtTextTreeRow>>> ResolveDependencies(string fullFilePath)
        {
            // A missing entry leaves the extra parameters null, which adds nothing after the space
            // when the command is concatenated.
            _scanArguments.AdditionalScanArguments.TryGetValue(DependencyType.Sbt, out string sbtAdditionalParameters);

            string dirPath = Path.GetDirectoryName(fullFilePath) ?? string.Empty;
            string sbtOptsFile = Path.Combine(dirPath, ".sbtopts");
            string pluginsFile = Path.Combine(dirPath, "project", "plugins.sbt");

            // The original contents are captured before any edit so that the finally block can put
            // them back. A null or empty content means the file is deleted on restore instead.
            string contentSbtOpts = await _fileSystem.ReadFileAsync(sbtOptsFile);
            string pluginsContent = await _fileSystem.ReadFileAsync(pluginsFile);

            string proxyParameters = _proxyBuilder.GetProxy(_scanArguments.Proxies);

            IEnumerable<string> dotFilesPath;
            try
            {
                this.AddDependencyGraphPlugin(pluginsFile);

                this.CreateFileSbtOpts(sbtOptsFile, contentSbtOpts, proxyParameters);

                string sbtDependenciesCommandOutput = await this.ExecuteCommand(dirPath, SbtDependenciesCommand, sbtAdditionalParameters);

                // This run's output is not scanned. Only the compile run supplies dot file paths,
                // and the test graph is later read from beside each compile graph.
                await this.ExecuteCommand(dirPath, SbtDependenciesTestCommand, sbtAdditionalParameters);

                dotFilesPath = GetDotFiles(sbtDependenciesCommandOutput);
            }
            finally
            {
                this.RestorePreviousContent(sbtOptsFile, contentSbtOpts);
                this.RestorePreviousContent(pluginsFile, pluginsContent);
            }

            // Parsing happens after the build files are restored. The dot files stay on disk until
            // GenerateSbtTextTree deletes them.
            return await GenerateSbtTextTree(dotFilesPath);
        }

        private async Task<string> ExecuteCommand(string dirPath, string sbtCommand, string additionalParameters)
        {
            string command = sbtCommand + " " + additionalParameters;
            CommandResult processOutput = await _commandExecutor.ExecuteCommand(new CommandRequest(dirPath, command));
            // A zero exit code is not enough, because output mentioning an unresolved module also
            // fails the run.
            if (processOutput.ExitCode != 0 || HasUnresolvedDependencies(processOutput.Output))
            {
                throw ParseInstallDependenciesError(processOutput, dirPath, sbtCommand);
            }
            return processOutput.Output;
        }

        private bool HasUnresolvedDependencies(string output) => Regex.Match(output, ModuleNotFoundRegex, RegexOptions.IgnoreCase | RegexOptions.Multiline).Success;

        /// <summary>
        /// Returns an empty list when the output names no graph file.
        /// </summary>
        private static IEnumerable<string> GetDotFiles(string text)
        {
            List<string> dotFilesFound = new List<string>();
            MatchCollection matches = Regex.Matches(text, DotFileRegex);
            if (matches.Count < 1)
                return dotFilesFound;
            
            dotFilesFound = matches.Select(match => match.Groups["dot"].Value).ToList();

            return dotFilesFound;
        }

        /// <summary>
        /// Produces one result per reported graph location. Only the test scope result is added,
        /// after its rows that are missing from the compile result are flagged as development
        /// dependencies.
        /// </summary>
        private async Task<IEnumerable<DependencyServiceResolutionResult<SbtTextTreeRow>>> GenerateSbtTextTree(IEnumerable<string> dotFilesPaths)
        {
            List<DependencyServiceResolutionResult<SbtTextTreeRow>> result = new List<DependencyServiceResolutionResult<SbtTextTreeRow>>();
            foreach (string dotFilePath in dotFilesPaths)
            {
                string directoryPath = Path.GetDirectoryName(dotFilePath) ?? string.Empty;
                string dependenciesCompile = Path.Combine(directoryPath, "dependencies-compile.dot");
                string dependenciesTest = Path.Combine(directoryPath, "dependencies-test.dot");
                // Both graph files are deleted even when reading or parsing throws. The exception
                // still propagates and ends the loop.
                try
                {
                    string compileOutputFile = await _fileSystem.ReadFileAsync(dependenciesCompile);
                    string testOutputFile = await _fileSystem.ReadFileAsync(dependenciesTest);

                    var processedResultCompile = SbtTextTreeRow.Parse(compileOutputFile);
                    var processedResultTest = SbtTextTreeRow.Parse(testOutputFile);

                    this.SetDevDependencies(processedResultTest.Dependencies, processedResultCompile.Dependencies);

                    result.Add(processedResultTest);
                }
                finally
                {
                    this.DeleteFile(dependenciesCompile);
                    this.DeleteFile(dependenciesTest);
                }
            }

            return result;
        }

        /// <summary>
        /// A test row counts as development only when no compile row has the same organization,
        /// name and version. Each test row scans the whole compile list.
        /// </summary>
        private void SetDevDependencies(IEnumerable<SbtTextTreeRow> testDependencies, IEnumerable<SbtTextTreeRow> compileDependencies)
        {

            foreach (var dependency in testDependencies)
            {
                if (!compileDependencies.Any(elem => elem.Compare(dependency)))
                    dependency.SetAsDevDependency();
            }
        }

        /// <summary>
        /// Writes the saved text back, or deletes the file when nothing was saved, which also
        /// removes files this service created.
        /// </summary>
        private void RestorePreviousContent(string fileName, string previousContent)
        {
            if (string.IsNullOrEmpty(previousContent))
            {
                this.DeleteFile(fileName);
                return;
            }

            this._fileSystem.WriteFile(fileName, previousContent);
        }

        private void CreateFileSbtOpts(string fileName,string contentSbtOpts, string proxiesParameters)
        {
            string sbtOpts = contentSbtOpts;
            // File.CreateText creates or truncates the file, so from here on the previous content
            // exists only in contentSbtOpts.
            StreamWriter sw = File.CreateText(fileName);
            // When disabled Ivy or Coursier is configured, those two flags are flipped and the
            // rest of the content is kept. An empty file gets both flags written. Non-empty
            // content without either flag is not written back here; the caller's restore puts it
            // back afterwards.
            if (sbtOpts.Contains("Dsbt.ivy=false") || sbtOpts.Contains("Dsbt.coursier=true"))
            {
                sbtOpts = sbtOpts.Replace("-Dsbt.ivy=false", "-Dsbt.ivy=true");
                sbtOpts = sbtOpts.Replace("-Dsbt.coursier=true", "-Dsbt.coursier=false");
                sw.Write(sbtOpts);
            }
            else if (string.IsNullOrEmpty(contentSbtOpts))
            {
                sw.WriteLine("-Dsbt.ivy=true");
                sw.WriteLine("-Dsbt.coursier=false");
            }
            if (!proxiesParameters.IsNullOrEmpty())
                sw.WriteLine(proxiesParameters.Replace(" ", "\n"));

            sw.Close();
        }

        private void AddDependencyGraphPlugin(string pluginsFilePath)
        {
            FileInfo plugins = new FileInfo(pluginsFilePath);
            if (!plugins.Exists)
                plugins.Directory?.Create();
            // Appends rather than replaces, and the leading newline starts a fresh line.
            // AppendAllText creates the file when it is missing, once the project directory has
            // been ensured above.
            File.AppendAllText(plugins.FullName, Environment.NewLine + @"addSbtPlugin(""net.virtual-void"" % ""sbt-dependency-graph"" % ""0.10.0-RC1"")");
        }

        private void DeleteFile(string filePath)
        {
            try
            {
                // Errors are logged and swallowed, so cleanup inside finally blocks cannot replace
                // an earlier exception.
                File.Delete(filePath);
            }
            catch (Exception e)
            {
                Logger.Error($"Failed to delete the file {filePath} due to an error", e);
            }
        }

        /// <summary>
        /// Without an artifactory pattern match, a generic install failure is returned. Otherwise
        /// each capture of the first group becomes a "Can't access artifactory" line appended to
        /// the message.
        /// </summary>
        private Exception ParseInstallDependenciesError(CommandResult processOutput, string dirPath, string command)
        {
            string exceptionMessage = $"Failed to compile sbt at {dirPath}";
            Maybe<Match> matches = this.TryMatchRegex(processOutput.Output);
            if (!matches.HasValue) return new InstallDependenciesFailureException(exceptionMessage, ResolvingModuleType.Sbt, command, processOutput.Error, processOutput.Output);

            IEnumerable<string> missingMod = matches.Value.Groups[1].Captures.Select(x => $"Can't access artifactory: {x.Value.Trim()}.");
            return new PrivateArtifactoryInaccessibleException($"{exceptionMessage} {Environment.NewLine} {string.Join(Environment.NewLine, missingMod)}", ResolvingModuleType.Sbt, command, processOutput.Error, processOutput.Output);
        }

        private Maybe<Match> TryMatchRegex(string text)
        {
            foreach (string pattern in _regexPatterns)
            {
                Match matches = Regex.Match(text, pattern);
                if (matches.Success)
                    return Maybe<Match>.Set(matches);
            }
            return Maybe<Match>.None;
        }
    }
}
