/*
 * Chooses one of two fallback templates for a Gradle project and applies it in the working
 * directory. Both templates are resolved once in the constructor from the keyed index, under
 * "CommonTemplate" and "AndroidTemplate". GenerateFallbackProject reads the manifest file from the
 * working directory. If any line contains "android", it passes the joined text and the module list
 * to the Android template; otherwise the common template gets them.
 */
using Autofac.Features.Indexed;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Peldera.SourceResolver.Gradle.Fallback.Templates;

namespace Peldera.SourceResolver.Gradle.Fallback
{
    public sealed class GradleFallbackService : IGradleFallbackService
    {
        private readonly IFallbackTemplate _commonTemplate;
        private readonly IFallbackTemplate _androidTemplate;

        public GradleFallbackService(IIndex<string, IFallbackTemplate> fallbackTemplates)
        {
            _commonTemplate = fallbackTemplates["CommonTemplate"];
            _androidTemplate = fallbackTemplates["AndroidTemplate"];
        }

        public void GenerateFallbackProject(string workingDirectory, IEnumerable<string> modules)
        {
            var fileContent = File.ReadAllLines(Path.Combine(workingDirectory, Constants.ManifestFileName));
            var fileContentString = string.Join('\n', fileContent);

            if (IsAndroidProject(fileContent))
            {
                _androidTemplate.ApplyTemplate(workingDirectory, fileContentString, modules);
                return;
            }

            _commonTemplate.ApplyTemplate(workingDirectory, fileContentString, modules);
        }

        private static bool IsAndroidProject(IEnumerable<string> fileContent)
        {
            // The match is a case-sensitive substring test on any line, so a line with only
            // "Android" does not count, but any lowercase mention does.
            return fileContent.Any(lineContent => lineContent.Contains("android"));
        }
    }
}
