/*
 * Turns comma-separated wildcard file patterns into case-insensitive, anchored regular expressions
 * and tests paths against them. A path matches when any pattern matches either the whole path or
 * just its file name.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Peldera.Infra;

namespace Peldera.SourceResolver.Infrastructure.ScanConfiguration
{
    public sealed class ScanFilePattern
    {
        private const string PatternSeparator = ",";

        public ScanFilePattern()
        {
            Patterns = new List<Regex>();
        }

        public ScanFilePattern(string filePatterns)
        {
            Ensure.NotNull(nameof(filePatterns), filePatterns);

            Patterns = ParseInputPatterns(filePatterns);
        }

        /// <summary>
        /// One pattern per argument, each of which may itself be a comma-separated list.
        /// </summary>
        public ScanFilePattern(params string[] filePatterns)
            : this(string.Join(PatternSeparator, filePatterns))
        {
        }

        /// <summary>
        /// This list is mutable and shared by reference; AppendPatterns adds to this same list.
        /// </summary>
        public List<Regex> Patterns { get; }

        public void AppendPatterns(ScanFilePattern scanFilePattern)
        {
            Ensure.NotNull(nameof(scanFilePattern), scanFilePattern);

            Patterns.AddRange(scanFilePattern.Patterns);
        }

        /// <summary>
        /// Trying the bare name lets a pattern such as a.json match src/a.json, whose full path
        /// does not fit ^a\.json$.
        /// </summary>
        public bool IsMatchingAnyPattern(string fullFilePath)
        {
            Ensure.NotNullOrWhitespace(nameof(fullFilePath), fullFilePath);

            return Patterns.Any(x => x.IsMatch(fullFilePath))
                   || Patterns.Any(x => x.IsMatch(Path.GetFileName(fullFilePath)));
        }

        private static Regex ConvertFilePatternToRegex(string filePattern)
        {
            // For example, *.json is escaped to \*\.json, then \* becomes .*, giving ^.*\.json$; a
            // ? matches exactly one character.
            string regexString = Regex.Escape(filePattern.Trim()).Replace("\\*", ".*").Replace("\\?", ".");
            return new Regex($"^{regexString}$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        }

        private static List<Regex> ParseInputPatterns(string filePatterns)
        {
            // Whitespace-only input gives no patterns; otherwise each comma-separated part is
            // trimmed and converted, so "a, b" yields two regexes.
            return filePatterns.IsNullOrWhitespace()
                       ? StartWithEmptyCollection()
                       : filePatterns.Split(PatternSeparator).Select(ConvertFilePatternToRegex).ToList();
        }

        private static List<Regex> StartWithEmptyCollection()
        {
            return new List<Regex>();
        }
    }
}
