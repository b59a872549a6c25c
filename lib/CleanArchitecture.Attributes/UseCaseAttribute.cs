namespace CleanArchitecture.Attributes;

/// <summary>
/// Marks a class that carries out one use case of the application layer.
/// </summary>
[AttributeUsage(AttributeTargets.Class)]
public sealed class UseCaseAttribute : Attribute
{
}
