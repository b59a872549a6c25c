using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Peldera.SourceResolver.Carthage.DTO.Enum;
using Peldera.SourceResolver.Carthage.Extensions;

namespace Peldera.SourceResolver.Carthage.DTO
{
    public sealed class CarthageManifestFile : CarthageManifest
    {
        private readonly ManifestOrigin _manifestSource;
        public ManifestOrigin ManifestOrigin => _manifestSource;

        public string Path { get; }

        private CarthageManifestFile(PackageOrigin origin, IEnumerable<CarthagePackage> elems) : base(origin, elems)
        {
        }

        public CarthageManifestFile(PackageOrigin origin, ManifestOrigin manifestSource, string path, IEnumerable<CarthagePackage> elems) : this(origin, elems)
        {
            _manifestSource = manifestSource;
            Path = path;
        }

        /// <summary>
        /// Blank lines and lines starting with "#" after optional whitespace are skipped before
        /// parsing.
        /// </summary>
        public CarthageManifestFile(PackageOrigin origin, ManifestOrigin manifestSource, string path, IEnumerable<string> elems) : 
            this(origin, manifestSource, path ,
                elems
                    .Where(content => !string.IsNullOrWhiteSpace(content))
                    .Where(content => !IsCommentLine(content))
                    .Select(x => x.ToCarthagePackage(origin))
            )
        {
        }

        async static Task<IEnumerable<CarthagePackage>> ToCarthagePackages(IAsyncEnumerable<string> elements, PackageOrigin origin)
        {
            var packages = new List<CarthagePackage>();

            // Unlike the line-based constructor, this path does not skip comment lines.
            await foreach (var element in elements)
            {
                if(string.IsNullOrWhiteSpace(element))
                    continue;

                packages.Add(element.ToCarthagePackage(origin));
            }

            return packages;
        }
        
        public CarthageManifestFile(PackageOrigin origin, ManifestOrigin manifestSource, string path, IAsyncEnumerable<string> elems) :
            this(origin, manifestSource, path, ToCarthagePackages(elems, origin).Result)
        {
        }

        private static readonly Regex CommentLineMatcher = new Regex(@"^\s*#", RegexOptions.Compiled);
        
        private static bool IsCommentLine(string lineContent)
            => CommentLineMatcher.IsMatch(lineContent);
    }
}
