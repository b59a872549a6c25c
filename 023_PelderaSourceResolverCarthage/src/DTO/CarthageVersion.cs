/*
 * Parses, orders and prints Carthage-style version strings. Such a string is a numeric version of
 * two to four parts, optionally followed by a '-' or '+' modifier, a letters-only tag, an optional
 * '.' and one or two pre-release numbers. Parsing splits a regex match into a System.Version and
 * the pre-release parts. CompareTo orders versions by those parts in turn, and Equals is built on
 * it.
 */
namespace Peldera.SourceResolver.Carthage.DTO
{
    using System;
    using System.Text.RegularExpressions;


    public sealed class CarthageVersion : ICloneable, IComparable, IComparable<CarthageVersion>, IEquatable<CarthageVersion>
    {
        /// <summary>
        /// The version group needs at least major.minor, so "1" alone does not match. Example:
        /// "1.2.3-beta.4.5" gives version 1.2.3, modifier '-', tag "beta", separator "." and
        /// pre-release numbers 4 and 5.
        /// </summary>
        private static readonly Regex VersionMatcher = new Regex(@"^(?<version>(?<major>\d+)(\.(?<minor>\d+)(\.(?<build>\d+)(\.(?<revision>\d+))?)?))((?<pr_modifier>[-+])(?<pr_tag>[a-zA-Z]+)(?<pr_number_separator>\.)?(?<prerelease>(?<pr_major>\d+)(\.(?<pr_minor>\d+))?)?)?$", RegexOptions.Compiled);

        public CarthageVersion(string input)
        {
            Initialize(input);
        }

        /// <summary>
        /// main must be a Version or MainVersion ends up null. preReleaseTag must not be null,
        /// because Clone is called on it.
        /// </summary>
        public CarthageVersion(ICloneable main, char? preReleaseModifier, string preReleaseTag, string preReleaseNumberSeparator, int? preReleaseMajor, int? preReleaseMinor)
        {
            MainVersion = main.Clone() as Version;

            PreReleaseTag = preReleaseTag.Clone() as string;
            PreReleaseModifier = preReleaseModifier;
            PreReleaseNumberSeparator = preReleaseNumberSeparator;
            PreReleaseMajor = preReleaseMajor;
            PreReleaseMinor = preReleaseMinor;
        }

        private Version MainVersion { get; set; }
        private int? PreReleaseMajor { get; set; }
        private int? PreReleaseMinor { get; set; }
        private string PreReleaseTag { get; set; }
        private char? PreReleaseModifier { get; set; }
        private string PreReleaseNumberSeparator { get; set; }

        /// <summary>
        /// Unmatched optional groups yield empty strings, so a plain "1.2" leaves the tag and
        /// separator empty and the modifier and numbers null.
        /// </summary>
        private void Initialize(string input)
        {
            var match = VersionMatcher.Match(input);

            if (!match.Success)
            {
                throw new InvalidOperationException("Input is not a valid Carthage version descriptor");
            }

            var version = match.Groups["version"].Value;

            MainVersion = new Version(version);

            if (match.Groups["pr_modifier"].Success)
            {
                var preReleaseModifier = match.Groups["pr_modifier"].Value;
                PreReleaseModifier = preReleaseModifier[0];
            }

            var preReleaseTag = match.Groups["pr_tag"].Value;
            var preReleaseNumberSeparator = match.Groups["pr_number_separator"].Value;
            PreReleaseTag = preReleaseTag;
            PreReleaseNumberSeparator = preReleaseNumberSeparator;

            if (match.Groups["pr_major"].Success)
            {
                PreReleaseMajor = int.Parse(match.Groups["pr_major"].Value);
            }
            if (match.Groups["pr_minor"].Success)
            {
                PreReleaseMinor = int.Parse(match.Groups["pr_minor"].Value);
            }
        }

        public object Clone()
        {
            return new CarthageVersion(MainVersion, PreReleaseModifier, PreReleaseTag, PreReleaseNumberSeparator, PreReleaseMajor, PreReleaseMinor);
        }

        /// <summary>
        /// The same instance compares as 0; null or any other type returns -1.
        /// </summary>
        public int CompareTo(object obj)
        {
            if (obj == this) return 0;
            if (!(obj is CarthageVersion cpv)) return -1;

            return CompareTo(cpv);
        }

        /// <summary>
        /// Order is main version, then presence of a tag, then tag text, then modifier, then the
        /// two pre-release numbers. The separator is ignored, so "1.0-beta.1" and "1.0-beta1"
        /// compare equal.
        /// </summary>
        public int CompareTo(CarthageVersion other)
        {
            // compare main release
            var comparison = MainVersion.CompareTo(other.MainVersion);
            if (comparison != 0)
            {
                return comparison;
            }

            // compare pre release tags; a plain release orders after its pre-releases
            if (String.IsNullOrEmpty(PreReleaseTag) != String.IsNullOrEmpty(other.PreReleaseTag))
            {
                return String.IsNullOrEmpty(PreReleaseTag) ? 1 : -1;
            }
            comparison = String.Compare(PreReleaseTag, other.PreReleaseTag, StringComparison.InvariantCulture);
            if (comparison != 0)
            {
                return comparison;
            }

            // compare pre release modifier
            var preReleaseModifierComparison = PreReleaseModifier?.CompareTo(other.PreReleaseModifier);
            // This step runs only when this version has a modifier. '+' sorts before '-', so with
            // equal tags 1.0-beta1 follows 1.0+beta1. For parsed versions, equal non-empty tags
            // imply that both have a modifier.
            if (preReleaseModifierComparison.HasValue && preReleaseModifierComparison != 0)
            {
                return preReleaseModifierComparison.Value;
            }

            // A number that is present orders after one that is absent, so 1.0-beta orders before
            // 1.0-beta1, and beta1 before beta1.2.
            foreach (var accessor in new Func<CarthageVersion, int?>[] {
                carthageVersion => carthageVersion.PreReleaseMajor,
                carthageVersion => carthageVersion.PreReleaseMinor
                 })
            {
                var a = accessor(this);
                var b = accessor(other);

                if (a.HasValue && b.HasValue)
                {
                    comparison = a.Value.CompareTo(b.Value);
                    if (comparison != 0)
                    {
                        return comparison;
                    }
                }
                else if (a.HasValue)
                {
                    return 1;
                }
                else if (b.HasValue)
                {
                    return -1;
                }
            }

            return 0;
        }

        /// <summary>
        /// Equality means CompareTo returns 0, not that every field matches.
        /// </summary>
        public bool Equals(CarthageVersion other)
        {
            return CompareTo(other) == 0;
        }


        /// <summary>
        /// Checks the pattern first, so the constructor, which throws on a mismatch, is reached
        /// only with valid input.
        /// </summary>
        public static bool TryParse(string input, out CarthageVersion version)
        {
            if (!VersionMatcher.IsMatch(input))
            {
                version = null;
                return false;
            }

            version = new CarthageVersion(input);
            return true;
        }

        /// <summary>
        /// Null parts print as nothing, so, for example, "2.0+rc1" prints back as "2.0+rc1".
        /// </summary>
        public override string ToString()
        {
            var preReleaseNumber = PreReleaseMinor == null ? $"{PreReleaseMajor}" : $"{PreReleaseMajor}.{PreReleaseMinor}";

            return $"{MainVersion}{PreReleaseModifier}{PreReleaseTag}{PreReleaseNumberSeparator}{preReleaseNumber}";
        }

        /// <summary>
        /// Throws InvalidOperationException for input that does not match; TryParse avoids that.
        /// </summary>
        public static CarthageVersion Parse(string input)
        {
            return new CarthageVersion(input);
        }
    }
}
