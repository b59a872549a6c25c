/*
 * Holds the project path, scan arguments and private dependency info for one scan. It also holds a
 * thread-safe, string-keyed bag of context values shared by the pipeline. Values may be stored
 * plain or wrapped in PipelineContextValue, and readers get either form back through TryConvert.
 * Construction seeds the bag with the root diagnostics scope, and the scope extensions then read
 * and swap the current scope through these methods. Dispose empties the bag once and disposes each
 * value that is IDisposable.
 */
namespace Peldera.SourceResolver.Infrastructure.ProjectContextConfiguration
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Collections.Immutable;
    using System.Diagnostics.CodeAnalysis;
    using System.Linq;
    using System.Threading;
    using Peldera.SourceResolver.Infrastructure.Diagnostics;
    using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
    using Peldera.SourceResolver.Infrastructure.ScanMetadata;

    /// <summary>
    /// Represents the context of a project and the scan settings
    /// </summary>
    public sealed class ProjectContext : IProjectContext
    {
        /// <summary>
        /// Concurrent map, so pipeline steps can read and write context values from several
        /// threads.
        /// </summary>
        private readonly ConcurrentDictionary<string, object> _contextValues = new();

        /// <summary>
        /// Zero until Dispose first runs, then one; Interlocked uses it to let only the first
        /// Dispose call act.
        /// </summary>
        private int _isDisposedWhenNotZero;

        public ProjectContext(string rootProjectPath, ScanArguments scanArguments, IPrivateDependencyInfo privateDependencyInfo = null)
        {
            ProjectPath = rootProjectPath;
            ScanArguments = scanArguments;
            // A null argument is replaced by a fresh PrivateDependencyInfo, so the property is
            // never null after construction.
            PrivateDependencyInfo = privateDependencyInfo ?? new PrivateDependencyInfo();
            ScanId = scanArguments.ScanId;
            // This runs last, once the path and arguments are set. It stores the root scope under
            // both the root key and the current-scope key, so GetCurrentDiagnosticsScope works
            // before any nested scope exists.
            this.InitializeDiagnosticsScope<ScanMetadataCollectionScope>();
        }

        /// <inheritdoc />
        public string ProjectPath { get; }

        /// <inheritdoc />
        public Guid ScanId { get; }

        /// <inheritdoc />
        public ScanArguments ScanArguments { get; }

        /// <inheritdoc />
        public IPrivateDependencyInfo PrivateDependencyInfo { get; }

        /// <inheritdoc />
        public T GetOrAddContextValue<T>(string key, Func<T> valueFactory) =>
            TryConvert<T>(key, this._contextValues.GetOrAdd(key, _ => valueFactory()));

        /// <inheritdoc />
        public T AddOrUpdateContextValue<T>(string key, Func<T> valueFactory, Func<T, T> updateFactory)
        {
            // The stored object is converted to T before it reaches the caller's update function,
            // so callers work with typed values. ConcurrentDictionary may run either factory more
            // than once when several threads race on the same key.
            object FactoryUpdateFactory(string keyParam, object current) => updateFactory(TryConvert<T>(keyParam, current));

            // The result goes through TryConvert again. Asking for PipelineContextValue<X> returns
            // the wrapper itself, while asking for X unwraps it.
            return TryConvert<T>(
                key,
                this._contextValues.AddOrUpdate(
                    key,
                    _ => valueFactory(),
                    FactoryUpdateFactory)
            );
        }

        /// <inheritdoc />
        public T GetContextValue<T>(string key)
        {
            // The ConcurrentDictionary indexer throws KeyNotFoundException for an absent key, for
            // example reading a scope before InitializeDiagnosticsScope has run.
            object contextValue = this._contextValues[key];
            return TryConvert<T>(key, contextValue);
        }

        /// <summary>
        /// Wrapped values are tried first. A stored
        /// PipelineContextValue&lt;IScanMetadataCollectionScope&gt; read as
        /// IScanMetadataCollectionScope yields its Value, and read as the wrapper type it matches
        /// the second arm. Anything else throws InvalidCastException naming the key and the target
        /// type.
        /// </summary>
        [SuppressMessage(
            "Design",
            "CA1031:Do not catch general exception types",
            Justification = "Throwing a more specific exception type is preferred")]
        private static T TryConvert<T>(string key, object contextValue) =>
            contextValue switch
            {
                PipelineContextValue<T> t => t.Value,
                T t                       => t,
                _                         =>
                    throw new InvalidCastException(
                        $"Context value {contextValue} matching the {key} key cannot be converted into {typeof(T)} type")
            };

        /// <inheritdoc />
        public IEnumerable<KeyValuePair<string, object>> GetContextValues() =>
            this._contextValues.ToImmutableList();

        /// <summary>
        ///Deconstruct object properties in tuple
        /// </summary>
        public void Deconstruct(out string projectPath, out ScanArguments scanArguments)
        {
            projectPath = this.ProjectPath;
            scanArguments = this.ScanArguments;
        }

        /// <inheritdoc />
        public void Dispose()
        {
            // A second or concurrent Dispose returns at once, so values are disposed at most once.
            if (Interlocked.CompareExchange(ref this._isDisposedWhenNotZero, 1, 0) != 0) return;

            // The keys are snapshotted with ToList, so removing entries while iterating is
            // allowed.
            foreach (string keyOfItemToDispose in this._contextValues.Keys.ToList())
            {
                // An entry already removed by another thread is skipped.
                if (!this._contextValues.TryRemove(keyOfItemToDispose, out object? objectMaybeDisposable)) continue;

                // Only values that implement IDisposable themselves are disposed; a
                // PipelineContextValue wrapper is not unwrapped here.
                if (objectMaybeDisposable is IDisposable disposable) disposable.Dispose();
            }
        }
    }
}
