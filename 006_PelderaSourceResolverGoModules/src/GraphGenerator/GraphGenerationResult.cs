/*
 * Holds the outcome of one graph generation: the exit code (0 means success), the graph text,
 * whether the fallback produced it, and an error message.
 */
namespace Peldera.SourceResolver.GoModules.GraphGenerator
{
    public sealed class GraphGenerationResult
    {
        public int ExitCode { get; init; } //0 success, 1 failed
        public string Output { get; init; }
        public bool IsFallback { get; init; } = false;
        public string ErrorMessage { get; init; }
    }
}
