/*
 * Turns an arbitrary "additional info" object into a small flat dictionary that can be logged. A
 * key/value sequence is used as given; any other object is read through its public properties.
 * Empty keys, null values and values of types outside a short allowed list are dropped, and at
 * most 20 entries are kept. Any failure along the way turns into a single error entry instead of
 * an exception.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Peldera.Infra;

namespace Peldera.Logging.Logger;

internal static class AdditionalInfoExtensions
{
    private const int MaxProperties = 20;
    
    internal static object NormalizeAdditionalInfo(this object additionalInfo)
    {
        // A string or primitive has no useful properties, so an empty plain object is returned.
        if (additionalInfo == null || additionalInfo is string || additionalInfo.GetType().IsPrimitive)
        {
            return new object();
        }

        try
        {
            // The 20-entry cap counts only entries that pass both filters. A sequence that repeats
            // a key makes ToDictionary throw, which the catch below reports.
            return (additionalInfo is IEnumerable<KeyValuePair<string, object>>
                    ? (additionalInfo as IEnumerable<KeyValuePair<string, object>>)
                    : additionalInfo.GetType().GetProperties().Select(x =>
                        new KeyValuePair<string, object>(x.Name, x.GetValue(additionalInfo))))
                .Where(x => !x.Key.IsNullOrEmpty())
                .Where(x => x.Value != null && IsAllowedType(x.Value.GetType()))
                .Take(MaxProperties)
                .ToDictionary(x => x.Key, x => x.Value);
        }
        catch (Exception e)
        {
            // Failures include a property getter that throws and a duplicate key; the exception
            // text is logged in place of the data.
            return new Dictionary<string, object> { { "AdditionalInfoError", e.ToString() } };
        }
    }

    private static readonly Type[] AllowedTypes = [typeof(string), typeof(TimeSpan), typeof(DateTime), typeof(Guid)];

    private static bool IsAllowedType(Type type)
    {
        // Primitives cover the built-in numeric types, bool and char. Decimal is not primitive and
        // is not in AllowedTypes, so decimal values are dropped.
        if (type.IsPrimitive)
        {
            return true;
        }

        return AllowedTypes.Contains(type);
    }
}
