/*
 * Keeps the current project context in an AsyncLocal slot, so each async flow sees the context set
 * in it or in its callers. ResetProjectContext disposes that context and clears the slot.
 */
namespace Peldera.SourceResolver.Infrastructure.ProjectContextConfiguration
{
    using System.Threading;

    /// <summary>
    /// Represents a temporary storage for ProjectContext while scanning proceeds
    /// </summary>
    public sealed class ProjectContextProvider : IProjectContextProvider
    {
        /// <summary>
        /// AsyncLocal values flow into continuations started after the set. A value set inside a
        /// child async call does not flow back to its caller.
        /// </summary>
        private readonly AsyncLocal<IProjectContext> _projectContext = new();

        /// <inheritdoc />
        public void SetProjectContext(IProjectContext projectContext) => this._projectContext.Value = projectContext;

        /// <inheritdoc />
        public IProjectContext? GetProjectContext() => this._projectContext.Value;

        /// <inheritdoc />
        public void ResetProjectContext()
        {
            // Nothing is stored in this flow, so there is nothing to dispose.
            if (this._projectContext.Value == null) return;

            ((ProjectContext)this._projectContext.Value).Dispose();

            // Clearing only affects this async flow and its later continuations.
            this._projectContext.Value = null;
        }
    }
}
