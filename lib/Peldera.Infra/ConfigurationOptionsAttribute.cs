namespace Peldera.Infra;

/// <summary>
/// How ConfigurationProvider fills a configuration property: the environment variable is the
/// property name, or Alias when that name is not set. A value that is missing falls back to
/// DefaultValue when one is given, to the type's default when AllowDefault is set, and fails
/// otherwise.
/// </summary>
[AttributeUsage(AttributeTargets.Property)]
public sealed class ConfigurationOptionsAttribute : Attribute
{
    public bool AllowDefault { get; set; }
    public object DefaultValue { get; set; }
    public string Alias { get; set; }
}
