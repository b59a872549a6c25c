/*
 * Collects scan diagnostics in a tree of named scopes, each holding its own key-value store and a
 * stopwatch started when the scope is built. StartNewScope hangs a child under a parent. Disposing
 * the child copies its values, including its elapsed time, into the parent under prefixed keys and
 * then detaches it, so values reach the root only after every scope below has been disposed. The
 * root, named Main, drops any still-open children when it is disposed. The JSON constructor
 * rebuilds a saved tree with fresh timers.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Diagnostics;
using System.Linq;
using Peldera.Infra;
using Peldera.SourceResolver.Infrastructure.Diagnostics;
using Newtonsoft.Json;

namespace Peldera.SourceResolver.Infrastructure.ScanMetadata
{
    public sealed class ScanMetadataCollectionScope : IScanMetadataCollectionScope
    {
        private const string MainScopeName = "Main";

        /// <summary>
        /// Keys are first-come: the Add methods never overwrite, so a second add with the same key
        /// returns false and keeps the first value.
        /// </summary>
        private readonly ConcurrentDictionary<string, object> _scanMetadataCollection;
        private readonly ConcurrentDictionary<string, IScanMetadataCollectionScope> _childScopes = new();
        private Stopwatch _timer = new();
        private ScanMetadataCollectionScope _parent;

        public ScanMetadataCollectionScope()
            : this(MainScopeName, null, null)
        {
        }

        [JsonConstructor]
        public ScanMetadataCollectionScope(string scopeName,
                                           IReadOnlyDictionary<string, object> collectedValues,
                                           IReadOnlyDictionary<string, IScanMetadataCollectionScope> childScopes)
        {
            ScopeName = scopeName;
            // A restored scope keeps any saved scopeMilliseconds entry only until the next read,
            // which replaces it with the time elapsed since this construction.
            var items = collectedValues ?? Enumerable.Empty<KeyValuePair<string, object>>();

            _scanMetadataCollection = new ConcurrentDictionary<string, object>(items);
            if (childScopes is not null)
            {
                foreach (var (_, value) in childScopes)
                {
                    AttachChild(value as ScanMetadataCollectionScope);
                }
            }

            _timer.Start();
        }

        public string ScopeName { get; }

        /// <summary>
        /// Reading this property, including during serialization, refreshes scopeMilliseconds as a
        /// side effect.
        /// </summary>
        public IReadOnlyDictionary<string, object> CollectedValues => GetCollectedMetadata();

        /// <summary>
        /// Returns a snapshot copy, so later child additions or removals do not change it.
        /// </summary>
        public IReadOnlyDictionary<string, IScanMetadataCollectionScope> ChildScopes =>
            ImmutableDictionary<string, IScanMetadataCollectionScope>.Empty.AddRange(_childScopes);

        public void Dispose()
        {
            // A child hands its data to its parent before clearing it; a scope with no parent,
            // such as a restored root not named Main, merges nowhere.
            if (ScopeName != MainScopeName)
            {
                _parent?.MergeChild(this);
            }
            else
            {
                _childScopes.Clear();
            }

            _scanMetadataCollection.Clear();
            _timer.Stop();
            _timer = null;
        }

        private void MergeChild(ScanMetadataCollectionScope childScope)
        {
            foreach (var (key, value) in childScope.GetCollectedMetadata())
            {
                // For example, a child named restore holding count=3 and disposed after 1200 ms
                // adds restore.count=3 and restore.scopeMilliseconds=1200 to the parent. A
                // grandchild named grand that was disposed first arrives as restore.grand.count.
                // TryAdd leaves keys the parent already has untouched.
                _scanMetadataCollection?.TryAdd(childScope.ScopeName + "." + key, value);
            }

            _childScopes.TryRemove(childScope.ScopeName, out _);
        }

        public IScanMetadataCollectionScope StartNewScope(string name)
        {
            Ensure.NotNullOrWhitespace(nameof(name), name);
            var childName = name;
            var child = new ScanMetadataCollectionScope(childName, null, null);

            // On a name clash, the current millisecond (0 to 999) is appended and the add is
            // retried, so a taken name restore may become restore_417; further clashes stack more
            // suffixes.
            while (!_childScopes.TryAdd(childName, child))
            {
                childName = $"{childName}_{DateTime.Now.Millisecond}";
                child = new ScanMetadataCollectionScope(childName, null, null);
            }

            child._parent = this;

            return child;
        }

        private void AttachChild(ScanMetadataCollectionScope childScope)
        {
            var childName = childScope.ScopeName;

            while (!_childScopes.TryAdd(childName, childScope))
            {
                childName = $"{childName}_{DateTime.Now.Millisecond}";
                childScope = new ScanMetadataCollectionScope(childName,
                                                             childScope._scanMetadataCollection,
                                                             childScope._childScopes);
            }

            childScope._parent = this;

            _childScopes.TryAdd(childScope.ScopeName, childScope);
        }

        public bool AddDiagnosticStringValue(string itemKey, object item)
        {
            return _scanMetadataCollection.TryAdd(itemKey, item.ToString());
        }

        public bool AddDiagnosticBoolValue(string itemKey, bool item)
        {
            return _scanMetadataCollection.TryAdd(itemKey, item);
        }

        public bool AddDiagnosticNumericValue(string itemKey, double item)
        {
            return _scanMetadataCollection.TryAdd(itemKey, item);
        }

        /// <summary>
        /// Each call stores the elapsed time since start as scopeMilliseconds. Calling it twice, for
        /// example at 100 and then 150 ms, stores 150.
        /// </summary>
        public Dictionary<string, object> GetCollectedMetadata()
        {
            long scopeTime = _timer.ElapsedMilliseconds;
            _scanMetadataCollection.AddOrUpdate("scopeMilliseconds",
                                                scopeTime,
                                                (_, _) => scopeTime);

            return _scanMetadataCollection.ToDictionary(x => x.Key, x => x.Value);
        }
    }
}
