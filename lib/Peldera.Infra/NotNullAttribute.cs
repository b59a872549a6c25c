namespace Peldera.Infra;

/// <summary>
/// Marks a parameter, field or return value that must not be null. It documents only; the guards
/// are the Ensure calls.
/// </summary>
[AttributeUsage(AttributeTargets.Parameter | AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.ReturnValue)]
public sealed class NotNullAttribute : Attribute
{
}
