/*
 * Common shape of every constraint: a kind, tuple deconstruction into kind and reference string,
 * and IComparable ordering.
 */
namespace Peldera.SourceResolver.Carthage.DTO.VersionConstraint
{
    using System;
    using Enum;

    public interface IVersionConstraint : IComparable
    {
        public void Deconstruct(out PackageVersionConstraint constraint, out string version);
        public PackageVersionConstraint Kind();
    }
}
