/*
 * Contract for storing one current project context that can be set, read and reset.
 */
namespace Peldera.SourceResolver.Infrastructure.ProjectContextConfiguration
{
    public interface IProjectContextProvider
    {
        void SetProjectContext(IProjectContext projectContext);

        IProjectContext GetProjectContext();

        void ResetProjectContext();
    }
}
