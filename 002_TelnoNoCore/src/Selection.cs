/*
 * Picks a server location: the requested node, or else the lowest-ping one; null when nothing
 * matches.
 */
namespace TelnoNo.Core;

public static class Selection
{
    public static Location? Choose(IEnumerable<Location> locations,
        string? nodeId,
        IReadOnlyDictionary<string, PingResult> pings)
    {
        // Nodes without a ping time sort last, and the stable ordering keeps input order on ties.
        return nodeId == null
            ? locations.OrderBy(x => pings.GetValueOrDefault(x.NodeId)?.Milliseconds ?? long.MaxValue)
                .FirstOrDefault()
            : locations.FirstOrDefault(x => x.NodeId == nodeId);
    }
}
