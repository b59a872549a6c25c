/*
 * Converts a CxWSResultPath into a SastQueryPath, copying each of its nodes into a SastQueryNode
 * in the same order.
 */
using System.Collections.Generic;
using System.Linq;
using ResultsServiceReference;

namespace Peldera.SastCorrelationInfra.Model;

public sealed class SastQueryPath
{
    public long? PathId { get; set; }
    public int? SimilarityId { get; set; }
    public int? UniqueId { get; set; }
    public List<SastQueryNode> Nodes { get; set; }

    public static SastQueryPath FromAuditResultPath(CxWSResultPath resultPath)
    {
        // PathNodeId is copied into NodeId, and SimilarityId goes through an explicit int cast.
        // UniqueId is left null by this mapping. If resultPath.Nodes is null, Select throws
        // ArgumentNullException.
        return new SastQueryPath
        {
            Nodes = resultPath.Nodes.Select(node => new SastQueryNode
            {
                Column = node.Column,
                FileName = node.FileName,
                FullName = node.FullName,
                Length = node.Length,
                Line = node.Line,
                MethodLine = node.MethodLine,
                Name = node.Name,
                NodeId = node.PathNodeId
            }).ToList(),
            PathId = resultPath.PathId,
            SimilarityId = (int)resultPath.SimilarityId
        };
    }
}
