namespace Peldera.SourceResolver.Infrastructure.Diagnostics
{
    using System;
    using System.Collections.Generic;
    using Peldera.SourceResolver.Infrastructure.ProjectContextConfiguration;

    /// <summary>
    /// Provides extension functions to manage <see cref="IScanMetadataCollectionScope" /> within a
    /// scan pipeline using <see cref="IScanContext" />
    /// </summary>
    public static class ScanMetadataCollectionScopeExtensions
    {
        /// <summary>
        /// The root scope and the current scope sit under separate keys; the root never changes,
        /// while the current scope moves as nested scopes open and close.
        /// </summary>
        private static readonly string ScanMetadataCollectionScopeKey = $"{nameof(IScanMetadataCollectionScope)}_INSTANCE";
        private static readonly string CurrentScopeKey                = $"{nameof(IScanMetadataCollectionScope)}_CURRENT_SCOPE";

        /// <summary>
        /// Initializes diagnostics and the root scope using the given <see cref="IScanMetadataCollectionScope" /> implemenation
        /// </summary>
        public static void InitializeDiagnosticsScope<TScope>(this IScanContext @this)
            where TScope : IScanMetadataCollectionScope, new()
        {
            // The same instance is stored under both keys, so at start the current scope is the
            // root.
            TScope rootScope = new();

            // GetOrAdd keeps a scope that is already registered, so calling this again does not
            // replace it.
            @this.GetOrAddContextValue(ScanMetadataCollectionScopeKey, () => new PipelineContextValue<IScanMetadataCollectionScope>(rootScope));

            @this.GetOrAddContextValue(CurrentScopeKey, () => new PipelineContextValue<IScanMetadataCollectionScope>(rootScope));
        }

        /// <summary>
        /// Gets the root diagnostic scope that was initialized
        /// <see cref="InitializeDiagnosticsScope{TScope}" />
        /// </summary>
        public static IScanMetadataCollectionScope GetRootDiagnosticsScope(this IScanContext @this) =>
            @this.GetContextValue<IScanMetadataCollectionScope>(ScanMetadataCollectionScopeKey);

        /// <summary>
        /// Starts a new nested scope and makes it the current scope in use, the values will be collected up till
        /// the nested scope is disposed at which point the nested scopes' values will be applied to their parent
        /// </summary>
        /// <param name="scopeName">Name of the new scope</param>
        /// <returns>
        /// A scope which 'pops' at the end of its <see cref="IDisposable" /> scope, ensure to
        /// properly <c>Dispose</c>
        /// </returns>
        public static IScanMetadataCollectionScope CreateNewNestedScope(this IScanContext context, string scopeName) =>
            context.AddOrUpdateContextValue<PipelineContextValue<IScanMetadataCollectionScope>>(
                CurrentScopeKey,
                valueFactory: () => throw new InvalidOperationException(),
                current => new PipelineContextValue<IScanMetadataCollectionScope>(
                    new ScopeDecorator(current.Value.StartNewScope(scopeName), current.Value, context))).Value;

        /// <summary>
        /// Gets whatever the current diagnostics scope is
        /// </summary>
        public static IScanMetadataCollectionScope GetCurrentDiagnosticsScope(this IScanContext context) =>
            context.GetContextValue<IScanMetadataCollectionScope>(CurrentScopeKey);

        /// <summary>
        /// Wraps a child scope so that disposing it makes the parent the current scope again.
        /// </summary>
        private sealed class ScopeDecorator : IScanMetadataCollectionScope
        {
            private readonly IScanContext _context;

            private readonly IScanMetadataCollectionScope _parent;

            private readonly IScanMetadataCollectionScope _scanMetadataCollectionScopeImplementation;

            public ScopeDecorator(
                IScanMetadataCollectionScope scanMetadataCollectionScopeImplementation,
                IScanMetadataCollectionScope parent,
                IScanContext context)
            {
                this._scanMetadataCollectionScopeImplementation = scanMetadataCollectionScopeImplementation;
                this._parent = parent;
                this._context = context;
            }

            /// <summary>
            /// The child is disposed first and the parent is restored as current after; scopes must
            /// be disposed innermost first or current will point at the wrong scope.
            /// </summary>
            public void Dispose()
            {
                this._scanMetadataCollectionScopeImplementation.Dispose();
                // Both branches set the parent, so the result is the same whether or not the key
                // still exists.
                this._context.AddOrUpdateContextValue(
                    CurrentScopeKey,
                    () => new PipelineContextValue<IScanMetadataCollectionScope>(this._parent),
                    _ => new PipelineContextValue<IScanMetadataCollectionScope>(this._parent));
            }

            public string ScopeName => this._scanMetadataCollectionScopeImplementation.ScopeName;

            public IReadOnlyDictionary<string, object> CollectedValues =>
                this._scanMetadataCollectionScopeImplementation.CollectedValues;

            public IReadOnlyDictionary<string, IScanMetadataCollectionScope> ChildScopes =>
                this._scanMetadataCollectionScopeImplementation.ChildScopes;

            /// <summary>
            /// The nested scope is opened on the wrapped scope, not through CreateNewNestedScope,
            /// so it does not become the current scope.
            /// </summary>
            public IScanMetadataCollectionScope StartNewScope(string name) =>
                this._scanMetadataCollectionScopeImplementation.StartNewScope(name);

            public bool AddDiagnosticStringValue(string itemKey, object item) =>
                this._scanMetadataCollectionScopeImplementation.AddDiagnosticStringValue(itemKey, item);

            public bool AddDiagnosticBoolValue(string itemKey, bool item) =>
                this._scanMetadataCollectionScopeImplementation.AddDiagnosticBoolValue(itemKey, item);

            public bool AddDiagnosticNumericValue(string itemKey, double item) =>
                this._scanMetadataCollectionScopeImplementation.AddDiagnosticNumericValue(itemKey, item);

            public Dictionary<string, object> GetCollectedMetadata() =>
                this._scanMetadataCollectionScopeImplementation.GetCollectedMetadata();
        }
    }
}
