/*
 * Holds an entity tag's value and a flag saying whether it is weak; both stay settable.
 */
namespace Peldera.AwsInfra.Utils.Model;

public sealed class ETag
{
    public string Value { get; set; }
    public bool IsWeak { get; set; }

    public ETag(string value,
                bool isWeak
               )
    {
        Value = value;
        IsWeak = isWeak;
    }
}
