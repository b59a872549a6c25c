namespace Peldera.SourceResolver.Gradle.PreProcessors
{
    /// <summary>
    /// Rewrites the text of a build or settings script; registered by key in GradleRegistrarModule.
    /// </summary>
    public interface IPreProcessor
    {
        string PreProcess(string fileContent);
    }
}
