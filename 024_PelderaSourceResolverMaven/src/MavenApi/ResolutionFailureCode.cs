/*
 * Codes the resolver reports for a failure. Only RepositoryNotAccessible is checked by the
 * service.
 */
namespace Peldera.SourceResolver.Maven.MavenApi
{
    public enum ResolutionFailureCode
    {
        TransferCorrupted = 0,
        TransferFailed = 1,
        ArtifactDescriptionInvalid = 2,
        ArtifactDescriptionMissing = 3,
        RepositoryNotAccessible = 4,
        UnknownError = 100
    }
}
