/*
 * Overlays one dictionary onto another in place and returns it, so {A=1,B=2} overlaid with {B=3}
 * becomes {A=1,B=3}. A null source yields a new copy of the second dictionary, or an empty one,
 * and an empty second dictionary leaves the source unchanged.
 */
using System.Collections.Generic;
using Peldera.Infra;
using MoreLinq.Extensions;

namespace Peldera.SourceResolver.Infrastructure.Utils
{
    public static class DictionaryExtensions
    {
        public static IDictionary<TKey, TValue> OverrideWithValuesFrom<TKey, TValue>(this IDictionary<TKey, TValue> source,
            IDictionary<TKey, TValue> second)
        {
            if (source is null)
            {
                return second is not null ? new Dictionary<TKey, TValue>(second) : new Dictionary<TKey, TValue>();
            }

            if (second.IsNullOrEmpty())
            {
                return source;
            }

            second.ForEach(variable => source[variable.Key] = variable.Value);

            return source;
        }
    }
}
