/*
 * Builds and runs the Gradle dependencies task for a whole project or for one module. It picks the
 * gradle or wrapper executable and converts the wrapper's line endings. It then assembles the
 * command from fixed flags, proxy arguments and extra scan parameters. When the wrapper is used,
 * it decides whether JAVA_HOME must point to a Java 8 install and runs a chain of wrapper
 * --version checks with download-URL fallbacks. Only then is the task executed through
 * IGradleCommandExecutor. The environment map computed for Java goes to both the wrapper checks
 * and the final run, so it must be built before either.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Peldera.Infra;
using Peldera.SourceResolver.CommandExecution;
using Peldera.SourceResolver.Gradle.Models;
using Peldera.SourceResolver.Gradle.PreRequisiteChecker;
using Peldera.SourceResolver.Gradle.Proxy;
using Peldera.SourceResolver.Infrastructure;
using Peldera.SourceResolver.Infrastructure.FileSystem;
using Peldera.SourceResolver.Infrastructure.HttpRequests;
using Peldera.SourceResolver.Infrastructure.PermissionsManagement;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.Infrastructure.ScanConfiguration;
using Peldera.SourceResolver.Infrastructure.UserContextConfiguration;
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.Exceptions;
using Peldera.SourceResolver.PackageManagersDomain.Models;

namespace Peldera.SourceResolver.Gradle.Services
{
    public sealed class GradleService : IGradleService
    {
        private readonly IGradleCommandExecutor _gradleCommandExecutor;
        private readonly IPermissionsManager _permissionsManager;
        private readonly IUserContext _userContext;
        private readonly IScanArguments _scanArguments;
        private readonly IGradlePreRequisiteCheckerFactory _preRequisitesFactory;
        private readonly IGradleProxyBuilder _proxyBuilder;
        private readonly IFileSystem _fileSystem;
        private readonly ISourceResolverConfiguration _sourceResolverConfiguration;

        public GradleService(
            IGradleCommandExecutor gradleCommandExecutor,
            IPermissionsManager permissionsManager,
            IUserContextProvider userContextProvider,
            IScanArgumentsProvider scanArgumentsProvider,
            ISourceResolverConfiguration sourceResolverConfiguration,
            IGradleProxyBuilder proxyBuilder,
            IFileSystem fileSystem,
            IGradlePreRequisiteCheckerFactory preRequisitesFactory = null)
        {
            _gradleCommandExecutor = gradleCommandExecutor;
            _permissionsManager = permissionsManager;
            _userContext = userContextProvider.GetUserContext();
            _scanArguments = scanArgumentsProvider.GetScanArguments();
            _sourceResolverConfiguration = sourceResolverConfiguration;
            // A null factory falls back to the default GradlePreRequisiteCheckerFactory.
            _preRequisitesFactory = preRequisitesFactory ?? new GradlePreRequisiteCheckerFactory();
            _proxyBuilder = proxyBuilder;
            _fileSystem = fileSystem;
        }

        public Task<bool> IsInstalled(string workingDirectory, bool useWrapper)
        {
            return _gradleCommandExecutor.IsGradleInstalled(workingDirectory, useWrapper);
        }

        public Task<DependencyServiceResolutionResult<IGradleTextTreeRow>> ResolveDependencies(
            string workingDirectory,
            bool ignoreFailedDependencies,
            bool useWrapper = false)
        {
            Ensure.NotNullOrWhitespace(nameof(workingDirectory), workingDirectory);
            return ResolveDependencies(workingDirectory, useWrapper, "dependencies", ignoreFailedDependencies);
        }

        public Task<DependencyServiceResolutionResult<IGradleTextTreeRow>> ResolveModuleDependencies(
            string workingDirectory,
            string moduleName,
            bool ignoreFailedDependencies,
            bool useWrapper = false)
        {
            Ensure.NotNullOrWhitespace(nameof(workingDirectory), workingDirectory);
            Ensure.NotNullOrWhitespace(nameof(moduleName), moduleName);

            // Prefixing the module name, e.g. app gives app:dependencies, runs the task for that
            // subproject only.
            return ResolveDependencies(workingDirectory, useWrapper, $"{moduleName}:dependencies", ignoreFailedDependencies);
        }

        private async Task<DependencyServiceResolutionResult<IGradleTextTreeRow>> ResolveDependencies(
            string workingDirectory,
            bool useWrapper,
            string dependenciesTaskName,
            bool ignoreFailedDependencies)
        {
            string executionModule = GradleUtils.GetGradleExecutionModule(useWrapper);

            // When the key is absent the string stays null, which interpolates as empty text in
            // the command.
            _scanArguments.AdditionalScanArguments.TryGetValue(DependencyType.GradleGraph, out string gradleAdditionalParameters);
            string gradleArguments = GetGradleArguments();
            // Line endings are fixed only for a script named gradlew or gradlew.sh; other modules
            // run as they are.
            if (executionModule.EndsWith("gradlew") || executionModule.EndsWith("gradlew.sh"))
            {
                await FixSource(workingDirectory, executionModule);
            }

            string proxyString = _proxyBuilder.GetProxy(_scanArguments.Proxies);
            // With no proxy and no extras this yields "<module> dependencies -q --no-daemon
            // -Dorg.gradle.jvmargs=-Xmx1g" plus trailing spaces, which the executor trims.
            string dependencyTreeRunCommand = $"{executionModule} {dependenciesTaskName} {gradleArguments} {proxyString} {gradleAdditionalParameters}";

            // Computed before the wrapper check, so the check and the dependency run share the
            // same JAVA_HOME override.
            var envVars = await GetJavaEnvironmentForWrapperVersion(workingDirectory, useWrapper);

            // Verify that the pre-requisites for executing gradle are reached.
            await EnsureGradleWrapperIsInstalled(workingDirectory, useWrapper, envVars);

            return await _gradleCommandExecutor.RunGradleDependenciesCommand(
                workingDirectory,
                dependencyTreeRunCommand,
                ignoreFailedDependencies,
                envVars);
        }

        private string GetGradleArguments()
        {
            // The 1 GB heap cap is added only when partial results are not requested; Trim drops
            // the trailing space when the cap is left out.
            string gradleArguments = $"-q --no-daemon {(_scanArguments.ShouldResolvePartialResults ? string.Empty : "-Dorg.gradle.jvmargs=-Xmx1g")}".Trim();
            if (_sourceResolverConfiguration.DisablePackageManagersProxy)
            {
                return gradleArguments + " " + Constants.GradleIgnoreProxyFlags;
            }

            // We disable gradle daemon since we are running a single execution and this avoids staying alive forever to consume memory
            return gradleArguments;
        }

        private async Task FixSource(string workDir, string executionModule)
        {
            string gradlewPath = Path.Combine(workDir, executionModule);
            // A missing script is skipped without error.
            if (!File.Exists(gradlewPath))
            {
                return;
            }

            string gradlewContent = await _fileSystem.ReadFileAsync(gradlewPath);
            // CRLF becomes LF so the shell script can run on Linux; the file is rewritten only
            // when the content changed.
            string fixedGradlewFileContent = gradlewContent.Replace("\r\n", "\n");
            if (gradlewContent != fixedGradlewFileContent)
            {
                // Gradlew should be valid with EOLF to run on linux
                await _fileSystem.WriteFileAsync(gradlewPath, fixedGradlewFileContent);
            }
        }

        private async Task<IDictionary<string, string>> GetJavaEnvironmentForWrapperVersion(string baseDirectory, bool useWrapper)
        {
            var envVars = new Dictionary<string, string>();
            if (!useWrapper)
            {
                // Without the wrapper no versions are evaluated and the map stays empty, so the
                // process's own JAVA_HOME applies.
                return envVars;
            }

            int gradleVersion = GradleWrapperUtil.EvaluateGradleVersionInUse(baseDirectory);
            string currentJavaHome = Environment.GetEnvironmentVariable(Constants.JavaHomeVarName);
            // The Java version is read by running java -version, using JAVA_HOME when set; the
            // Gradle version comes from GradleWrapperUtil.
            string gradleWrapperCommandToEvaluateJavaVersion = GenerateJavaVersionCommand(currentJavaHome);

            int currentJavaVersion = await _gradleCommandExecutor.EvaluateJavaVersionInUse(
                baseDirectory, gradleWrapperCommandToEvaluateJavaVersion);

            // Since we need java 8 explicitly for gradle wrappers lower than v5,
            // the JAVA_HOME_8 env variable will be used.
            if (gradleVersion >= Constants.MinGradleVersionForJavaAbove8 || currentJavaVersion <= Constants.Java8Version)
            {
                // No override is needed when the wrapper is recent enough or the current Java is
                // at most Constants.Java8Version. An older wrapper running on a newer Java falls
                // through and gets the Java 8 home.
                return envVars;
            }

            UpdateJavaHomeEnvVar(envVars);
            return envVars;
        }

        private static string GenerateJavaVersionCommand(string currentJavaHome)
        {
            // Uses JAVA_HOME/bin when it is set, otherwise a bare java name. On Windows the result
            // is quoted so paths with spaces, such as C:\Program Files\Java\bin\java.exe, stay one
            // argument.
            string commandToEvaluateJavaVersion = OperatingSystem.IsWindows() ? "java.exe" : "java";
            if (currentJavaHome != null)
            {
                commandToEvaluateJavaVersion = Path.Combine(currentJavaHome, "bin", commandToEvaluateJavaVersion);
            }

            if (OperatingSystem.IsWindows())
            {
                commandToEvaluateJavaVersion = '\"' + commandToEvaluateJavaVersion + '\"';
            }

            return commandToEvaluateJavaVersion + " -version";
        }

        private static void UpdateJavaHomeEnvVar(IDictionary<string, string> envVars)
        {
            string java8Home = Environment.GetEnvironmentVariable(Constants.Java8HomeVarName);

            // JAVA_HOME_8 wasn't set or the directory that it refers to was not found.
            if (string.IsNullOrWhiteSpace(java8Home) || !Directory.Exists(java8Home))
            {
                // Resolution stops here rather than running an old wrapper on an unsupported Java.
                throw new PrerequisiteException(
                    $"The Java 8 home path specified by the JAVA_HOME_8 environment variable is not valid: {java8Home}",
                    ResolvingModuleType.Gradle);
            }

            // Only the override map changes; the process environment is left as it is.
            envVars[Constants.JavaHomeVarName] = java8Home;
        }

        private async Task EnsureGradleWrapperIsInstalled(string workingDirectory, bool useWrapper, IDictionary<string, string> environmentVariables)
        {
            if (!useWrapper)
            {
                return;
            }

            // Always uses the wrapper module, and makes it executable before the version checks
            // run it.
            string executionModule = GradleUtils.GetGradleExecutionModule(true);
            await _permissionsManager.MakeFileExecutable(Path.Combine(workingDirectory, Path.GetFileName(executionModule ?? string.Empty)), _userContext);
            string command = $"{executionModule} --version";
            // All three steps run the same --version command. A first failure applies
            // SwitchGradleDownloadUrl with a null version, and a second applies it with the
            // GRADLE_VERSION variable. The third step fails on any non-zero exit, which makes the
            // checker throw. The first two count only download-type failures, so any other error
            // ends the chain there without throwing.
            GradlePreRequisiteChecker gradlePrerequisiteChecking = new GradlePreRequisiteChecker(
                _preRequisitesFactory.Create(
                    command,
                    _gradleCommandExecutor.CheckWrapperVersion(workingDirectory, environmentVariables),
                    WrapperDownloadFail,
                    fallback: new GradleWrapperFallbacks.SwitchGradleDownloadUrl(workingDirectory, null)),
                _preRequisitesFactory.Create(
                    command,
                    _gradleCommandExecutor.CheckWrapperVersion(workingDirectory, environmentVariables),
                    WrapperDownloadFail,
                    fallback: new GradleWrapperFallbacks.SwitchGradleDownloadUrl(
                        workingDirectory,
                        Environment.GetEnvironmentVariable("GRADLE_VERSION"))),
                _preRequisitesFactory.Create(
                    command,
                    _gradleCommandExecutor.CheckWrapperVersion(workingDirectory, environmentVariables),
                    (output) => output.ExitCode != 0,
                    fallback: null));
            await gradlePrerequisiteChecking.Check();
        }

        private bool WrapperDownloadFail(CommandResult output)
        {
            // A run counts as a download failure only when it exits non-zero, partial results are
            // allowed, and stderr shows an empty zip, an unknown host or a missing file. Without
            // partial results the first step never fails, so the chain stops after it.
            return output.ExitCode != 0
                && _scanArguments.ShouldResolvePartialResults
                && (output.Error.Contains("ZipException: zip file is empty")
                    || output.Error.Contains("UnknownHostException")
                    || output.Error.Contains("FileNotFoundException"));
        }
    }
}
