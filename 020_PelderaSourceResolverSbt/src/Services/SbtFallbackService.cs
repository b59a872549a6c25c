/*
 * Creates and removes stub local ivy modules for dependencies that sbt output names as unresolved.
 * GenerateFallbackFiles pulls distinct module ids from the output, preferring "module not found"
 * warnings over "Error downloading" lines. For each module it fills the embedded ivy.xml template
 * and writes it, with a stub jar, under the user's .ivy2/local folder at
 * organisation/module/revision. It returns only the outermost folders it newly created, and
 * RemoveFallbackFiles deletes those recursively, so the two are called as a pair with that list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Peldera.SourceResolver.Infrastructure.EmbeddedResources;
using Peldera.SourceResolver.Infrastructure.UserContextConfiguration;
using Peldera.Logging.Abstractions.Interfaces;

namespace Peldera.SourceResolver.Sbt.Services;

public sealed class SbtFallbackService : ISbtFallbackService
{
    /// <summary>
    /// Error lines name a module as organisation:module:revision; the greedy groups split on the
    /// last two colons, e.g. "org.foo:bar_2.13:1.0" gives org.foo, bar_2.13 and 1.0.
    /// </summary>
    private const string ErrorModuleNotFoundRegex = @"Error\s*downloading\s*(?<dep>[^\n]*)";
    private const string ErrorModuleDataRegex = @"(?<organisation>.*):(?<module>.*):(?<revision>.*)";

    /// <summary>
    /// Warning lines use the ivy form organisation#module;revision, e.g. "org.foo#bar;1.0" gives
    /// org.foo, bar and 1.0.
    /// </summary>
    private const string WarnModuleNotFoundRegex = @"module\s*not\s*found:\s*(?<dep>[^\n]*)";
    private const string WarnModuleDataRegex = @"(?<organisation>.*)#(?<module>.*);(?<revision>.*)";

    private readonly IUserContext _userContext;

    private readonly IExtendedLogger _logger;

    public SbtFallbackService(IUserContextProvider userContextProvider, IExtendedLogger logger)
    {
        _userContext = userContextProvider.GetUserContext();
        _logger = logger;
    }

    /// <summary>
    /// Returns the outermost folders created, which the caller passes to RemoveFallbackFiles;
    /// skipped modules are not included.
    /// </summary>
    public IEnumerable<string> GenerateFallbackFiles(string commandOutput)
    {
        var failedModules = GetFailedModules(commandOutput);
        // The template is read once and shared by all modules of this call.
        var ivyTemplate = ReadIvyDependencyTemplate();

        var depFolders = failedModules.Select(
            failedModule => { return CreateDependencyFolder(failedModule, ivyTemplate); }
        );

        // Select is lazy, so ToList runs the folder creation exactly once, and the null entries
        // for skipped modules are dropped.
        return depFolders.Where(depFolder => depFolder != null).ToList();
    }

    public void RemoveFallbackFiles(IEnumerable<string> depFolders)
    {
        // Each folder is deleted recursively, and a failure is only logged, so the remaining
        // folders are still removed.
        foreach (var depFolder in depFolders)
        {
            try
            {
                Directory.Delete(depFolder, recursive: true);
            }
            catch (Exception ex)
            {
                _logger.Error($"Failed to delete directory {depFolder} due to an error", ex);
            }
        }
    }

    /// <summary>
    /// Writes a stub ivy.xml and jar under the local ivy folder at organization/module/revision and
    /// returns the outermost folder it created, or null if the path would leave the organization
    /// folder or the revision folder already exists.
    /// </summary>
    private string CreateDependencyFolder(string failedModule, string ivyTemplate)
    {
        // The ivy form is tried first. If neither form matches, all groups are empty, depFolder
        // becomes the ivy local folder itself, and the first containment check below fails, so the
        // module is skipped.
        var matcher = Regex.Match(failedModule, WarnModuleDataRegex, RegexOptions.Multiline | RegexOptions.IgnoreCase);
        if (!matcher.Success)
        {
            matcher = Regex.Match(failedModule, ErrorModuleDataRegex, RegexOptions.Multiline | RegexOptions.IgnoreCase);
        }

        var module = matcher.Groups["module"].Value;
        var revision = matcher.Groups["revision"].Value;
        var organization = matcher.Groups["organisation"].Value;

        var fileContent = ivyTemplate.Replace("@module", module);
        fileContent = fileContent.Replace("@revision", revision);
        fileContent = fileContent.Replace("@organization", organization);

        var depFolder = GetDependencyFolder(organization);

        var fileDir = Path.Combine(depFolder, module, revision);

        // GetFullPath collapses segments such as "..", so an organisation, module or revision that
        // resolves out of its parent folder fails one of these checks.
        if (!IsWithin(GetIvyLocalFolder(), depFolder)
            || !IsWithin(depFolder, fileDir)
            || !IsWithin(depFolder, Path.Combine(fileDir, "jars", $"{module}.jar")))
        {
            _logger.Info($"Skipping fallback files for module {failedModule}, its location is outside the local ivy folder");
            return null;
        }

        // Only folders that did not exist before are handed back for removal, so existing local
        // artifacts are kept.
        var createdFolder = GetFirstNewFolder(depFolder, Path.Combine(depFolder, module), fileDir);
        if (createdFolder == null)
        {
            _logger.Info($"Skipping fallback files for module {failedModule}, its folder already exists");
            return null;
        }

        WriteDependencyXmlFile(fileDir, fileContent);
        WriteDependencyJarFile(fileDir, module);

        return createdFolder;
    }

    /// <summary>
    /// Folders are checked from the outermost inward. For example, if the organisation folder
    /// exists but the module folder does not, the module folder is returned; null means the
    /// revision folder already exists.
    /// </summary>
    private static string GetFirstNewFolder(params string[] folders)
    {
        return folders.FirstOrDefault(folder => !Directory.Exists(folder));
    }

    private string GetDependencyFolder(string organization)
    {
        return Path.Combine(GetIvyLocalFolder(), organization);
    }

    private string GetIvyLocalFolder()
    {
        return Path.Combine(_userContext.GetUserFilePath(), ".ivy2", "local");
    }

    private static bool IsWithin(string baseFolder, string path)
    {
        // A separator is appended to the base so that a sibling such as local/org2 does not count
        // as inside local/org. The ordinal comparison is case-sensitive, and the base does not
        // count as within itself.
        var fullBase = Path.GetFullPath(baseFolder)
            .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
        var fullPath = Path.GetFullPath(path);
        return fullPath.StartsWith(fullBase, StringComparison.Ordinal);
    }

    private IEnumerable<string> GetFailedModules(string commandOutput)
    {
        var matcher = Regex.Matches(commandOutput, WarnModuleNotFoundRegex, RegexOptions.Multiline | RegexOptions.IgnoreCase);
        // Error lines are used only when no warning line matched.
        if (!matcher.Any())
        {
            matcher = Regex.Matches(commandOutput, ErrorModuleNotFoundRegex, RegexOptions.Multiline | RegexOptions.IgnoreCase);
        }

        // The set drops repeats, so a module reported several times gets one stub.
        var failedModules = new HashSet<string>();
        foreach (Match match in matcher)
        {
            failedModules.Add(match.Groups["dep"].Value.Trim());
        }

        return failedModules;
    }

    private string ReadIvyDependencyTemplate()
    {
        using var stream = EmbeddedResourceExtensions.OpenResourceStream(new EmbeddedResourceKey<NamespaceProvider>("Resources.ivy.xml"));
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }

    private void WriteDependencyXmlFile(string fileDir, string fileContent)
    {
        // Write failures are logged, not thrown, so the created folder is still returned for
        // removal.
        try
        {
            var file = new FileInfo(Path.Combine(fileDir, "ivys", "ivy.xml"));
            file.Directory?.Create();
            File.WriteAllText(file.FullName, fileContent);
        }
        catch (Exception ex)
        {
            _logger.Error($"Failed to create dependency xml file {fileDir} due to an error", ex);
        }
    }

    private void WriteDependencyJarFile(string fileDir, string module)
    {
        try
        {
            var file = new FileInfo(Path.Combine(fileDir, "jars", $"{module}.jar"));
            file.Directory?.Create();
            // The same embedded stub jar is copied for every module and named after that module.
            using var stream = EmbeddedResourceExtensions.OpenResourceStream(new EmbeddedResourceKey<NamespaceProvider>("Resources.jar-file.jar"));
            using var writer = file.OpenWrite();
            stream.CopyTo(writer);
        }
        catch (Exception ex)
        {
            _logger.Error($"Failed to create dependency jar file {fileDir} due to an error", ex);
        }
    }
}
