namespace Peldera.SourceResolver.PackageManagersDomain.Models.ContainerScan
{
    public enum ContainerRegistry
    {
        /// <summary>
        /// Unknown is the default value for an unset registry.
        /// </summary>
        Unknown,
        DockerHub,
        AwsEcr,
        MicrosoftContainerRegistry,

        // The names the registry extractors use for the registries above.
        DockerContainerRegistry = DockerHub,
        EcrContainerRegistry = AwsEcr
    }
}
