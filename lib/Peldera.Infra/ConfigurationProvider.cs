/*
 * Builds an object for a configuration interface from environment variables.
 * LoadFromEnvironmentVariables gathers the interface's properties, including inherited ones. It
 * reads each one through ReadValue into a dictionary keyed by property name and hands that
 * dictionary to a DispatchProxy, which answers getters and setters from it. ReadValue takes the
 * raw text from the variable named after the property, or from its alias, and Convert parses it to
 * the property type. A missing required value or unparsable text throws InvalidOperationException
 * while loading, not on first property access.
 */
using System.ComponentModel;
using System.Globalization;
using System.Reflection;

namespace Peldera.Infra;

/// <summary>
/// Fills a configuration interface from environment variables. The values are read once, when the
/// instance is made; a property with a setter can be changed afterwards.
/// </summary>
public class ConfigurationProvider
{
    public static T LoadFromEnvironmentVariables<T>() where T : class
    {
        var type = typeof(T);
        // DispatchProxy.Create accepts only interfaces, so a class type is rejected here before
        // any variable is read.
        Ensure.That($"{type.Name} must be an interface", type.IsInterface);

        var values = new Dictionary<string, object>();
        foreach (var property in GetProperties(type))
        {
            // Every property is read eagerly, so one missing required variable makes the whole
            // load throw.
            values[property.Name] = ReadValue(property);
        }

        var instance = DispatchProxy.Create<T, ConfigurationProxy>();
        ((ConfigurationProxy)(object)instance).Values = values;
        return instance;
    }

    /// <summary>
    /// A property that the interface redeclares (with its own options) hides the inherited one of
    /// the same name.
    /// </summary>
    private static IEnumerable<PropertyInfo> GetProperties(Type type) =>
        new[] { type }.Concat(type.GetInterfaces()).SelectMany(t => t.GetProperties()).DistinctBy(p => p.Name);

    private static object ReadValue(PropertyInfo property)
    {
        var options = property.GetCustomAttribute<ConfigurationOptionsAttribute>() ?? new ConfigurationOptionsAttribute();
        var raw = Environment.GetEnvironmentVariable(property.Name);
        // The alias is tried only when the variable named after the property is absent; a variable
        // that is set but empty is used as is.
        if (raw == null && !options.Alias.IsNullOrEmpty())
        {
            raw = Environment.GetEnvironmentVariable(options.Alias);
        }

        if (raw != null)
        {
            return Convert(raw, property.PropertyType, property.Name);
        }

        if (options.DefaultValue != null)
        {
            // A string default is parsed like an environment value, so "Information" stays text
            // and "5" becomes an int; other defaults such as 1 or true are converted directly.
            return options.DefaultValue is string text
                ? Convert(text, property.PropertyType, property.Name)
                : ChangeType(options.DefaultValue, property.PropertyType);
        }

        if (options.AllowDefault)
        {
            // Value types get their zero value (0, false), and reference types such as string or
            // Uri get null.
            return property.PropertyType.IsValueType ? Activator.CreateInstance(property.PropertyType) : null;
        }

        throw new InvalidOperationException(
            $"Environment variable '{property.Name}' is required by {property.DeclaringType?.Name} and is not set");
    }

    private static object ChangeType(object value, Type type)
    {
        var target = Nullable.GetUnderlyingType(type) ?? type;
        return target.IsEnum
            ? Enum.ToObject(target, value)
            : System.Convert.ChangeType(value, target, CultureInfo.InvariantCulture);
    }

    private static object Convert(string raw, Type type, string name)
    {
        var target = Nullable.GetUnderlyingType(type) ?? type;
        try
        {
            if (target == typeof(string))
            {
                return raw;
            }

            if (target.IsEnum)
            {
                // Enum names match case-insensitively, and Enum.Parse also accepts numeric text.
                return Enum.Parse(target, raw, ignoreCase: true);
            }

            if (target == typeof(Uri))
            {
                return new Uri(raw);
            }

            // Other types use their TypeDescriptor converter with the invariant culture, so "1.5"
            // parses as a double whatever the machine's locale.
            return TypeDescriptor.GetConverter(target).ConvertFromInvariantString(raw);
        }
        catch (Exception e) when (e is FormatException or ArgumentException or NotSupportedException)
        {
            // Parse failures are rewrapped with the variable's name and value; other exception
            // types pass through unchanged.
            throw new InvalidOperationException($"Environment variable '{name}' value '{raw}' is not a valid {target.Name}", e);
        }
    }

    /// <summary>
    /// Serves the interface's property getters and setters from the values read.
    /// </summary>
    public class ConfigurationProxy : DispatchProxy
    {
        internal Dictionary<string, object> Values { get; set; }

        protected override object Invoke(MethodInfo targetMethod, object[] args)
        {
            var name = targetMethod.Name;
            if (name.StartsWith("get_"))
            {
                // The property name is the method name without its get_ prefix, so get_SeqUrl
                // reads Values["SeqUrl"].
                return Values[name[4..]];
            }

            if (name.StartsWith("set_"))
            {
                Values[name[4..]] = args[0];
                return null;
            }

            throw new NotSupportedException($"{name} is not a configuration property");
        }
    }
}

public static class ConfigurationProviderExtensions
{
    /// <summary>
    /// Lets callers that hold an instance load a configuration the same way.
    /// </summary>
    public static T LoadFromEnvironmentVariables<T>(this ConfigurationProvider provider) where T : class =>
        ConfigurationProvider.LoadFromEnvironmentVariables<T>();
}
