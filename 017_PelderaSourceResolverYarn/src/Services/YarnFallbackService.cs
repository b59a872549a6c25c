/*
 * Reinstalls a yarn project's dependencies one package at a time. ApplyFallbackSystem reads the
 * root manifest and any workspace manifests, then clears the yarn cache. It empties the
 * dependencies and devDependencies objects in every manifest on disk. It then runs one add command
 * per entry taken from the original text, first for the root and then for each workspace. The
 * registry is chosen once: if yarn reports a registry and a HEAD request to it does not return OK,
 * every add is pointed at the default yarn registry. The original contents are written back in a
 * finally block.
 */
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.CommandExecution;
using Peldera.SourceResolver.Infrastructure;
using Peldera.SourceResolver.Infrastructure.FileSystem;
using Peldera.SourceResolver.Infrastructure.HttpRequests;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.PackageManagersDomain.Services;
using RestSharp;
using System.Net;
using System.Text.RegularExpressions;
using IRestClient = Peldera.SourceResolver.Infrastructure.HttpRequests.IRestClient;

namespace Peldera.SourceResolver.Yarn.Services
{
    public sealed class YarnFallbackService : IYarnFallbackService
    {
        /// <summary>
        /// Matches the key and its object up to the first closing brace, so it only fits objects
        /// with no nested braces. Regex.Replace replaces every match in the file. For example,
        /// "dependencies": { "a": "1.0" } is matched whole.
        /// </summary>
        private const string DependenciesRegex = @"""dependencies""\s*:\s*{[^}]*}";
        private const string DevDependenciesRegex = @"""devDependencies""\s*:\s*{[^}]*}";


        /// <summary>
        /// --non-interactive stops yarn from prompting, and --ignore-scripts keeps package
        /// lifecycle scripts from running during each add.
        /// </summary>
        private const string AddCommandParameter = "add --non-interactive --ignore-scripts";

        /// <summary>
        /// This set is checked against dependency names and versions. The version is wrapped in
        /// double quotes, and these characters could end or be expanded inside that quoting.
        /// </summary>
        private static readonly char[] QuotedArgumentUnsafeChars = { '"', '`', '$', '%', '\r', '\n' };
        /// <summary>
        /// Workspace names go into the command without quotes, so this set also rejects spaces,
        /// single quotes, command separators, redirections and parentheses.
        /// </summary>
        private static readonly char[] PlainArgumentUnsafeChars =
            { '"', '`', '$', '%', '\r', '\n', '\'', ';', '&', '|', '<', '>', '(', ')', '^', ' ' };

        private readonly IWorkspacesCollector _workspacesCollector;
        private readonly ICommandExecutor _commandExecutor;
        private readonly IJsonFileParser _jsonFileParser;
        private readonly IScanArguments _scanArguments;
        private readonly IExtendedLogger _logger;
        private readonly IFileSystem _fileSystem;
        private readonly IRestClient _restClient;

        public YarnFallbackService(ICommandExecutor commandExecutor, IWorkspacesCollector workspacesCollector,
            IScanArgumentsProvider scanArgumentsProvider, IJsonFileParser jsonFileParser, IExtendedLogger logger,
            IFileSystem fileSystem, IRestClient restClient
        )
        {
            _workspacesCollector = workspacesCollector;
            _commandExecutor = commandExecutor;
            _jsonFileParser = jsonFileParser;
            // The scan arguments are read once here, and ExecuteYarnCommand uses this snapshot on
            // every call.
            _scanArguments = scanArgumentsProvider.GetScanArguments();
            _fileSystem = fileSystem;
            _logger = logger;
            _restClient = restClient;
        }

        public async Task ApplyFallbackSystem(string packageJsonFilePath, bool ignoreDevDependencies = false)
        {
            var workingDirectory = Path.GetDirectoryName(packageJsonFilePath);
            // Path.GetDirectoryName gives an empty string for a bare name such as "package.json".
            // The "." makes every yarn command run in the current directory instead.
            workingDirectory = string.IsNullOrEmpty(workingDirectory) ? "." : workingDirectory;
            var originalFileContent = await _fileSystem.ReadFileAsync(packageJsonFilePath);
            // Maps each workspace manifest path to its original text. The same map drives
            // cleaning, installing and restoring.
            var workspacesFiles = _workspacesCollector.CollectWorkspacesFiles(workingDirectory, originalFileContent);
            try
            {
                await CleanYarnCache(workingDirectory);
                CleanDependencies(packageJsonFilePath, originalFileContent, workspacesFiles);
            
                string registryInUse = await GetRegistryInUse(workingDirectory);
                // An empty registry means the config lookup failed, so yarn keeps its own setting.
                // Only a reported registry that fails the HEAD check switches to the default. For
                // example, a reported registry that answers 503 makes this true.
                bool useDefaultRegistry = !string.IsNullOrEmpty(registryInUse) && RegistryIsUnreachable(registryInUse);
                
                // The dependency list comes from originalFileContent, so it is read as it was
                // before CleanDependencies emptied the file on disk.
                await InstallMainFileDependencies(workingDirectory, originalFileContent, ignoreDevDependencies, useDefaultRegistry);
                await InstallWorkspacesFilesDependencies(workingDirectory, workspacesFiles, ignoreDevDependencies, useDefaultRegistry);
            }
            finally
            {
                // Runs even when an install throws, so the manifests are always put back to their
                // original text.
                RestoreFiles(packageJsonFilePath, originalFileContent, workspacesFiles);
            }
        }

        private async Task CleanYarnCache(string workingDirectory)
        {
            var commandResult = await _commandExecutor.ExecuteCommand(new CommandRequest(workingDirectory, "yarn cache clean"));
            // A failed cache clean is only logged, and the fallback carries on.
            if (commandResult.ExitCode != 0)
            {
                _logger.Info("Failed to clean yarn cache.");
            }
        }

        private void CleanDependencies(string packageJsonFilePath, string originalFileContent, Dictionary<string, string> workspacesFiles)
        {
            CleanPackageDependencies(packageJsonFilePath, originalFileContent);
            foreach (var (filePath, fileContent) in workspacesFiles)
            {
                CleanPackageDependencies(filePath, fileContent);
            }
        }
        
        private void RestoreFiles(string packageJsonFilePath, string originalFileContent, Dictionary<string, string> workspacesFiles)
        {
            // Null or empty original content is not written back.
            if (!string.IsNullOrEmpty(originalFileContent))
            {
                _fileSystem.WriteFile(packageJsonFilePath, originalFileContent);
            }
            foreach (var (filePath, fileContent) in workspacesFiles)
            {
                if (!string.IsNullOrEmpty(fileContent))
                {
                    _fileSystem.WriteFile(filePath, fileContent);
                }
            }
        }

        private async Task InstallMainFileDependencies(string workingDirectory, string fileContent, bool ignoreDevDependencies, bool useDefaultRegistry)
        {
            // Empty content yields a default DTO. Null dependency maps are then ignored by
            // InstallDependencies.
            var jsonManifest = ParsePackageJsonFile(fileContent);

            await InstallDependencies(workingDirectory, jsonManifest.Dependencies, useDefaultRegistry);
            if (!ignoreDevDependencies)
            {
                await InstallDependencies(workingDirectory, jsonManifest.DevDependencies, useDefaultRegistry, true);
            }
        }

        private async Task InstallWorkspacesFilesDependencies(string workingDirectory,
            Dictionary<string, string> workspacesFiles, bool ignoreDevDependencies, bool useDefaultRegistry)
        {
            foreach (var (filePath, fileContent) in workspacesFiles)
            {
                var jsonManifest = ParsePackageJsonFile(fileContent);
                // The manifest's name field becomes the target of the yarn workspace command.
                var workspace = jsonManifest.Name;
                await InstallWorkspaceDependencies(workingDirectory, workspace, jsonManifest.Dependencies, useDefaultRegistry);
                if (!ignoreDevDependencies)
                {
                    await InstallWorkspaceDependencies(workingDirectory, workspace, jsonManifest.DevDependencies, useDefaultRegistry, true);
                }
            }
        }

        private async Task InstallDependencies(string workingDirectory, Dictionary<string, string> dependencies, bool useDefaultRegistry, bool isDev = false)
        {
            if (dependencies == null)
            {
                return;
            }

            const string YarnDefaultRegistry = "https://registry.yarnpkg.com";
            // -W lets yarn add packages at the root of a workspace project.
            const string installCommand = "yarn " + AddCommandParameter + " -W"; 
            string finalCommandString = isDev ? installCommand + " --dev" : installCommand;
            if (useDefaultRegistry == true)
            {
                finalCommandString += $" --registry {YarnDefaultRegistry}";
            }

            foreach (var (dependencyName, dependencyVersion) in dependencies)
            {
                if (ContainsUnsafeChars(dependencyName, QuotedArgumentUnsafeChars) ||
                    ContainsUnsafeChars(dependencyVersion, QuotedArgumentUnsafeChars))
                {
                    _logger.Warning("Skipped yarn dependency with unsupported characters in its name or version.");
                    continue;
                }

                // Each dependency is installed on its own, so one failed add is logged and the
                // rest still run.
                var commandResult = await ExecuteYarnCommand(workingDirectory, finalCommandString, dependencyName, dependencyVersion);
                if (commandResult.ExitCode != 0)
                {
                    _logger.Warning(
                        $"Failed to install yarn dependency. Dependency name: {dependencyName}; Dependency version: {dependencyVersion}");
                }
            }
        }

        private async Task InstallWorkspaceDependencies(string workingDirectory, string workspace, Dictionary<string, string> dependencies, bool useDefaultRegistry, bool isDev = false)
        {
            if (dependencies == null)
            {
                return;
            }

            // A workspace with a rejected name has none of its dependencies installed.
            if (ContainsUnsafeChars(workspace, PlainArgumentUnsafeChars))
            {
                _logger.Warning("Skipped yarn workspace with unsupported characters in its name.");
                return;
            }

            const string YarnDefaultRegistry = "https://registry.yarnpkg.com";
            // For example, the workspace "web" gives "yarn workspace web add --non-interactive
            // --ignore-scripts".
            string installCommand = $"yarn workspace {workspace} {AddCommandParameter}"; 
            string finalCommandString = isDev ? installCommand + " --dev" : installCommand;

            if (useDefaultRegistry == true)
            {
                finalCommandString += $" --registry {YarnDefaultRegistry}";
            }

            foreach (var (dependencyName, dependencyVersion) in dependencies)
            {
                if (ContainsUnsafeChars(dependencyName, QuotedArgumentUnsafeChars) ||
                    ContainsUnsafeChars(dependencyVersion, QuotedArgumentUnsafeChars))
                {
                    _logger.Warning("Skipped yarn dependency with unsupported characters in its name or version.");
                    continue;
                }

                var commandResult = await ExecuteYarnCommand(workingDirectory, finalCommandString, dependencyName, dependencyVersion);
                if (commandResult.ExitCode != 0)
                {
                    _logger.Warning(
                        $"Failed to install yarn dependency. Dependency name: {dependencyName}; Dependency version: {dependencyVersion}");
                }
            }
        }

        private static bool ContainsUnsafeChars(string value, char[] unsafeChars)
        {
            // Null or empty values are not rejected. An empty version produces name@"".
            return !string.IsNullOrEmpty(value) && value.IndexOfAny(unsafeChars) >= 0;
        }

        private Task<CommandResult> ExecuteYarnCommand(string workingDirectory, string installCommand, string dependencyName,
            string dependencyVersion)
        {
            // When no extra Yarn arguments are configured, TryGetValue leaves additionalArguments
            // at its default, which interpolates as nothing. This leaves a double space, as in
            // "yarn add ... -W  lodash@\"^4.17.0\"".
            _scanArguments.AdditionalScanArguments.TryGetValue(DependencyType.Yarn, out var additionalArguments);
            var commandString =
                $"{installCommand} {additionalArguments} {dependencyName}@\"{dependencyVersion}\"";
            _logger.Info($"Executing `{commandString}` in workingDirectory={workingDirectory}");
            var commandRequest = new CommandRequest(workingDirectory, commandString);
            return _commandExecutor.ExecuteCommand(commandRequest);
        }

        private PackageJsonDto ParsePackageJsonFile(string fileContent)
        {
            // Avoids handing empty text to the parser.
            if (string.IsNullOrEmpty(fileContent))
            {
                return new PackageJsonDto();
            }
          
            return _jsonFileParser.ParseString<PackageJsonDto>(fileContent);
        }

        private void CleanPackageDependencies(string packageJsonFilePath, string fileContent)
        {
            // Both objects are replaced in turn with empty objects. A manifest without these keys
            // passes through unchanged.
            fileContent = ReplaceJsonObject(DependenciesRegex, fileContent, @"""dependencies"": {}");
            fileContent = ReplaceJsonObject(DevDependenciesRegex, fileContent, @"""devDependencies"": {}");
            _logger.Info($"Cleaned dependencies partially as fallback on file '{packageJsonFilePath}'");
            // The file is written even when no pattern matched. RestoreFiles later writes the
            // original text back.
            _fileSystem.WriteFile(packageJsonFilePath, fileContent);
        }

        private string ReplaceJsonObject(string pattern, string fileContent, string replacement)
        { 
            if (!string.IsNullOrEmpty(fileContent))
            { 
                fileContent = Regex.Replace(fileContent, pattern, replacement);
            }
            return fileContent;
        }

        private async Task<string> GetRegistryInUse(string dirPath)
        {
            CommandResult result = await _commandExecutor.ExecuteCommand(new CommandRequest(
                dirPath, "yarn config get registry"));

            if (result.ExitCode == 0)
            {
                // The lowercased output is used as the URL for the HEAD request in
                // RegistryIsUnreachable.
                return result.Output.ToLower();
            }

            _logger.Warning($"Failed to execute Yarn command `yarn config get registry` in dirPath={dirPath}");
            return string.Empty;
        }

        private bool RegistryIsUnreachable(string url)
        {
            // Any status other than 200 counts as unreachable, so a redirect or a 404 also
            // switches installs to the default registry.
            var request = new RestRequest(url, Method.HEAD);
            try
            {
                IRestResponse response = _restClient.Execute(request);
                return response.StatusCode != HttpStatusCode.OK;
            }
            catch (WebException)
            {
                // Only WebException is treated as unreachable. Other exceptions propagate out of
                // ApplyFallbackSystem after its finally block restores the files.
                return true;
            }
           
        }
    }
}
