using System.Reflection;

namespace Peldera.SourceResolver.CommandExecution.ExecutionEnvironments;

/// <summary>
/// Base of the classes whose instances are the public static fields of the class and of the
/// classes that derive from it.
/// </summary>
public abstract class Enumeration
{
    public static IEnumerable<T> GetAll<T>() where T : Enumeration =>
        typeof(T).Assembly.GetTypes()
            .Where(type => typeof(T).IsAssignableFrom(type))
            .SelectMany(type => type.GetFields(BindingFlags.Public | BindingFlags.Static | BindingFlags.DeclaredOnly))
            .Where(field => typeof(T).IsAssignableFrom(field.FieldType))
            .Select(field => (T)field.GetValue(null))
            .Distinct();
}
