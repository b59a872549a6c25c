/*
 * Null-safe string checks and ordinal, case-insensitive comparisons.
 */
namespace Peldera.Infra;

public static class StringExtensions
{
    public static bool IsNullOrEmpty(this string value) => string.IsNullOrEmpty(value);

    public static bool IsNullOrWhitespace(this string value) => string.IsNullOrWhiteSpace(value);

    public static bool EqualsIgnoreCase(this string value, string other) =>
        string.Equals(value, other, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Throws on a null value, unlike EqualsIgnoreCase, which treats two nulls as equal.
    /// </summary>
    public static bool ContainsIgnoreCase(this string value, string part) =>
        value.Contains(part, StringComparison.OrdinalIgnoreCase);
}
