/*
 * Represents parsed Gradle text as a tree of named nodes. Each node keeps its text, a parent link
 * and its children in order. The parser builds the tree by appending children, and the templates
 * read it back down through the read-only Children view.
 */
using System.Collections.Generic;

namespace Peldera.SourceResolver.Gradle.Fallback.Models
{
    public sealed class GradleNode
    {
        private GradleNode _parent;
        private List<GradleNode> _children;

        public string Name { get; }

        public GradleNode(string name, GradleNode parent = null)
        {
            Name = name;
            _parent = parent;
            _children = new List<GradleNode>();
        }

        public void AppendChildNode(GradleNode node)
        {
            _children ??= new List<GradleNode>();
            _children.Add(node);
            // Appending always sets the child's parent to this node, replacing any parent given to
            // the child's constructor.
            node._parent = this;
        }

        public GradleNode GetParent() => _parent;

        public IReadOnlyCollection<GradleNode> Children => _children.AsReadOnly();
    }
}
