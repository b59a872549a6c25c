namespace Peldera.Infra;

public static class DirectoryUtils
{
    /// <summary>
    /// CreateDirectory does nothing for a folder that already exists.
    /// </summary>
    public static void CreateIfNotExists(string path) => Directory.CreateDirectory(path);
}
