/*
 * Guard methods for arguments, conditions and paths: ArgumentNullException for null,
 * ArgumentException for empty or whitespace text and false conditions, and FileNotFoundException
 * or DirectoryNotFoundException for missing paths.
 */
namespace Peldera.Infra;

/// <summary>
/// Argument guards. Each throws an ArgumentException naming the checked value when its condition
/// does not hold.
/// </summary>
public static class Ensure
{
    public static void NotNull(string name, object value)
    {
        if (value == null)
        {
            throw new ArgumentNullException(name);
        }
    }

    public static void NotNullOrWhitespace(string name, string value)
    {
        // Whitespace-only text such as "  " fails here, while NotNullOrEmpty lets it through.
        if (string.IsNullOrWhiteSpace(value))
        {
            throw new ArgumentException($"{name} must not be null, empty or whitespace", name);
        }
    }

    public static void NotNullOrEmpty(string name, string value)
    {
        if (string.IsNullOrEmpty(value))
        {
            throw new ArgumentException($"{name} must not be null or empty", name);
        }
    }

    public static void NotNullOrEmpty<T>(string name, IEnumerable<T> value)
    {
        // Null and a sequence with no elements both fail; IsNullOrEmpty calls Any, which starts
        // enumerating a lazy sequence.
        if (value.IsNullOrEmpty())
        {
            throw new ArgumentException($"{name} must not be null or empty", name);
        }
    }

    /// <summary>
    /// The message comes first: Ensure.That("what went wrong", condition).
    /// </summary>
    public static void That(string message, bool condition)
    {
        if (!condition)
        {
            throw new ArgumentException(message);
        }
    }

    public static void FileExists(string path)
    {
        // File.Exists returns false for a directory path, so a folder path fails this check.
        if (!File.Exists(path))
        {
            throw new FileNotFoundException($"File '{path}' does not exist", path);
        }
    }

    public static void DirectoryExists(string path)
    {
        if (!Directory.Exists(path))
        {
            throw new DirectoryNotFoundException($"Directory '{path}' does not exist");
        }
    }
}
