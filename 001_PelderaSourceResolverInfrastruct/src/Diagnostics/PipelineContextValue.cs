namespace Peldera.SourceResolver.Infrastructure.Diagnostics
{
    /// <summary>
    /// Represents a context value with a known type which can be cast to that type without a check
    /// </summary>
    /// <typeparam name="T">Type of context value</typeparam>
    public sealed class PipelineContextValue<T>
    {
        /// <summary>
        /// Value is settable, so a holder of this wrapper can change the value seen by every reader
        /// sharing it.
        /// </summary>
        public PipelineContextValue(T value) => this.Value = value;

        public T Value
        {
            get;
            set;
        }

        /// <summary>
        /// Returns the context value as the specified type
        /// </summary>
        public static explicit operator T(PipelineContextValue<T> @this) => @this.Value;
    }
}
