/*
 * Builds a random identifier of three hyphen-joined groups of lowercase letters and digits, four,
 * four and two characters long, such as "k3f9-a0zq-7m".
 */
using System;
using System.Linq;

namespace Peldera.SourceResolver.SandboxManagement;

public static class InternalExecutionIdGenerator
{
    public static string GenerateInternalExecutionId() =>
        $"{GenerateUniqueSuffix(4)}-{GenerateUniqueSuffix(4)}-{GenerateUniqueSuffix(2)}";

    private static readonly Random Random = new();
    
    private static string GenerateUniqueSuffix(int length = 4) =>
        new(Enumerable.Range(0, length).Select(_ =>
        {
            var c = Random.Next(36);
            // Draws 0–25 map to 'a'–'z' and 26–35 map to '0'–'9', so a draw of 27 gives '1'.
            return (char)(c < 26 ? 'a' + c : '0' + c - 26);
        }).ToArray());
}
