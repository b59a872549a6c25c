/*
 * Holds one node of a result path: its file, position, names and node id, with every field
 * optional.
 */
namespace Peldera.SastCorrelationInfra.Model;

public sealed class SastQueryNode
{
    public int? Column { get; set; }
    public string FileName { get; set; }
    public string FullName { get; set; }
    public int? Length { get; set; }
    public int? Line { get; set; }
    public int? MethodLine { get; set; }
    public string Name { get; set; }
    public int? NodeId { get; set; }
}
