/*
 * Describes one failure the resolver reported for a dependency node.
 */
namespace Peldera.SourceResolver.Maven.MavenApi
{
    public class ResolutionFailure
    {
        public string Reason { get; set; }

        public ResolutionFailureCode Code { get; set; }

        public string Details { get; set; }
    }
}
