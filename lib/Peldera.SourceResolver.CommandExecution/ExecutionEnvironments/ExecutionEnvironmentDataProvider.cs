/*
 * Derives an environment's image reference and CA certificate from IContainerConfig, reading the
 * settings afresh on each call.
 */
using Peldera.SourceResolver.CommandExecution.Container;
using Peldera.SourceResolver.CommandExecution.ExecutionEnvironments.Gradle;

namespace Peldera.SourceResolver.CommandExecution.ExecutionEnvironments;

/// <summary>
/// Package-manager images are "registry/package-manager:version"; Java environments read the
/// Java trust store, the others the OpenSSL bundle, when the certificate manager is on.
/// </summary>
public sealed class ExecutionEnvironmentDataProvider : IExecutionEnvironmentDataProvider
{
    private readonly IContainerConfig _containerConfig;

    public ExecutionEnvironmentDataProvider(IContainerConfig containerConfig)
    {
        _containerConfig = containerConfig;
    }

    public string GetPackageManagerImage(ExecutionEnvironment executionEnvironment)
    {
        // GradleJdk11 gives gradle:jdk11 and Npm, having no Env, gives npm:latest. With registry
        // reg/ the result is reg/gradle:jdk11, and TrimEnd keeps a single slash.
        var (packageManager, version) = executionEnvironment.GetImage();
        var image = $"{packageManager}:{version}";
        return string.IsNullOrEmpty(_containerConfig.SourceResolverEcr) ? image : $"{_containerConfig.SourceResolverEcr.TrimEnd('/')}/{image}";
    }

    public Certificate GetCaCertificate(ExecutionEnvironment executionEnvironment)
    {
        // Default, the main container, gets Certificate.Empty just like every environment does
        // while the certificate manager is off.
        if (!_containerConfig.CertManagerEnabled || executionEnvironment == ExecutionEnvironment.Default)
        {
            return Certificate.Empty;
        }

        // The match is by type, so Maven and the five Gradle JDK classes take the Java trust-store
        // settings. Every other environment, Lerna included, takes the OpenSSL ones.
        return executionEnvironment is Maven.Maven or GradleJdk8 or GradleJdk11 or GradleJdk17 or GradleJdk21 or GradleJdk25
            ? new Certificate(_containerConfig.CertManagerJavaMountPath, _containerConfig.CertManagerJavaCertName)
            : new Certificate(_containerConfig.CertManagerOpenSslMountPath, _containerConfig.CertManagerOpenSslCertName);
    }
}
