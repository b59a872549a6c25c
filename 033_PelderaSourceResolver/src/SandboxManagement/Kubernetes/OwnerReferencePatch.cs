/*
 * Builds a YAML metadata fragment with one owner reference, marked as controller and blocking
 * owner deletion.
 */
using System.Text;
using Peldera.SourceResolver.Infrastructure.Utils;

namespace Peldera.SourceResolver.SandboxManagement.Kubernetes;

public static class OwnerReferencePatch
{
    /// <summary>
    /// The indents 0, 2, 4 and 6 nest the owner fields under a single list item.
    /// </summary>
    public static string Build(string apiVersion, string kind, string name, string uid)
    {
        var sb = new StringBuilder();

        sb.AppendIndentString("metadata:", 0);
        sb.AppendIndentString("ownerReferences:", 2);
        sb.AppendIndentString($"- apiVersion: {apiVersion}", 4);
        sb.AppendIndentString($"kind: {kind}", 6);
        sb.AppendIndentString($"name: {name}", 6);
        sb.AppendIndentString($"uid: {uid}", 6);
        sb.AppendIndentString("controller: true", 6);
        sb.AppendIndentString("blockOwnerDeletion: true", 6);

        return sb.ToString();
    }
}
