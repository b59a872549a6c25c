/*
 * Holds a file's raw bytes together with its name.
 */
using System.Diagnostics.CodeAnalysis;
using Newtonsoft.Json;

namespace Peldera.SourceResolver.PackageManagersDomain.Models
{
    public sealed class FileContent
    {
        public byte[] Content { get; set; }

        public string Name { get; set; }
    }
}
