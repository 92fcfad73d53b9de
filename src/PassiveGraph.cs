/*
 * Turns node links into an undirected neighbour map, then runs a breadth-first search for each
 * node's link distance from root nodes within a chosen set. Every root in the set needs an entry
 * in the adjacency map.
 */
using System;
using System.Collections.Generic;

namespace VikingsAscension;

public static class PassiveGraph
{
    /// <summary>Returns the adjacency of valid bidirectional links within the tree.</summary>
    public static Dictionary<string, List<string>> Adjacency(IEnumerable<PassiveNode> nodes)
    {
        var result = new Dictionary<string, List<string>>(StringComparer.Ordinal);
        foreach (var node in nodes) result[node.Id] = new List<string>();
        foreach (var node in nodes)
        {
            foreach (var link in node.Links)
            {
                // Skipping already-present ids means a link listed on both nodes still yields one
                // entry on each side.
                if (!result.ContainsKey(link) || link == node.Id) continue;
                if (!result[node.Id].Contains(link)) result[node.Id].Add(link);
                if (!result[link].Contains(node.Id)) result[link].Add(node.Id);
            }
        }
        return result;
    }
    /// <summary>Breadth-first search from the roots within the given nodes.</summary>
    public static Dictionary<string, int> Distances(IDictionary<string, PassiveNode> nodes,
        Dictionary<string, List<string>> adjacency, ICollection<string> set) =>
        Distances(nodes, adjacency, set, "");

    /// <summary>
    /// With an empty origin every root in the set starts at 0. Given an origin, only that root
    /// starts and other roots are never entered, so paths cannot cross them. Nodes outside the set
    /// are neither counted nor crossed, and unreached nodes are absent from the result. For
    /// example, the chain A(root)-B-C gives A 0, B 1, C 2.
    /// </summary>
    public static Dictionary<string, int> Distances(IDictionary<string, PassiveNode> nodes,
        Dictionary<string, List<string>> adjacency, ICollection<string> set, string origin)
    {
        var distances = new Dictionary<string, int>(StringComparer.Ordinal);
        var queue = new Queue<string>();
        foreach (var id in set)
            if (nodes.TryGetValue(id, out var node) && node.Root && (origin.Length == 0 || id == origin))
            { distances[id] = 0; queue.Enqueue(id); }
        while (queue.Count > 0)
        {
            string id = queue.Dequeue();
            foreach (var link in adjacency[id])
                if (set.Contains(link) && !distances.ContainsKey(link) &&
                    (origin.Length == 0 || !nodes[link].Root || link == origin))
                { distances[link] = distances[id] + 1; queue.Enqueue(link); }
        }
        return distances;
    }
}
