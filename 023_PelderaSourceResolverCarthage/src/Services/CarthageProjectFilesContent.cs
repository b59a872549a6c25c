/*
 * Carries a project directory and the text of its three Carthage manifests, set once in the
 * constructor. An empty string stands for a manifest that was not found, which is how both the
 * resolver and the builder fill it.
 */
namespace Peldera.SourceResolver.Carthage.Services
{
    public sealed class CarthageProjectFilesContent
    {
        public string ProjectPath { get; }
        public string CartfileContent { get; }
        public string CartfilePrivateContent { get; }
        public string CartfileResolvedContent { get; }

        public CarthageProjectFilesContent(string projectPath, string cartfileContent,
            string cartfilePrivateContent, string cartfileResolvedContent)
        {
            ProjectPath = projectPath;
            CartfileContent = cartfileContent;
            CartfilePrivateContent = cartfilePrivateContent;
            CartfileResolvedContent = cartfileResolvedContent;
        }
    }
}
