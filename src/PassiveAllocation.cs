/*
 * Keeps a player's pending skill-point picks on top of a learned set and answers, for each node,
 * whether it can be taken and at what cost. Nodes are indexed by id and turned into an adjacency
 * map once in the constructor. The learned set, point budget, class rule and primary-class source
 * are references or callbacks that are read fresh on each query, so changes made by the owner show
 * up without a rebuild. Path runs a cheapest-first search from active neighbours and permitted
 * roots, and Block and Allocate build on it. Remove, Subtree and Prune use PassiveGraph.Distances
 * over the current result to drop picks that lose their connection. Attribute choices for pending
 * travel nodes sit beside Pending and are dropped with them.
 */
namespace VikingsAscension;

using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// Rebuilds Vikings Skill Tree passive allocation independently from Valheim
/// and its user interface.
/// </summary>
public sealed class PassiveAllocation
{
    private readonly Dictionary<string, PassiveNode> _nodes = new(StringComparer.Ordinal);
    /// <summary>
    /// Neighbour ids per node, built once from the node set by PassiveGraph.Adjacency.
    /// </summary>
    private readonly Dictionary<string, List<string>> _links;

    /// <summary>
    /// Picks not yet committed, in the order they were added; Prune relies on this order when it
    /// drops the last entry first.
    /// </summary>
    public readonly List<string> Pending = [];
    /// <summary>
    /// Held by reference rather than copied, so changes made by the owner are seen on the next
    /// query.
    /// </summary>
    private readonly ISet<string> _learned;
    private readonly Func<int> _available;
    /// <summary>
    /// Class rule: given a set of class groups, says whether that combination is permitted.
    /// </summary>
    private readonly Func<ICollection<string>, bool> _allows;
    private readonly Func<string> _primary;
    private readonly bool _combat;
    /// <summary>
    /// Maps a class key to the id of that class's root node; only roots whose class key is in
    /// AscensionTreeData.ClassKeys are included.
    /// </summary>
    private readonly Dictionary<string, string> _origins;
    private readonly IReadOnlyDictionary<string, PassiveAttribute> _attributes;
    /// <summary>
    /// Attribute choices made for pending nodes, kept apart from the stored choices in _attributes.
    /// </summary>
    private readonly Dictionary<string, PassiveAttribute> _pendingAttributes = new(StringComparer.Ordinal);

    public PassiveAllocation(
        IEnumerable<PassiveNode> nodes,
        ISet<string> learned,
        Func<int> available,
        Func<ICollection<string>, bool> allows)
        : this(nodes, learned, available, allows, null)
    {
    }

    public PassiveAllocation(
        IEnumerable<PassiveNode> nodes,
        ISet<string> learned,
        Func<int> available,
        Func<ICollection<string>, bool> allows,
        Func<string>? primary)
        : this(nodes, learned, available, allows, primary, null)
    {
    }

    public PassiveAllocation(
        IEnumerable<PassiveNode> nodes,
        ISet<string> learned,
        Func<int> available,
        Func<ICollection<string>, bool> allows,
        Func<string>? primary,
        IReadOnlyDictionary<string, PassiveAttribute>? attributes)
    {
        // A missing attribute map or primary callback falls back to an empty value, so later
        // lookups need no null checks.
        _attributes = attributes ?? new Dictionary<string, PassiveAttribute>();
        _primary = primary ?? (() => "");
        _learned = learned;
        _available = available;
        _allows = allows;
        // A duplicate id in the input keeps the last node seen.
        foreach (var node in nodes) _nodes[node.Id] = node;
        _links = PassiveGraph.Adjacency(_nodes.Values);
        // ToDictionary throws if two qualifying roots share a class key, so each class may have at
        // most one origin.
        _origins = _nodes.Values
            .Where(node => node.Root && AscensionTreeData.ClassKeys.Contains(AscensionRules.ClassKey(node.Group)))
            .ToDictionary(node => AscensionRules.ClassKey(node.Group), node => node.Id);
        // Combat mode is on only when at least one class origin exists; with none, Origin is
        // always empty and roots never lock each other.
        _combat = _origins.Count > 0;
    }

    private string Origin
    {
        // The class is taken from the primary callback first, then resolved from learned ids, then
        // from the first pending pick's group. For example, with nothing learned and Pending = [x]
        // in group g, the result is the root stored under ClassKey(g), or the marker string when g
        // has no root.
        get
        {
            if (!_combat) return "";
            var group = _primary();
            if (group.Length == 0 && _learned.Count > 0)
                group = AscensionRules.ResolvePrimaryClass(_nodes.Values, _learned.ToList());
            if (group.Length == 0 && Pending.Count > 0) group = _nodes[Pending[0]].Group;
            if (group.Length == 0) return "";
            return _origins.TryGetValue(AscensionRules.ClassKey(group), out var origin)
                ? origin
                : "missing-origin";
        }
    }

    private Dictionary<string, int> Connected(ICollection<string> ids)
    {
        // Callers treat an id that is absent from the returned map as disconnected.
        return PassiveGraph.Distances(_nodes, _links, ids, Origin);
    }

    public int Cost(IEnumerable<string> ids)
    {
        // Unknown ids count as zero, so stale pending ids add nothing to the cost.
        return ids.Sum(id => _nodes.TryGetValue(id, out var node) ? node.Cost : 0);
    }

    /// <summary>Points left after pending allocations.</summary>
    public int Remaining => _available() - Cost(Pending);

    public bool HasChanges => Pending.Count > 0;

    public bool Active(string id) => Pending.Contains(id) || _learned.Contains(id);

    public PassiveState State(PassiveNode node)
    {
        if (_learned.Contains(node.Id)) return PassiveState.Learned;
        if (Pending.Contains(node.Id)) return PassiveState.Pending;

        // A class origin is unique among all classes, pending ones included.
        if (_combat && node.Root && Origin.Length > 0 && node.Id != Origin)
            return PassiveState.Locked;

        // A root with no origin set, or the origin itself, is available without neighbours; every
        // other node needs at least one learned or pending neighbour.
        if (!node.Root || _combat && Origin.Length > 0 && Origin != node.Id)
        {
            if (!_links[node.Id].Any(Active))
                return PassiveState.Locked;
        }
        return PassiveState.Available;
    }

    /// <summary>Classes named by the supplied set of passives.</summary>
    public HashSet<string> Classes(IEnumerable<string> ids)
    {
        // Unknown ids are skipped, and duplicate groups collapse because the result is a set.
        return new(ids.Where(_nodes.ContainsKey)
            .Select(id => _nodes[id].Group), StringComparer.Ordinal);
    }

    /// <summary>Classes named by learned points plus pending allocations.</summary>
    public HashSet<string> ActiveClasses => Classes(Result());

    /// <summary>
    /// Passive ids that must be added before the node becomes active.
    /// Returns an empty list when it is active or cannot be joined to
    /// the tree.
    /// </summary>
    public List<string> Path(PassiveNode node)
    {
        if (Active(node.Id)) return [];

        var activeClasses = ActiveClasses;
        // Only groups that can join the current classes without breaking the class rule are kept;
        // the search never enters nodes outside them.
        var allowed = _nodes.Values.Select(n => n.Group).Distinct()
            .Where(group => _allows(new HashSet<string>(activeClasses) { group })).ToList();
        var cost = new Dictionary<string, int>(StringComparer.Ordinal);
        var previous = new Dictionary<string, string>(StringComparer.Ordinal);
        // Ordered by cost, then id. A SortedSet entry must be removed by its exact old tuple
        // before it is re-added, which is why Reach removes (known, id) first.
        var open = new SortedSet<(int Cost, string Id)>();

        // Relaxes one node, and a path's cost includes the entered node's own cost: entering a
        // node of cost 2 from a total of 3 gives 5. Active nodes, disallowed groups and foreign
        // roots are never entered, and an empty from marks the start of a path.
        void Reach(string id, string from, int baseCost)
        {
            if (Active(id) || !allowed.Contains(_nodes[id].Group) ||
                _combat && _nodes[id].Root && Origin.Length > 0 && id != Origin) return;
            var total = baseCost + _nodes[id].Cost;
            if (cost.TryGetValue(id, out var known) && known <= total) return;
            if (cost.ContainsKey(id)) open.Remove((known, id));
            cost[id] = total;
            previous[id] = from;
            open.Add((total, id));
        }

        // Seeds the search from neighbours of every active node and from permitted roots, each at
        // its own cost, so a path never repeats nodes that are already active.
        foreach (var entry in _nodes.Values)
        {
            if (Active(entry.Id))
            {
                foreach (var link in _links[entry.Id]) Reach(link, "", 0);
            }
            else if (entry.Root && (!_combat || Origin.Length == 0 || Origin == entry.Id))
            {
                Reach(entry.Id, "", 0);
            }
        }
        while (open.Count > 0)
        {
            var next = open.Min;
            open.Remove(next);
            // The search stops as soon as the target is taken from the queue.
            if (next.Id == node.Id) break;
            foreach (var link in _links[next.Id])
                Reach(link, next.Id, next.Cost);
        }

        var path = new List<string>();
        if (!cost.ContainsKey(node.Id)) return path;
        // Walks back until the empty start marker. For example, root r, then a, then target t
        // gives t, a, r, which is reversed to r, a, t.
        for (var current = node.Id; current.Length > 0; current = previous[current])
            path.Add(current);
        path.Reverse();
        return path;
    }

    public PassiveBlock Block(PassiveNode node)
    {
        var path = Path(node);
        if (Active(node.Id)) return PassiveBlock.None;
        // The node's own class is checked before reachability, so a class conflict is reported
        // even when the node is also unreachable.
        if (!_allows(Classes(Result().Append(node.Id))))
            return PassiveBlock.Class;
        if (path.Count == 0) return PassiveBlock.Connection;
        // The path may pass through other groups, so the whole path is checked against the class
        // rule as well.
        if (!_allows(Classes(Result().Concat(path)))) return PassiveBlock.Class;
        // Example: with Remaining 3, a path costing 1+2 gives None; one costing 1+3 gives Points.
        return Cost(path) <= Remaining ? PassiveBlock.None : PassiveBlock.Points;
    }

    public List<string> Subtree(PassiveNode node)
    {
        // Returns the node plus every pending id cut off from the origin once it is gone; learned
        // ids stay in the check and can still carry connections.
        if (!Pending.Contains(node.Id)) return [];
        var remaining = Result();
        remaining.Remove(node.Id);
        var connected = Connected(remaining);
        return [node.Id, .. Pending.Where(id =>
            id != node.Id && !connected.ContainsKey(id))];
    }

    public List<string> LearnedSubtree(PassiveNode node)
    {
        // Same as Subtree but for a learned node: returns learned ids cut off by its removal, with
        // pending picks still counting as connectors.
        if (!_learned.Contains(node.Id)) return [];
        var remaining = Result();
        remaining.Remove(node.Id);
        var connected = Connected(remaining);
        return [node.Id, .. _learned.Where(id =>
            id != node.Id && !connected.ContainsKey(id))];
    }

    public bool Allocate(PassiveNode node)
    {
        var path = Path(node);
        // An empty path means the node is already active or unreachable, and either case refuses
        // the allocation.
        if (path.Count == 0 || Block(node) != PassiveBlock.None) return false;
        Pending.AddRange(path);
        return true;
    }

    public bool Remove(PassiveNode node)
    {
        if (!Pending.Contains(node.Id)) return false;
        // Dependent picks are removed along with their attribute choices.
        foreach (var id in Subtree(node))
        {
            Pending.Remove(id);
            _pendingAttributes.Remove(id);
        }
        return true;
    }

    public void Clear()
    {
        Pending.Clear();
        _pendingAttributes.Clear();
    }

    /// <summary>
    /// Removes stale pending ids and any pending passives whose connection
    /// was removed by the player or by a changed budget.
    /// </summary>
    public void Prune()
    {
        // First drops ids that are now learned or no longer in the node set, then anything
        // disconnected.
        Pending.RemoveAll(id => _learned.Contains(id) || !_nodes.ContainsKey(id));
        var connected = Connected(Result());
        Pending.RemoveAll(id => !connected.ContainsKey(id));
        // While the picks are over budget or break the class rule, drops the newest pick and
        // whatever it disconnects; the loop ends at the latest when Pending is empty.
        while ((Remaining < 0 || !_allows(ActiveClasses)) && Pending.Count > 0)
        {
            Pending.RemoveAt(Pending.Count - 1);
            connected = Connected(Result());
            Pending.RemoveAll(id => !connected.ContainsKey(id));
        }
        PruneAttributes();
    }

    private void PruneAttributes()
    {
        // ToList copies the keys so the dictionary can be changed inside the loop.
        foreach (var id in _pendingAttributes.Keys.Where(id => !Pending.Contains(id)).ToList())
            _pendingAttributes.Remove(id);
    }

    public PassiveAttribute Attribute(PassiveNode node)
    {
        // A pending choice overrides a stored one only while its node is still pending.
        if (Pending.Contains(node.Id) && _pendingAttributes.TryGetValue(node.Id, out var pending))
            return pending;
        return _attributes.TryGetValue(node.Id, out var attribute) ? attribute : PassiveAttribute.None;
    }

    public Dictionary<string, PassiveAttribute> ResultAttributes()
    {
        // Stored choices count only for learned nodes, and pending choices are laid on top of
        // them.
        var result = _attributes.Where(pair => _learned.Contains(pair.Key))
            .ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.Ordinal);
        foreach (var pair in _pendingAttributes)
            if (Pending.Contains(pair.Key)) result[pair.Key] = pair.Value;
        return result;
    }

    public bool ChooseAttribute(PassiveNode node, PassiveAttribute attribute)
    {
        if (!Pending.Contains(node.Id) || !PassiveAttributes.Eligible(node) ||
            !PassiveAttributes.Valid(attribute))
            return false;
        _pendingAttributes[node.Id] = attribute;
        return true;
    }

    public bool AttributesComplete =>
        PassiveAttributes.Complete(_nodes.Values, Result(), ResultAttributes());

    public HashSet<string> Result()
    {
        var result = new HashSet<string>(_learned, StringComparer.Ordinal);
        result.UnionWith(Pending);
        return result;
    }

    public bool IsValid(int budget)
    {
        var result = Result();
        // Every id must be known, fit the budget and pass the class rule, and the distance map
        // must have as many entries as the result.
        return result.All(_nodes.ContainsKey) && Cost(result) <= budget &&
            _allows(Classes(result)) && Connected(result).Count == result.Count;
    }

    public static SortedDictionary<string, float> Totals(
        IEnumerable<PassiveNode> nodes,
        ICollection<string> ids,
        Func<string, float, float>? scale = null)
    {
        // Uses no attribute choices and default settings, so qualifying travel nodes contribute
        // nothing here.
        return Totals(nodes, ids, scale, null, new ExperienceSettings());
    }

    public static SortedDictionary<string, float> Totals(
        IEnumerable<PassiveNode> nodes,
        ICollection<string> ids,
        Func<string, float, float>? scale,
        IReadOnlyDictionary<string, PassiveAttribute>? attributes,
        ExperienceSettings settings)
    {
        var result = new SortedDictionary<string, float>(StringComparer.Ordinal);
        foreach (var node in nodes)
        {
            if (!ids.Contains(node.Id)) continue;
            // Effects of travel nodes come from their attribute choice. When scale is given it
            // transforms each value before summing; for example, two nodes giving key k 5 and 3
            // total 8.
            foreach (var effect in PassiveAttributes.Effects(node, attributes, settings))
                result[effect.Key] = (result.TryGetValue(effect.Key, out var current) ? current : 0f)
                    + (scale == null ? effect.Value : scale(effect.Key, effect.Value));
        }
        return result;
    }
}
