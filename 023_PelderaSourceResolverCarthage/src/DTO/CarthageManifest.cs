/*
 * Holds the packages read from one Carthage manifest as a list tagged with a single origin; the
 * public constructor uses Regular, and the protected one also adds the given packages, skipping
 * nulls.
 */
using System.Collections.Generic;
using System.Linq;
using Peldera.SourceResolver.Carthage.DTO.Enum;

namespace Peldera.SourceResolver.Carthage.DTO
{
    public class CarthageManifest : List<CarthagePackage>
    {
        public PackageOrigin Origin { get; }

        public CarthageManifest() : this(PackageOrigin.Regular)
        {
        }
        
        CarthageManifest(PackageOrigin origin)
        {
            Origin = origin;
        }
        
        protected CarthageManifest(PackageOrigin origin, IEnumerable<CarthagePackage> elems) : this(origin)
        {
            AddRange(elems.Where(package => package != null));
        }
    }
}
