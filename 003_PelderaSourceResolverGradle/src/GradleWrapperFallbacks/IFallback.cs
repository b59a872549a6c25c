/*
 * Declares one Apply operation that takes no arguments and returns nothing.
 */
namespace Peldera.SourceResolver.Gradle.GradleWrapperFallbacks
{
    public interface IFallback
    {
        void Apply();
    }
}
