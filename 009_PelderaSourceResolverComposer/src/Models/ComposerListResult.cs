/*
 * Flat package list read from the "installed" key of composer show output.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Peldera.SourceResolver.Composer.Models
{
    public class ComposerListResult

    {
        [JsonProperty("installed")] public List<ComposerDependency> Dependencies { get; set; }
    }
}
