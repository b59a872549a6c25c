/*
 * Contract for a disposable, named scope that collects diagnostic key/value pairs and can open
 * named child scopes, forming a tree. Values are added through three typed methods, each of which
 * returns a bool.
 */
using System;
using System.Collections.Generic;

namespace Peldera.SourceResolver.Infrastructure.Diagnostics
{
    public interface IScanMetadataCollectionScope : IDisposable
    {
        string ScopeName { get; }


        IReadOnlyDictionary<string, object> CollectedValues { get; }

        IReadOnlyDictionary<string, IScanMetadataCollectionScope> ChildScopes { get; }

        IScanMetadataCollectionScope StartNewScope(string name);

        bool AddDiagnosticStringValue(string itemKey, object item);

        bool AddDiagnosticBoolValue(string itemKey, bool item);

        bool AddDiagnosticNumericValue(string itemKey, double item);

        Dictionary<string, object> GetCollectedMetadata();
    }
}
