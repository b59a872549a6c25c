/*
 * Produces the secure sandbox variant, where the package manager containers go into a manifest
 * separate from the source resolver sandbox and both mount the same persistent volume claim.
 * CreateSandboxTemplate fills the embedded sandbox template and leaves its package manager, code
 * artifact and node scheduling sections empty. CreatePackageManagersTemplate writes the package
 * managers into their own manifest. Both names include the internal execution id, so each scan
 * gets its own resources, and both reuse the base class helpers for timeouts, environment
 * variables and cert-manager sections. In the Development environment, package manager containers
 * request zero CPU and memory.
 */
#nullable enable

using System.IO.Abstractions;
using System.Text;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.CommandExecution.Abstractions;
using Peldera.SourceResolver.CommandExecution.Container;
using Peldera.SourceResolver.CommandExecution.Container.ContainerManagement;
using Peldera.SourceResolver.CommandExecution.ExecutionEnvironments;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.Infrastructure.ScanConfiguration;
using Peldera.SourceResolver.Infrastructure.Utils;

namespace Peldera.SourceResolver.SandboxManagement.Kubernetes;

/// <summary>
/// Reports SecureSandbox as true and overrides CreatePackageManagersTemplate, so it supports a
/// separate package manager manifest, unlike the base default.
/// </summary>
public sealed class SecureTemplateManager : KubernetesTemplateManagerBase
{
    public SecureTemplateManager(ISourceResolverConfiguration sourceResolverConfiguration,
        IExecutionEnvironmentDataProvider executionEnvironmentDataProvider, ICancellationTokenProvider cancellationTokenProvider,
        IEnvironmentConfiguration environmentConfiguration, IKubernetesConfiguration kubernetesConfiguration,
        IContainerConfig containerConfig, IContainerNameFactory containerNameFactory,
        IScanArgumentsProvider scanArgumentsProvider, IFileSystem fileSystem, IExtendedLogger logger)
    : base(sourceResolverConfiguration, executionEnvironmentDataProvider, cancellationTokenProvider,
        environmentConfiguration, kubernetesConfiguration, containerConfig, containerNameFactory, scanArgumentsProvider, fileSystem, logger)
    {
    }

    /// <summary>
    /// Includes the execution id, so each scan gets its own name; CreatePackageManagersTemplate
    /// returns this same value.
    /// </summary>
    public override string PackageManagersContainerName => ContainerInitializer.ReleaseName + "pkg-mngrs-" + ScanArguments.InternalExecutionId;

    public override bool SecureSandbox => true;

    public override async Task<string> CreateSandboxTemplate(IEnumerable<ExecutionEnvironment> executionEnvironments,
        string templateFilePath, string parameters)
    {
        try
        {
            StringBuilder template = await ReadTemplateAsync("Resources.sandboxTemplate.yaml");

            // StringBuilder.Replace edits the builder in place and returns it, so template,
            // sandboxTemplate and the later variables all refer to one builder. Package managers,
            // code artifact secret and node scheduling are cleared because this template does not
            // carry them.
            StringBuilder sandboxTemplate = template.Replace("{PackageManagers}", string.Empty)
                .Replace("{CodeArtifactSecret}", string.Empty)
                .Replace("{SharedVolumes}", CreateSharedVolumes())
                .Replace("{SharedVolumeName}", KubernetesConfiguration.SharedVolumeClaimName)
                .Replace("{NodeScheduling}", string.Empty);
            // Holds the configuration properties plus SERVICENAME, as built by
            // CreateEnvironmentVariablesSection.
            string environmentVariables = CreateEnvironmentVariablesSection();

            StringBuilder environmentWithVariables = sandboxTemplate.Replace("{EnvironmentVariables}", environmentVariables);
            // Scan timeout plus five minutes; a 1800-second scan writes 2100.
            int scanTimeout = ScanTimeout();

            // Pod or Node names cannot be created unless they start with some alphabetical letter
            string podName = ContainerInitializer.ReleaseName + "sr-sbox-" + ScanArguments.InternalExecutionId;

            // The termination grace period comes from SandboxShutdownDelayInSeconds, and
            // {CertManager} gets the pod-level volume, or nothing when cert-manager is disabled.
            StringBuilder sandboxTemplateWithAllReplacements = environmentWithVariables.Replace("{PodName}", podName)
                .Replace("{InternalExecutionId}", ScanArguments.InternalExecutionId)
                .Replace("{MainContainerName}", MainContainerName)
                .Replace("{ImagePullSecrets}", ImagePullSecrets)
                .Replace("{ScanTimeoutInSeconds}", scanTimeout.ToString())
                .Replace("{TerminationGracePeriodSeconds}", SourceResolverConfiguration.SandboxShutdownDelayInSeconds.ToString())
                .Replace("{SandboxParameters}", parameters)
                .Replace("{Namespace}", ContainerInitializer.Namespace)
                .Replace("{ContainerImage}", ContainerInitializer.Image)
                .Replace("{ServiceAccount}", ContainerInitializer.ServiceAccount)
                .Replace("{ServiceAccountName}", ContainerInitializer.ServiceAccountName)
                .Replace("{CertManager}", CreateCertManagerVolumeSection());


            FileSystem.FileInfo.New(templateFilePath).Directory?.Create();
            string templateContent = sandboxTemplateWithAllReplacements.ToString();
            // The full manifest is logged at debug level before it is written.
            Logger.Debug($"Using secure sandbox template {templateContent}");
            await FileSystem.File.WriteAllTextAsync(templateFilePath, templateContent, ScanCancellationToken.ScanCombinedCancellationToken);

            // Returns the same pod name that was written into the template.
            return podName;
        }
        catch (Exception e)
        {
            Logger.Error("Failed to create secure sandbox template.", e);
            throw;
        }
    }

    /// <summary>
    /// Builds the package manager manifest from the given environments, giving each container its
    /// per-scan name and no code artifact variables, and returns PackageManagersContainerName.
    /// </summary>
    public override async Task<string> CreatePackageManagersTemplate(IEnumerable<ExecutionEnvironment> executionEnvironments, string templateFilePath)
    {
        try
        {
            StringBuilder packageManagersTemplate = await ReadTemplateAsync("Resources.packageManagersTemplate.yaml");
            int timeout = ScanTimeout();
            string packageManagers = await CreatePackageManagersSection(executionEnvironments,
                env => CreatePackageManagerContainer(env, codeArtifactEnvironmentVariables: string.Empty));

            packageManagersTemplate = packageManagersTemplate.Replace("{PackageManagers}", packageManagers);
            packageManagersTemplate = packageManagersTemplate.Replace("{PackageManagersName}", PackageManagersContainerName);
            // Mounts the same shared volume claim as the sandbox template, so both manifests
            // reference one volume.
            packageManagersTemplate = packageManagersTemplate.Replace("{SharedVolumes}", CreateSharedVolumes());
            packageManagersTemplate = packageManagersTemplate.Replace("{SharedVolumeName}", KubernetesConfiguration.SharedVolumeClaimName);
            packageManagersTemplate = packageManagersTemplate.Replace("{InternalExecutionId}", ScanArguments.InternalExecutionId);
            packageManagersTemplate = packageManagersTemplate.Replace("{ScanTimeoutInSeconds}", timeout.ToString());
            packageManagersTemplate = packageManagersTemplate.Replace("{TerminationGracePeriodSeconds}", SourceResolverConfiguration.SandboxShutdownDelayInSeconds.ToString());
            // Uses the package managers namespace from ContainerConfig, not the
            // ContainerInitializer.Namespace used for the sandbox pod.
            packageManagersTemplate = packageManagersTemplate.Replace("{PackageManagersNamespace}", ContainerConfig.PackageManagersNamespace);
            packageManagersTemplate = packageManagersTemplate.Replace("{ServiceAccount}", ContainerInitializer.ServiceAccount);
            packageManagersTemplate = packageManagersTemplate.Replace("{ServiceAccountName}", ContainerInitializer.ServiceAccountName);
            packageManagersTemplate = packageManagersTemplate.Replace("{ImagePullSecrets}", ImagePullSecrets);
            packageManagersTemplate = packageManagersTemplate.Replace("{CertManager}", CreateCertManagerVolumeSection());

            FileSystem.FileInfo.New(templateFilePath).Directory?.Create();
            string templateContent = packageManagersTemplate.ToString();
            Logger.Debug($"Using secure package managers template {templateContent}");
            await FileSystem.File.WriteAllTextAsync(templateFilePath, templateContent, ScanCancellationToken.ScanCombinedCancellationToken);
        }
        catch (Exception e)
        {
            Logger.Error("Failed to create secure package managers template.", e);
            throw;
        }

        // Reached only when the try block completes, since every failure is logged and rethrown.
        return PackageManagersContainerName;
    }

    /// <summary>
    /// Returns a volume entry that refers to the configured persistent volume claim by name, with
    /// its final line break trimmed.
    /// </summary>
    private string CreateSharedVolumes()
    {
        StringBuilder stringBuilder = new StringBuilder();
        stringBuilder.AppendIndentString($"- name: {KubernetesConfiguration.SharedVolumeClaimName}", 0);
        stringBuilder.AppendIndentString("persistentVolumeClaim:", 10);
        stringBuilder.AppendIndentString($"claimName: {KubernetesConfiguration.SharedVolumeClaimName}", 12);
        return stringBuilder.ToString().TrimEnd();
    }

    /// <summary>
    /// When ASPNETCORE_ENVIRONMENT is exactly Development, package manager containers request "0"
    /// memory and CPU; any other value, or an unset variable, uses the environment's own requests.
    /// </summary>
    protected override (string memoryRequest, string cpuRequest) ResourceRequests(ExecutionEnvironment executionEnvironment)
    {
        bool isDev = Environment.GetEnvironmentVariable("ASPNETCORE_ENVIRONMENT") == "Development";

        if (isDev)
            return ("0", "0");
        else
            return base.ResourceRequests(executionEnvironment);
    }
}
