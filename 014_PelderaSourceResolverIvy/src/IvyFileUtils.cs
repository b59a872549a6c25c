/*
 * Prepares an Ant build file for an Ivy report run and manages the files around it.
 * PrepareBuildFile reads the configuration names from the ivy.xml, then adds a new target after
 * the last target of the build file that runs ivy:resolve and then ivy:report for those
 * configurations. GetBuildFileOriginalContent and RestoreBuildFile read and write back the build
 * file text, so a caller can take a snapshot before PrepareBuildFile and restore it after the run.
 * CreateIvyReportsDisposableFolder makes sure the report folder exists and gives the current user
 * exclusive permissions on it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using Peldera.Logging.Abstractions;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.Infrastructure.FileSystem;
using Peldera.SourceResolver.Infrastructure.PermissionsManagement;
using Peldera.SourceResolver.Infrastructure.UserContextConfiguration;
using Peldera.SourceResolver.Infrastructure.Utils;
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.Exceptions;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;

namespace Peldera.SourceResolver.Ivy
{
    public sealed class IvyFileUtils : IIvyFileUtils
    {
        private readonly IFileSystem _fileSystem;
        private readonly IExtendedLogger _logger;
        private readonly IUserContext _userContext;
        private readonly IPermissionsManager _permissionsManager;

        private const string IvyReportFilesDir = "ivyReports";
        private const string ReportGenerationTargetName = "generateIvyReportsForDependencyScan";

        public IvyFileUtils(IFileSystem fileSystem,
            IExtendedLogger logger,
            IUserContextProvider userContextProvider,
            IPermissionsManager permissionsManager)
        {
            _fileSystem = fileSystem;
            _logger = logger;
            // The user context is captured once here, so every report folder this instance secures
            // gets permissions for that same context.
            _userContext = userContextProvider.GetUserContext();
            _permissionsManager = permissionsManager;
        }

        public string GetBuildFileOriginalContent(string workingDirectory, string buildFileRelativeFilePath)
        {
            var buildFilePath = Path.Combine(workingDirectory, buildFileRelativeFilePath);

            return _fileSystem.ReadFile(buildFilePath);
        }

        public void RestoreBuildFile(string baseDirectory, string buildFileRelativePath, string originalContent)
        {
            var buildFilePath = Path.Combine(baseDirectory, buildFileRelativePath);

            _fileSystem.RestoreContent(buildFilePath, originalContent);
        }

        public void PrepareBuildFile(string workingDirectory, string buildFileRelativeFilePath,
            string manifestFileRelativeFilePath)
        {
            var buildFilePath = Path.Combine(workingDirectory, buildFileRelativeFilePath);
            var manifestFilePath = Path.Combine(workingDirectory, manifestFileRelativeFilePath);

            // This copy is what ChangeBuildFile writes back if rewriting fails. The caller keeps
            // its own copy for the final restore.
            var buildFileOriginalContent = GetBuildFileOriginalContent(workingDirectory, buildFileRelativeFilePath);

            // Configurations are read first. If the ivy.xml cannot be read or parsed, the
            // exception is thrown before the build file is touched.
            var ivyConfigurations = FetchConfigurationsFromIvyFile(manifestFilePath);
            ChangeBuildFile(buildFilePath, buildFileOriginalContent, ivyConfigurations);
        }

        public DisposableFolder CreateIvyReportsDisposableFolder(string ivyReportsFolderDir)
        {
            // The folder object is built whether or not the directory exists. Create is called
            // only when Directory.Exists reports the directory missing, and nothing here removes
            // an existing folder's contents.
            var ivyReportsFolder = new DisposableFolder(ivyReportsFolderDir, _logger);

            if (!Directory.Exists(ivyReportsFolderDir))
            {
                ivyReportsFolder.Create();
            }

            // Permissions are assigned in both cases, including for a folder that already existed.
            _permissionsManager.AssignExclusivePermissions(ivyReportsFolderDir, _userContext);

            return ivyReportsFolder;
        }

        private string FetchConfigurationsFromIvyFile(string manifestFileFullPath)
        {
            try
            {
                var manifestFileContent = _fileSystem.ReadFile(manifestFileFullPath);
                var document = new XmlDocument();
                document.LoadXml(manifestFileContent);
                var xRoot = document.DocumentElement;
                // This fallback is used when the document has no root or no configurations
                // element.
                var ivyConfigurations = "default";
                if (xRoot != null)
                {
                    // GetElementsByTagName searches all descendants, so conf elements under every
                    // configurations element are collected in document order.
                    var configurationNodes = xRoot.GetElementsByTagName("configurations");
                    if (configurationNodes.Count > 0)
                    {
                        var configurationList = new List<string>();
                        foreach (XmlElement configurationNode in configurationNodes)
                        {
                            var configurationChildNodes = configurationNode.GetElementsByTagName("conf");
                            foreach (XmlElement configurationChildNode in configurationChildNodes)
                            {
                                // A conf without a name attribute adds null, which string.Join
                                // turns into an empty entry.
                                configurationList.Add(configurationChildNode.Attributes["name"]?.InnerText);
                            }
                        }

                        // For example, confs compile and test give compile,test. A configurations
                        // element with no conf children gives an empty string rather than default.
                        ivyConfigurations = string.Join(',', configurationList.ToArray());
                        _logger.Debug($"Found Ivy configurations: {ivyConfigurations}");
                        return ivyConfigurations;
                    }
                }

                _logger.Debug($"Found Ivy configurations: {ivyConfigurations}");
                return ivyConfigurations;
            }
            catch (Exception e)
            {
                // Any read or parse failure is wrapped, with the full text of the original
                // exception passed along.
                throw new InstallDependenciesFailureException("Error fetching Ivy configurations",
                    ResolvingModuleType.Ivy, string.Empty, "Error fetching Ivy configurations", e.ToString());
            }
        }

        private void ChangeBuildFile(string buildFileFullPath, string buildFileOriginalContent, string ivyConfigurations)
        {
            try
            {
                // The file is read again here. The passed-in original text is used only for
                // restoring on failure.
                var buildFileContent = _fileSystem.ReadFile(buildFileFullPath);
                var document = new XmlDocument();
                document.LoadXml(buildFileContent);
                var xRoot = document.DocumentElement;
                if (xRoot != null)
                {
                    // Target elements are matched at any depth. With three targets, the new one
                    // goes after the third, as a sibling under the same parent.
                    var ivyTargetNodes = xRoot.GetElementsByTagName("target");
                    if (ivyTargetNodes.Count > 0)
                    {
                        var targetNode = ivyTargetNodes.Item(ivyTargetNodes.Count - 1);
                        var ivyNode = CreateIvyTargetNode(document, ivyConfigurations);
                        if (targetNode != null && targetNode.ParentNode != null)
                        {
                            // If the parent is missing, nothing is inserted, yet the document is
                            // still written back below.
                            targetNode.ParentNode.InsertAfter(ivyNode, targetNode);
                        }
                    }

                    // XmlDocument drops insignificant whitespace unless PreserveWhitespace is set,
                    // so the written layout can differ from the original. The caller writes the
                    // saved text back after the run.
                    var outerXml = document.OuterXml;
                    File.WriteAllText(new FileInfo(buildFileFullPath).FullName, outerXml);
                }
            }
            catch (Exception e)
            {
                // The original text is put back before throwing, so a failed rewrite does not
                // leave a modified build file behind.
                _fileSystem.RestoreContent(buildFileFullPath, buildFileOriginalContent);
                throw new InstallDependenciesFailureException("Error changing build.xml file",
                    ResolvingModuleType.Ivy, string.Empty, "Error changing build.xml file", e.ToString());
            }
        }

        private static XmlNode CreateIvyReportNode(XmlDocument doc, string ivyConfigurations)
        {
            // The element is created in the Ivy Ant library namespace with the ivy prefix, so Ant
            // treats it as the Ivy report task.
            var ivyReport = doc.CreateElement("ivy", "report", "antlib:org.apache.ivy.ant");
            var graph = doc.CreateAttribute("graph");
            graph.Value = "false";
            var xsl = doc.CreateAttribute("xsl");
            xsl.Value = "false";
            var xml = doc.CreateAttribute("xml");
            // Only XML reports are requested; graph and XSL output are turned off.
            xml.Value = "true";
            var conf = doc.CreateAttribute("conf");
            conf.Value = ivyConfigurations;
            var todir = doc.CreateAttribute("todir");
            // This is the same ivyReports folder name the resolver builds its report path from.
            todir.Value = "./ivyReports";
            ivyReport.Attributes.Append(graph);
            ivyReport.Attributes.Append(xsl);
            ivyReport.Attributes.Append(xml);
            ivyReport.Attributes.Append(conf);
            ivyReport.Attributes.Append(todir);
            return ivyReport;
        }

        private static XmlNode CreateIvyTargetNode(XmlDocument doc, string ivyConfigurations)
        {
            var ivyReport = CreateIvyReportNode(doc, ivyConfigurations);
            var target = doc.CreateElement("target");
            var name = doc.CreateAttribute("name");
            name.Value = ReportGenerationTargetName;
            var description = doc.CreateAttribute("description");
            description.Value = "Generate Ivy report files";
            target.Attributes.Append(name);
            target.Attributes.Append(description);
            var ivyResolve = doc.CreateElement("ivy", "resolve", "antlib:org.apache.ivy.ant");
            // Ant runs a target's tasks in document order, so resolve runs before report.
            target.AppendChild(ivyResolve);
            target.AppendChild(ivyReport);
            return target;
        }
    }
}
