/*
 * Settings for the sandbox containers, each declared with AllowDefault.
 * ExecutionEnvironmentDataProvider reads the registry and certificate settings on every call to
 * build image names and choose CA certificates.
 */
using Peldera.Infra;

namespace Peldera.SourceResolver.CommandExecution.Container;

/// <summary>
/// How the sandbox containers are run, read from environment variables.
/// </summary>
public interface IContainerConfig
{
    /// <summary>
    /// True on Kubernetes, false with Docker Compose.
    /// </summary>
    [ConfigurationOptions(AllowDefault = true)]
    bool IsKubernetes { get; }

    [ConfigurationOptions(AllowDefault = true)]
    string DockerGroupId { get; }

    /// <summary>
    /// Prefix for package-manager images. When it is empty the image is used without a prefix, and
    /// trailing slashes are trimmed before the slash separator is added.
    /// </summary>
    [ConfigurationOptions(AllowDefault = true)]
    string SourceResolverEcr { get; }

    [ConfigurationOptions(AllowDefault = true)]
    string PackageManagersNamespace { get; }

    /// <summary>
    /// When false, every environment gets Certificate.Empty, whatever the path settings hold.
    /// </summary>
    [ConfigurationOptions(AllowDefault = true)]
    bool CertManagerEnabled { get; }

    [ConfigurationOptions(AllowDefault = true)]
    string CertManagerConfigMapName { get; }

    [ConfigurationOptions(AllowDefault = true)]
    string CertManagerOpenSslKeyName { get; }

    /// <summary>
    /// Paired with the OpenSSL mount path for every environment that is neither Maven nor Gradle.
    /// </summary>
    [ConfigurationOptions(AllowDefault = true)]
    string CertManagerOpenSslCertName { get; }

    [ConfigurationOptions(AllowDefault = true)]
    string CertManagerOpenSslMountPath { get; }

    [ConfigurationOptions(AllowDefault = true)]
    string CertManagerJavaKeyName { get; }

    /// <summary>
    /// Paired with the Java mount path for the Maven and Gradle JDK environments.
    /// </summary>
    [ConfigurationOptions(AllowDefault = true)]
    string CertManagerJavaCertName { get; }

    [ConfigurationOptions(AllowDefault = true)]
    string CertManagerJavaMountPath { get; }
}
