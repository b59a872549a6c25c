/*
 * Contract for a scan's project path and scan id, plus a keyed store of context values with
 * get-or-add and add-or-update methods that take value factories.
 */
using System;
using System.Collections.Generic;

namespace Peldera.SourceResolver.Infrastructure.ProjectContextConfiguration
{
    public interface IScanContext
    {
        string ProjectPath { get; }
        
        Guid ScanId { get; }

        T GetOrAddContextValue<T>(string key, Func<T> valueFactory);

        T GetContextValue<T>(string key);

        IEnumerable<KeyValuePair<string, object>> GetContextValues();

        T AddOrUpdateContextValue<T>(string key, Func<T> valueFactory, Func<T, T> updateFactory);
    }
}
