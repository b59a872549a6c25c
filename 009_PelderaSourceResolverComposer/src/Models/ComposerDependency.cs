/*
 * One composer package node; its JSON "requires" entries deserialize recursively into
 * Dependencies, which starts as an empty list.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Peldera.SourceResolver.Composer.Models
{
    public sealed class ComposerDependency
    {
        public string Name { get; set; }
        public string Version { get; set; }
        public string Description { get; set; }

        [JsonProperty("requires")] public List<ComposerDependency> Dependencies { get; set; } = new List<ComposerDependency>();
    }
}
