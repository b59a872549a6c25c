/*
 * Matches source files to SAST languages by file extension, using one list of extension-language
 * pairs that is read in both directions. Grouped by extension it forms the public lookup; grouped
 * by language it drives the two methods. One method sorts files into a bucket per language, and
 * the other reports extensions that no remaining language covers. Both take a set of languages to
 * leave out.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Peldera.Infra;
using Peldera.SastCorrelationInfra.Model;

namespace Peldera.SastCorrelationInfra
{
    public static class SastLanguageProvider
    {
        /// <summary>
        /// ".cshtml" is listed under both CSharp and JavaScript, so such a file goes into both
        /// buckets and stays supported unless both languages are excluded.
        /// </summary>
        private static readonly List<Tuple<string, SastSupportedLanguages>> ExtensionToSupportedLanguagesList = new()
        {
            Tuple.Create(".cs", SastSupportedLanguages.CSharp),

            Tuple.Create(".cshtml", SastSupportedLanguages.CSharp),

            Tuple.Create(".java", SastSupportedLanguages.Java),

            Tuple.Create(".jsp", SastSupportedLanguages.Java),

            Tuple.Create(".js", SastSupportedLanguages.JavaScript),

            Tuple.Create(".jsx", SastSupportedLanguages.JavaScript),

            Tuple.Create(".cjs", SastSupportedLanguages.JavaScript),

            Tuple.Create(".mjs", SastSupportedLanguages.JavaScript),

            Tuple.Create(".ts", SastSupportedLanguages.JavaScript),

            Tuple.Create(".tsx", SastSupportedLanguages.JavaScript),

            Tuple.Create(".cshtml", SastSupportedLanguages.JavaScript),

            Tuple.Create(".py", SastSupportedLanguages.Python)
        };

        /// <summary>
        /// Both lookups are expression-bodied, so every access rebuilds them from the list.
        /// </summary>
        public static ILookup<string, SastSupportedLanguages> ExtensionToSupportedLanguages =>
            ExtensionToSupportedLanguagesList.ToLookup(t => t.Item1, t => t.Item2);

        private static ILookup<SastSupportedLanguages, string> SupportedLanguagesToExtension =>
            ExtensionToSupportedLanguagesList.ToLookup(t => t.Item2, t => t.Item1);

        public static Dictionary<SastSupportedLanguages, List<string>> MapRelevantSourceFilesByLanguages
        (
            IReadOnlyCollection<string> files,
            SastSupportedLanguages[] unSupportedLanguages
        )
        {
            var applicableLanguages =
                new Dictionary<SastSupportedLanguages, List<string>>();

            foreach (var supportedLanguageAndExtensions in SupportedLanguagesToExtension)
            {
                if (unSupportedLanguages.EmptyIfNull().Contains(supportedLanguageAndExtensions.Key))
                    continue;

                // FileInfo.Extension returns the text from the last dot and keeps its case, and
                // the comparison is ordinal. So "a.tar.gz" yields ".gz", and "Main.CS" lands in no
                // bucket. An empty path makes the FileInfo constructor throw.
                var relevantFiles =
                    files.Where(@file => supportedLanguageAndExtensions
                        .Contains(new System.IO.FileInfo(@file).Extension)).ToList();

                // A language with no matching files gets no key at all, so callers cannot expect
                // an entry for every language.
                if (relevantFiles.Any())
                {
                    applicableLanguages.Add(supportedLanguageAndExtensions.Key, relevantFiles);
                }
            }

            return applicableLanguages;
        }

        public static string[] GetUnsupportedFileExtensions
        (
            IReadOnlyCollection<string> files,
            SastSupportedLanguages[] unsupportedLanguages
        )
        {
            var filesExtensions = files
                .Select(@file => new System.IO.FileInfo(@file).Extension)
                .Where(ext => !ext.IsNullOrEmpty())
                .Distinct();

            // Example: files "a.cs", "b.go" and "c.go" with CSharp excluded give the extensions
            // ".cs" and ".go". ".cs" is no longer in the supported set, so the result is ["cs",
            // "go"], with the dots trimmed and duplicates removed.
            var supportedExtensions = SupportedLanguagesToExtension
                .Where(x => !unsupportedLanguages.EmptyIfNull().Contains(x.Key))
                .SelectMany(y => y)
                .Distinct()
                .ToHashSet();

            return filesExtensions
                .Where(ext => !supportedExtensions.Contains(ext))
                .Select(ext => ext.TrimStart('.'))
                .ToArray();
        }
    }
}
