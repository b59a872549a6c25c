namespace CleanArchitecture.Attributes;

/// <summary>
/// Marks a module that wires the parts of a component that fit no other layer.
/// </summary>
[AttributeUsage(AttributeTargets.Class)]
public sealed class RemainingModuleAttribute : Attribute
{
}
