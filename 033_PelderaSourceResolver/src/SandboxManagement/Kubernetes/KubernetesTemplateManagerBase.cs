/*
 * Builds Kubernetes YAML manifests for the source resolver sandbox. It loads embedded template
 * resources and fills their {Placeholder} tokens with values from configuration, scan arguments
 * and the execution environments. Subclasses implement CreateSandboxTemplate and choose the
 * container names. The shared helpers here produce indented YAML fragments for package manager
 * containers, cert-manager mounts and volumes, and environment variables. Each public entry point
 * writes its finished text to the given path after creating the parent directory, and returns the
 * name of the pod or deployment it describes; the scan cancellation token from the constructor is
 * passed to every template read and file write.
 */
#nullable enable

using System.IO.Abstractions;
using System.Reflection;
using System.Text;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.CommandExecution.Abstractions;
using Peldera.SourceResolver.CommandExecution.Container;
using Peldera.SourceResolver.CommandExecution.Container.ContainerManagement;
using Peldera.SourceResolver.CommandExecution.ExecutionEnvironments;
using Peldera.SourceResolver.CommandExecution.ExecutionEnvironments.Gradle;
using Peldera.SourceResolver.CommandExecution.ExecutionEnvironments.Maven;
using Peldera.SourceResolver.Infrastructure;
using Peldera.SourceResolver.Infrastructure.EmbeddedResources;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.Infrastructure.ScanConfiguration;
using Peldera.SourceResolver.Infrastructure.Utils;

namespace Peldera.SourceResolver.SandboxManagement.Kubernetes;

/// <summary>
/// Implements ITemplateManager. Derived classes supply the sandbox template and may override the
/// package manager template, the resource requests and the pull failure message.
/// </summary>
public abstract class KubernetesTemplateManagerBase : ITemplateManager
{
    /// <summary>
    /// Minutes that ScanTimeout adds on top of the scan timeout.
    /// </summary>
    private const int JobTimeoutIncrement = 5;
    /// <summary>
    /// Seconds used when the scan arguments carry a timeout of zero.
    /// </summary>
    private const int DefaultTimeout = 8100;

    private readonly IContainerNameFactory _containerNameFactory;
    private readonly IExecutionEnvironmentDataProvider _executionEnvironmentDataProvider;
    private readonly IEnvironmentConfiguration _environmentConfiguration;

    protected readonly ISourceResolverConfiguration SourceResolverConfiguration;
    protected readonly IKubernetesConfiguration KubernetesConfiguration;
    protected readonly IContainerConfig ContainerConfig;
    protected readonly CancellationTokenContext ScanCancellationToken;
    protected readonly IScanArguments ScanArguments;
    /// <summary>
    /// Holds either an empty string or a ready YAML line for the {ImagePullSecrets} placeholder,
    /// built once in the constructor.
    /// </summary>
    protected readonly string ImagePullSecrets;
    protected readonly IExtendedLogger Logger;
    protected readonly IFileSystem FileSystem;

    public string MainContainerName => "source-resolver";
    public abstract string PackageManagersContainerName { get; }
    public abstract bool SecureSandbox { get; }

    public abstract Task<string> CreateSandboxTemplate(IEnumerable<ExecutionEnvironment> executionEnvironments,
        string templateFilePath, string parameters);

    protected KubernetesTemplateManagerBase(ISourceResolverConfiguration sourceResolverConfiguration,
        IExecutionEnvironmentDataProvider executionEnvironmentDataProvider, ICancellationTokenProvider cancellationTokenProvider,
        IEnvironmentConfiguration environmentConfiguration, IKubernetesConfiguration kubernetesConfiguration,
        IContainerConfig containerConfig, IContainerNameFactory containerNameFactory,
        IScanArgumentsProvider scanArgumentsProvider, IFileSystem fileSystem, IExtendedLogger logger)
    {
        string imagePullSecrets = kubernetesConfiguration.ImagePullSecret;
        // The configured secret name is trimmed and wrapped in a flow-style list, so " my-secret "
        // becomes imagePullSecrets: [ {name: my-secret} ]; the doubled braces in the interpolated
        // string emit literal braces.
        ImagePullSecrets = string.IsNullOrEmpty(imagePullSecrets) ? string.Empty : $"imagePullSecrets: [ {{name: {imagePullSecrets.Trim()}}} ]";
        // Scan arguments and the cancellation token are fetched once here and reused by every
        // template this instance builds.
        ScanCancellationToken = cancellationTokenProvider.GetScanCancellationToken();

        SourceResolverConfiguration = sourceResolverConfiguration;
        _executionEnvironmentDataProvider = executionEnvironmentDataProvider;
        ScanArguments = scanArgumentsProvider.GetScanArguments();
        _environmentConfiguration = environmentConfiguration;
        KubernetesConfiguration = kubernetesConfiguration;
        ContainerConfig = containerConfig;
        _containerNameFactory = containerNameFactory;
        FileSystem = fileSystem;
        Logger = logger;
    }

    /// <summary>
    /// This default is for managers that put package manager containers inside the sandbox
    /// template; calling it throws, so only subclasses that override it support a separate package
    /// manager manifest.
    /// </summary>
    public virtual Task<string> CreatePackageManagersTemplate(IEnumerable<ExecutionEnvironment> executionEnvironments, string templateFilePath)
    {
        throw new NotImplementedException("Package managers are included in the main sandbox template");
    }

    /// <summary>
    /// Writes a manifest holding one long-running container per package manager image and returns
    /// its deployment name, which does not include the execution id.
    /// </summary>
    public async Task<string> CreatePullImagesTemplate(string templateFilePath)
    {
        try
        {
            StringBuilder pullPackageManagersTemplate = await ReadTemplateAsync("Resources.pullPackageManagersTemplate.yaml");

            // Starts from every defined ExecutionEnvironment and drops Default and those with
            // AllocateEnvironment false. In a FedRAMP environment it keeps only those flagged
            // IsAllowedInFedRamp, and entries with the same string form are kept once.
            IEnumerable<ExecutionEnvironment> executionEnvironments = Enumeration.GetAll<ExecutionEnvironment>()
                .Where(env => env != ExecutionEnvironment.Default && env.AllocateEnvironment)
                .Where(exe => !SourceResolverConfiguration.IsFedrampEnvironment || exe.IsAllowedInFedRamp)
                .DistinctBy(x => x.ToString());

            string packageManagers = await CreatePackageManagersSection(executionEnvironments, async env =>
            {
                // The sleep time "infinity" keeps each container running instead of exiting right
                // after it starts.
                return await CreatePackageManagerPull(env, "infinity");
            });

            string deploymentName = ContainerInitializer.ReleaseName + "pkg-mngrs";
            pullPackageManagersTemplate = pullPackageManagersTemplate.Replace("{Namespace}", ContainerInitializer.Namespace);
            pullPackageManagersTemplate = pullPackageManagersTemplate.Replace("{PodName}", deploymentName);
            pullPackageManagersTemplate = pullPackageManagersTemplate.Replace("{ServiceAccount}", ContainerInitializer.ServiceAccount);
            pullPackageManagersTemplate = pullPackageManagersTemplate.Replace("{ServiceAccountName}", ContainerInitializer.ServiceAccountName);
            // With dependency resolution disabled the replica count is 0, so the deployment is
            // written but runs no pods; otherwise it uses the configured minimum node count.
            int replicas = SourceResolverConfiguration.IsDependencyResolutionEnabled ? KubernetesConfiguration.MinimumNodes : 0;
            pullPackageManagersTemplate = pullPackageManagersTemplate.Replace("{Replicas}", replicas.ToString());
            pullPackageManagersTemplate = pullPackageManagersTemplate.Replace("{PackageManagers}", packageManagers);
            pullPackageManagersTemplate = pullPackageManagersTemplate.Replace("{ImagePullSecrets}", ImagePullSecrets);

            FileSystem.FileInfo.New(templateFilePath).Directory?.Create();
            await FileSystem.File.WriteAllTextAsync(templateFilePath, pullPackageManagersTemplate.ToString(), ScanCancellationToken.ScanCombinedCancellationToken);

            return deploymentName;
        }
        catch (Exception e)
        {
            // The failure is logged with a message that subclasses can override, then rethrown
            // unchanged.
            Logger.Error(PullImagesTemplateFailureMessage, e, null);
            throw;
        }
    }

    protected virtual string PullImagesTemplateFailureMessage => "Failed to create pull images template.";

    /// <summary>
    /// Returns the scan timeout in seconds plus a five-minute margin: a timeout of 0 gives 8100 +
    /// 300 = 8400, and 3600 gives 3900.
    /// </summary>
    protected int ScanTimeout()
    {
        TimeSpan timeSpan = TimeSpan.FromSeconds(ScanArguments.ScanTimeoutInSeconds == 0
            ? DefaultTimeout
            : ScanArguments.ScanTimeoutInSeconds);

        timeSpan = timeSpan.Add(TimeSpan.FromMinutes(JobTimeoutIncrement));

        return (int)timeSpan.TotalSeconds;
    }


    /// <summary>
    /// Joins one YAML fragment per environment, awaiting the factory for each in turn so the output
    /// keeps the input order; with no environments it returns just a line break.
    /// </summary>
    protected async Task<string> CreatePackageManagersSection(IEnumerable<ExecutionEnvironment> executionEnvironments, Func<ExecutionEnvironment, Task<string>> factory)
    {
        StringBuilder packageManagers = new StringBuilder();
        // The leading empty line starts the first container on its own line after the placeholder;
        // each fragment is then appended with an indent of 8.
        packageManagers.AppendLine(string.Empty);

        foreach (ExecutionEnvironment executionEnvironment in executionEnvironments)
        {
            string containerData = await factory(executionEnvironment);
            packageManagers.AppendIndentString(containerData, 8);
        }

        return packageManagers.ToString();
    }

    /// <summary>
    /// Fills the pull container template; the container name here comes from the environment alone,
    /// while CreatePackageManagerContainer also passes the internal execution id.
    /// </summary>
    private async Task<string> CreatePackageManagerPull(ExecutionEnvironment executionEnvironment, string sleepTime)
    {
        StringBuilder template = await ReadTemplateAsync("Resources.packageManagerPull.yaml");
        string containerName = _containerNameFactory.GetContainerName(executionEnvironment);
        string containerImage = _executionEnvironmentDataProvider.GetPackageManagerImage(executionEnvironment);

        return template.Replace("{ContainerImage}", containerImage)
            .Replace("{ContainerName}", containerName)
            .Replace("{SleepTime}", sleepTime)
            .ToString();
    }

    /// <summary>
    /// Builds one package manager container fragment with resource requests, memory limit, image
    /// and per-scan name. The code artifact, JAVA_TOOL_OPTIONS and CA certificate mount entries may
    /// each be empty strings.
    /// </summary>
    protected async Task<string> CreatePackageManagerContainer(ExecutionEnvironment executionEnvironment, string codeArtifactEnvironmentVariables)
    {
        StringBuilder template = await ReadTemplateAsync("Resources.packageManagerContainer.yaml");
        string containerName = _containerNameFactory.GetContainerName(executionEnvironment, string.Empty, ScanArguments.InternalExecutionId);
        string containerImage = _executionEnvironmentDataProvider.GetPackageManagerImage(executionEnvironment);
        (string memoryRequest, string cpuRequest) = ResourceRequests(executionEnvironment);

        StringBuilder packageManager = template.Replace("{MemoryRequest}", memoryRequest)
            .Replace("{CpuRequest}", cpuRequest)
            .Replace("{MemoryLimit}", executionEnvironment.GetMemoryLimit())
            .Replace("{ContainerImage}", containerImage)
            .Replace("{ContainerName}", containerName).Replace("{InternalExecutionId}", ScanArguments.InternalExecutionId)
            .Replace("{CodeArtifactEnvironmentVariables}", codeArtifactEnvironmentVariables)
            .Replace("{JavaToolOptionsEnvironmentVariables}", CreateJavaToolOptionsEnvironmentVariables(executionEnvironment));

        string certManager = GetCertManagerVolumeMount(executionEnvironment);

        return packageManager.Replace("{CertManager}", certManager).ToString();
    }

    /// <summary>
    /// Virtual so a subclass can change the requests; CreatePackageManagerContainer always takes
    /// the memory limit from the environment itself.
    /// </summary>
    protected virtual (string memoryRequest, string cpuRequest) ResourceRequests(ExecutionEnvironment executionEnvironment)
    {
        return (executionEnvironment.GetMemoryRequest(), executionEnvironment.GetCpuRequest());
    }

    private string CreateJavaToolOptionsEnvironmentVariables(ExecutionEnvironment executionEnvironment)
    {
        // Only Maven and the Gradle JDK 8, 11, 17, 21 and 25 environments get JAVA_TOOL_OPTIONS,
        // and only when cert-manager is enabled; otherwise the placeholder is replaced by an empty
        // string.
        bool isSupportedExecutionEnvironment = executionEnvironment is CommandExecution.ExecutionEnvironments.Maven.Maven or GradleJdk8 or GradleJdk11 or GradleJdk17 or GradleJdk21 or GradleJdk25;

        if (!isSupportedExecutionEnvironment || !ContainerConfig.CertManagerEnabled)
        {
            return string.Empty;
        }

        StringBuilder stringBuilder = new StringBuilder();
        stringBuilder.AppendIndentString("- name: JAVA_TOOL_OPTIONS", 0);
        // The trust store path joins ContainerConfig's Java mount path and Java certificate name,
        // and the value also sets a module path.
        stringBuilder.AppendIndentString($"value: \"--module-path=/usr/local/lib/java/bc-fips-2.1/modules -Djavax.net.ssl.trustStore={ContainerConfig.CertManagerJavaMountPath}/{ContainerConfig.CertManagerJavaCertName}\"", 6);
        return stringBuilder.ToString();
    }

    /// <summary>
    /// Returns the pod-level ca-certificates volume for the {CertManager} placeholder, or an empty
    /// string when cert-manager is disabled.
    /// </summary>
    protected string CreateCertManagerVolumeSection()
    {
        if (!ContainerConfig.CertManagerEnabled)
        {
            return string.Empty;
        }

        return CreateCertManagerVolume();
    }

    /// <summary>
    /// Returns the container's ca-certificates volume mount. It returns an empty string when
    /// cert-manager is disabled or the environment has no CA certificate, and logs both empty cases
    /// at debug level.
    /// </summary>
    private string GetCertManagerVolumeMount(ExecutionEnvironment executionEnvironment)
    {
        if (!ContainerConfig.CertManagerEnabled)
        {
            Logger.Debug("CertManager is disabled");
            return string.Empty;
        }

        Certificate certificate = _executionEnvironmentDataProvider.GetCaCertificate(executionEnvironment);
        
        if (certificate == Certificate.Empty)
        {
            Logger.Debug($"CertManager is not configured for {executionEnvironment.Key}");
            return string.Empty;
        }

        StringBuilder stringBuilder = new StringBuilder();
        stringBuilder.AppendIndentString("- name: ca-certificates", 0);
        // Together with subPath, this mounts only the one certificate file at MountPath/CertName
        // rather than the whole volume.
        stringBuilder.AppendIndentString($"mountPath: {certificate.MountPath}/{certificate.CertName}", 6);
        stringBuilder.AppendIndentString($"subPath: {certificate.CertName}", 6);
        stringBuilder.AppendIndentString("readOnly: true", 6);
        return stringBuilder.ToString();
    }

    /// <summary>
    /// Declares the ca-certificates volume from the configured config map with two items, OpenSSL
    /// and Java, each mapping a key to its file name; optional: false makes the pod depend on the
    /// config map existing.
    /// </summary>
    private string CreateCertManagerVolume()
    {
        StringBuilder stringBuilder = new StringBuilder();
        stringBuilder.AppendIndentString("- name: ca-certificates", 0);
        stringBuilder.AppendIndentString("configMap:", 10);
        stringBuilder.AppendIndentString($"name: {ContainerConfig.CertManagerConfigMapName}", 12);
        stringBuilder.AppendIndentString("defaultMode: 0644", 12);
        stringBuilder.AppendIndentString("optional: false", 12);
        stringBuilder.AppendIndentString("items:", 12);
        stringBuilder.AppendIndentString($"- key: {ContainerConfig.CertManagerOpenSslKeyName}", 14);
        stringBuilder.AppendIndentString($"path: {ContainerConfig.CertManagerOpenSslCertName}", 16);
        stringBuilder.AppendIndentString($"- key: {ContainerConfig.CertManagerJavaKeyName}", 14);
        stringBuilder.AppendIndentString($"path: {ContainerConfig.CertManagerJavaCertName}", 16);

        return stringBuilder.ToString();
    }

    /// <summary>
    /// Builds an env: block by reading, through reflection, the public properties of the
    /// environment configuration's runtime type.
    /// </summary>
    protected string CreateEnvironmentVariablesSection()
    {
        StringBuilder builder = new StringBuilder();

        builder.AppendLine("env:");

        foreach (PropertyInfo property in _environmentConfiguration.GetType().GetProperties())
        {
            // Null or empty values are skipped, and each remaining property becomes a variable
            // named by its upper-cased name; a property Region holding eu-west becomes REGION with
            // value "eu-west".
            string? propertyValue = property.GetValue(_environmentConfiguration)?.ToString();

            if (!string.IsNullOrEmpty(propertyValue))
            {
                string nameString = $"- name: {property.Name.Trim().ToUpper()}";
                builder.AppendIndentString(nameString, 12);

                string valueString = $"value: \"{propertyValue}\"";
                builder.AppendIndentString(valueString, 14);
            }
        }

        // SERVICENAME is always added last, after any configuration properties.
        string serviceNameString = "- name: SERVICENAME";
        builder.AppendIndentString(serviceNameString, 12);

        string serviceValueString = "value: \"SourceResolverSandbox\"";
        builder.AppendIndentString(serviceValueString, 14);

        // TrimEnd drops the final line break so the text after the placeholder in the template
        // keeps its layout.
        return builder.ToString().TrimEnd();
    }

    /// <summary>
    /// Loads the named embedded resource through EmbeddedResourceKey keyed on this base class, so
    /// subclasses read the same resources; each call returns a new StringBuilder that the caller
    /// can fill in place.
    /// </summary>
    protected async Task<StringBuilder> ReadTemplateAsync(string resourceName)
    {
        await using Stream workflowFile = new EmbeddedResourceKey<KubernetesTemplateManagerBase>(resourceName).OpenResourceStream();

        using StreamReader reader = new(workflowFile);

        var textString = await reader.ReadToEndAsync(ScanCancellationToken.ScanCombinedCancellationToken);
        return new(textString);
    }
}
