/*
 * Top-level composer package tree from the "installed" key, starting as an empty list.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Peldera.SourceResolver.Composer.Models
{
    public class ComposerTreeResult
    {
        [JsonProperty("installed")] public List<ComposerDependency> Dependencies { get; set; } = new List<ComposerDependency>();
    }
}
