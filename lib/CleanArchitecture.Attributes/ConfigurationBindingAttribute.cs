namespace CleanArchitecture.Attributes;

/// <summary>
/// Marks a class whose values are bound from configuration.
/// </summary>
[AttributeUsage(AttributeTargets.Class)]
public sealed class ConfigurationBindingAttribute : Attribute
{
}
