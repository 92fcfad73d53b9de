/*
 * Builds and repaints a passive-skill tree as Unity UI objects held in static lists. Build lays
 * out sector fog, road meshes, the class portrait and node widgets, and it first straightens
 * travel roads onto fitted curves, which both node positions and link shapes then read. Paint maps
 * each allocation state, plus the refund preview and hover, onto colours, sprites, widths and
 * scale targets. Tick eases hovered nodes toward their scale and throttles fog animation, and
 * Pulse drives the glow of pending nodes. Build must run before the other calls, because it calls
 * Clear and refills all shared state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace VikingsAscension;

internal static class AscensionTreeGraph
{
    /// <summary>
    /// Per-node widgets plus the animation state that Paint sets and Tick and Pulse consume; Scale
    /// is the current size factor and Target the one Tick eases toward.
    /// </summary>
    private sealed class NodeView
    {
        internal PassiveNode Node = null!;
        internal RectTransform Rect = null!;
        internal Image Glow = null!;
        internal Image Ring = null!;
        internal Image Icon = null!;
        internal Image? Outer;
        internal Color GlowColor;
        internal Color Gem;
        /// <summary>
        /// Set only for root nodes, where Paint uses it instead of the state colour for the outer
        /// ring.
        /// </summary>
        internal Color? Sector;
        internal bool Pulsing, Jewel, Textured, Decorated;
        internal float Scale = 1f;
        internal float Target = 1f;
    }

    /// <summary>
    /// One drawn link; Body and Halo share the same point array but live in different meshes, so
    /// their colours and widths can be set separately.
    /// </summary>
    private sealed class LineView
    {
        internal PassiveNode A = null!;
        internal PassiveNode B = null!;
        internal AscensionLineMesh.Strip Body = null!;
        internal AscensionLineMesh.Strip Halo = null!;
    }

    private const float HoverScale = 1.06f;
    private const float FogRate = 0.05f;
    private static readonly List<NodeView> Nodes = new();
    private static readonly List<LineView> Lines = new();
    private static readonly List<AscensionLineMesh> Meshes = new();
    private static readonly List<AscensionFog> Fogs = new();
    /// <summary>
    /// Views whose Scale has not yet reached Target; Tick removes a view once it settles or its
    /// rect is destroyed.
    /// </summary>
    private static readonly HashSet<NodeView> Scaling = new();
    private static readonly Dictionary<string, Color> SectorColors = new();
    /// <summary>
    /// Node positions moved onto fitted road curves by PrepareRoads; Position falls back to the
    /// node's own X and Y.
    /// </summary>
    private static readonly Dictionary<string, Vector2> RoadPositions = new();
    /// <summary>
    /// Pre-sampled road segments, stored under both (from, to) orders so Points can look up either
    /// direction.
    /// </summary>
    private static readonly Dictionary<(string From, string To), Vector2[]> RoadPaths = new();
    private static float _nextFog;
    private static TreeKind _kind;
    private static Image? _origin;
    private static string? _originKey;
    private static Color Alpha(Color color,float alpha){return new(color.r,color.g,color.b,alpha);}

    /// <summary>
    /// Returns null when the node has no view, for example before Build or after Clear.
    /// </summary>
    internal static RectTransform? RectOf(PassiveNode node) => Nodes.FirstOrDefault(view => view.Node == node)?.Rect;

    /// <summary>
    /// Precedence decides overlapping flags: a keystone root gets 62, and a travel node that is
    /// also major gets 42.
    /// </summary>
    private static float Size(PassiveNode node) =>
        node.Keystone ? 62 : node.Root ? 52 : node.Major ? 42 : node.Travel ? 18 : 20;

    private static Sprite? RoadIcon(PassiveAttribute attribute) => AscensionAssets.Optional(attribute switch
    {
        PassiveAttribute.Strength => "road_strength",
        PassiveAttribute.Intelligence => "road_intelligence",
        PassiveAttribute.Resistance => "road_dexterity",
        _ => "road_neutral"
    });

    /// <summary>
    /// Returns the content radius needed, the farthest node distance from the origin plus 130; an
    /// empty node list throws in Max, and duplicate ids throw in ToDictionary.
    /// </summary>
    internal static float Build(RectTransform content, TreeKind kind)
    {
        Clear();
        _kind = kind;
        var nodes = AscensionPlugin.Trees(kind).Nodes;
        var byId = nodes.ToDictionary(node => node.Id);
        // The roots are created in this order so that fog draws beneath lines, lines beneath
        // glows, and glows beneath nodes.
        var fogRoot = AscensionKit.Rect(content, "Fogs", Vector2.zero, Vector2.zero);
        var lineRoot = AscensionKit.Rect(content, "Lines", Vector2.zero, Vector2.zero);
        var glowRoot = AscensionKit.Rect(content, "Glows", Vector2.zero, Vector2.zero);
        glowRoot.gameObject.AddComponent<Canvas>();
        var nodeRoot = AscensionKit.Rect(content, "Nodes", Vector2.zero, Vector2.zero);
        var radius = nodes.Max(node => new Vector2(node.X, node.Y).magnitude);
        var index = 0;
        var halos = new Dictionary<string, AscensionLineMesh>();
        var bodies = new Dictionary<string, AscensionLineMesh>();
        // Each group gets a colour, a fog patch centred on its mean position and sized 5% past its
        // farthest member, and a halo mesh; the index also staggers the fog phase by 17.3 per
        // group.
        foreach (var group in nodes.GroupBy(node => node.Group))
        {
            var color = kind == TreeKind.Exploration
                ? AscensionArt.Sectors[AscensionArt.Sectors.Length - 1]
                : AscensionArt.Sectors[index % AscensionArt.Sectors.Length];
            SectorColors[group.Key] = color;
            var center = new Vector2(group.Average(node => node.X),group.Average(node => node.Y));
            var spread = group.Max(node => Vector2.Distance(center,new(node.X,node.Y)))*1.05f;
            Fogs.Add(AscensionFog.Create(fogRoot,center,spread,color,index*17.3f));
            halos[group.Key] = AscensionLineMesh.Create(lineRoot,"Halo",true);
            index++;
        }
        // Body meshes are created only after every halo, so all halos sit earlier in the Lines
        // root and draw under all bodies.
        foreach (var group in SectorColors.Keys) bodies[group] = AscensionLineMesh.Create(lineRoot,"Body",false);
        Meshes.AddRange(halos.Values);
        Meshes.AddRange(bodies.Values);

        var links = PassiveGraph.Adjacency(nodes);
        PrepareRoads(nodes,links);
        // Only pairs whose first id sorts ordinally before the second are kept, so each undirected
        // link becomes one LineView; it is drawn in the meshes of node A's group.
        foreach (var pair in links)
            foreach (var to in pair.Value.Where(to => string.CompareOrdinal(pair.Key, to) < 0))
            {
                var line = new LineView { A = byId[pair.Key], B = byId[to] };
                var points = Points(line.A, line.B, links, byId);
                line.Body = new() { Points = points, Color = AscensionArt.Locked, Width = 2.4f };
                line.Halo = new() { Points = points, Color = Color.clear, Width = 12 };
                bodies[line.A.Group].Strips.Add(line.Body);
                halos[line.A.Group].Strips.Add(line.Halo);
                Lines.Add(line);
            }

        // The centre stack is a gold glow, a circular mask clipping the portrait that
        // RefreshOrigin fills, a frame that takes input, and a thin halo ring.
        AscensionKit.Image(nodeRoot, "OriginGlow", AscensionArt.Glow, Alpha(AscensionArt.Gold, 0.40f),
            new Vector2(680, 680), Vector2.zero);
        var originClip = AscensionKit.Image(nodeRoot, "OriginMask", AscensionAssets.Circle, Color.white, new(260, 260), Vector2.zero);
        originClip.gameObject.AddComponent<Mask>().showMaskGraphic = false;
        _origin = AscensionKit.Image(originClip.transform, "Origin", null, Color.white, new(260, 260), Vector2.zero);
        _origin.preserveAspect = true;
        var originFrame = AscensionKit.Image(nodeRoot, "OriginFrame", AscensionAssets.Slice("va_origin_frame", "va_tree_portraits",
            new(1330, 11, 444, 444), new(1774, 887)), Color.white, new(320, 320), Vector2.zero);
        originFrame.raycastTarget = true;
        originFrame.gameObject.AddComponent<AscensionOriginInput>();
        AscensionKit.Image(nodeRoot, "OriginHalo", AscensionArt.ThinRing, Alpha(AscensionArt.Gold, 0.5f), new(336, 336), Vector2.zero);
        // Every node's group was coloured in the loop above, so the TryGetValue below always finds
        // a gem colour.
        foreach (var node in nodes)
        {
            var size = Size(node);
            var position = Position(node);
            var jewel = !node.Major && !node.Root;
            SectorColors.TryGetValue(node.Group, out var gem);
            var view = new NodeView
            {
                Node = node,
                Jewel = jewel,
                Gem = gem,
                Sector = node.Root ? gem : null,
                Glow = AscensionKit.Image(glowRoot, "Glow", AscensionArt.Glow, Color.clear, Vector2.one * size * 2.8f, position)
            };
            var frame = AscensionKit.Image(nodeRoot, node.Id, AscensionAssets.Circle,
                new Color(0.07f, 0.055f, 0.040f), Vector2.one * size, position);
            frame.raycastTarget = true;
            frame.gameObject.AddComponent<AscensionNodeInput>().Node = node;
            view.Rect = frame.rectTransform;
            // Jewels are every node that is neither major nor root; they use a gem sprite when one
            // exists, otherwise a tinted generic jewel.
            if (jewel)
            {
                // Outside exploration a travel node tries the neutral road icon first; the gem
                // sprite name strips the "$va_group_" prefix from the group key.
                var travelIcon = node.Travel && (_kind != TreeKind.Exploration)
                    ? RoadIcon(PassiveAttribute.None) : null;
                var jewelSprite = travelIcon ?? AscensionAssets.Optional(_kind == TreeKind.Exploration
                    ? "gem_explorer" : "gem_" + node.Group.Replace("$va_group_", ""));
                view.Textured = jewelSprite != null;
                view.Icon = AscensionKit.Image(view.Rect, "Jewel", jewelSprite ?? AscensionArt.Jewel,
                    view.Textured ? Color.white : gem, Vector2.one * (view.Textured ? size + 2 : size - 3), Vector2.zero);
            }
            else
            {
                // With the frame asset the icon shrinks to fit inside it, e.g. size 42 gives
                // (42+4)*0.7 = 32.2 instead of 42-5 = 37.
                view.Decorated = AscensionAssets.Optional("va_node_frame") != null;
                var innerSize = view.Decorated ? (size + 4) * 0.7f : size - 5;
                var clip = AscensionKit.Image(view.Rect, "Mask", AscensionAssets.Circle, Color.white,
                    Vector2.one * innerSize, Vector2.zero);
                clip.gameObject.AddComponent<Mask>().showMaskGraphic = false;
                view.Icon = AscensionKit.Image(clip.transform, "Icon", AscensionAssets.Icon(node.Icon), Color.white,
                    Vector2.one * innerSize, Vector2.zero);
            }
            view.Ring = AscensionKit.Image(view.Rect, "Ring", jewel ? AscensionArt.ThinRing
                : view.Decorated ? AscensionAssets.Icon("va_node_frame") : AscensionAssets.Ring, AscensionArt.Locked,
                Vector2.one * (size + (jewel ? 3 : 4)), Vector2.zero);
            // The outer ring grows the widget by 20 for keystones, 10 for roots and 12 for other
            // majors.
            if (node.Major || node.Root)
                view.Outer = AscensionKit.Image(view.Rect, "Outer", AscensionArt.ThinRing, AscensionArt.Locked,
                    Vector2.one * (size + (node.Keystone ? 20 : node.Root ? 10 : 12)), Vector2.zero);
            Nodes.Add(view);
        }
        return radius + 130;
    }

    private static Vector2 Position(PassiveNode node) =>
        RoadPositions.TryGetValue(node.Id, out var position) ? position : new(node.X, node.Y);

    /// A travel road between two anchors (junctions and terminals) is fitted with one quadratic curve,
    /// so a corner is rounded rather than a vertex. Anchors keep their own exact positions; the
    /// interior road nodes are moved onto the curve when it fits them closely enough.
    private static void PrepareRoads(List<PassiveNode> nodes, Dictionary<string, List<string>> links)
    {
        // Only travel, root and keystone nodes take part, and neighbour lists are sorted ordinally
        // so the walk and fit are the same on every build.
        var roads = nodes.Where(node => node.Travel || node.Root || node.Keystone).ToDictionary(node => node.Id);
        var neighbors = roads.Keys.ToDictionary
            (id => id, id => links[id].Where(roads.ContainsKey).OrderBy(other => other, StringComparer.Ordinal).ToList());
        // Anchors are non-travel road nodes and travel nodes without exactly two road neighbours;
        // a closed loop made only of two-neighbour travel nodes has no anchor and is never fitted.
        var anchors = new HashSet<string>(roads.Keys.Where(id => !roads[id].Travel || neighbors[id].Count != 2));
        var traversed = new HashSet<(string, string)>();
        foreach (var anchor in anchors.OrderBy(id => id, StringComparer.Ordinal))
            foreach (var next in neighbors[anchor])
            {
                var edge = string.CompareOrdinal(anchor, next) < 0 ? (anchor, next) : (next, anchor);
                if (!traversed.Add(edge)) continue;
                // Walks from the anchor through two-neighbour nodes until it reaches another
                // anchor, marking each edge so the same chain is not walked again from its far
                // end.
                var chain = new List<string> { anchor, next };
                while (!anchors.Contains(chain[chain.Count - 1]))
                {
                    var current = chain[chain.Count - 1];
                    var previous = chain[chain.Count - 2];
                    var following = neighbors[current].First(id => id != previous);
                    traversed.Add(string.CompareOrdinal(current, following) < 0
                        ? (current, following) : (following, current));
                    chain.Add(following);
                }
                // A chain of two is a direct anchor-to-anchor link with no interior node to move.
                if (chain.Count < 3) continue;
                // Least-squares fit of the single quadratic control point through the interior nodes.
                var pathPositions = chain.Select(id => new Vector2(roads[id].X, roads[id].Y)).ToArray();
                // Each node's parameter t is its cumulative path length divided by the total, so
                // the chain's ends sit at 0 and 1.
                var pathTimes = new float[chain.Count];
                for (var i = 1; i < pathTimes.Length; i++) pathTimes[i] = pathTimes[i - 1] +
                    Vector2.Distance(pathPositions[i - 1], pathPositions[i]);
                var pathLength = pathTimes[pathTimes.Length - 1];
                if (pathLength < 0.01f) continue;
                for (var i = 1; i < pathTimes.Length; i++) pathTimes[i] /= pathLength;
                var pathFrom = pathPositions[0];
                var pathTo = pathPositions[pathPositions.Length - 1];
                var pathControl = Vector2.zero;
                var bernsteinScale = 0f;
                // Minimising the squared error over the control point P gives P = Σ b(t)·(p −
                // s²·from − t²·to) / Σ b(t)², with b = 2st; e.g. from (0,0), mid (10,10), to
                // (20,0): t = 0.5, b = 0.5, residual (5,10), P = (10,20).
                for (var i = 1; i + 1 < pathTimes.Length; i++)
                {
                    var t = pathTimes[i];
                    var s = 1 - t;
                    var bernstein = 2 * s * t;
                    pathControl += (pathPositions[i] - pathFrom * (s * s) - pathTo * (t * t)) * bernstein;
                    bernsteinScale += bernstein * bernstein;
                }
                // Zero weight happens when every interior t is 0 or 1, i.e. coincident points,
                // where no control point can be solved.
                if (bernsteinScale < 1e-6f) continue;
                pathControl /= bernsteinScale;
                Vector2 CurvePoint(float t) => pathFrom * ((1 - t) * (1 - t)) + pathControl * (2 * (1 - t) * t) + pathTo * (t * t);
                // The fit is used only if every interior node lies within 8 units of its curve
                // point; otherwise the road keeps its own layout.
                var isQuadratic = !Enumerable.Range(1, chain.Count - 2).Any
                    (i => Vector2.Distance(pathPositions[i], CurvePoint(pathTimes[i])) > 8f);
                if (!isQuadratic) continue;
                for (var i = 1; i + 1 < chain.Count; i++) RoadPositions[chain[i]] = CurvePoint(pathTimes[i]);
                // Each segment gets 13 samples between its own two t values, so neighbouring
                // segments meet exactly on the shared curve.
                for (var i = 0; i + 1 < chain.Count; i++)
                {
                    // Each segment is sampled from the shared curve and stored in both directions.
                    var points = new Vector2[13];
                    for (var j = 0; j < points.Length; j++) points[j] = CurvePoint(Mathf.Lerp(pathTimes[i], pathTimes[i + 1], j / 12f));
                    RoadPaths[(chain[i], chain[i + 1])] = points;
                    RoadPaths[(chain[i + 1], chain[i])] = points.Reverse().ToArray();
                }
            }
    }

    /// Travel-road tangent: a non-travel node uses the plain chord; a travel node blends the chord with
    /// the direction arriving from its best-aligned travel neighbour, so a road passes through smoothly.
    private static Vector2 Tangent(PassiveNode node, PassiveNode toward, Dictionary<string, List<string>> links,
        Dictionary<string, PassiveNode> byId)
    {
        // Both ends go through Position, so tangents follow any road node that PrepareRoads moved.
        var from = Position(node);
        var chord = (Position(toward) - from).normalized;
        if (!node.Travel) return chord;
        var tangent = chord;
        // Starting at 0.5 means a neighbour only counts when its incoming direction lies within
        // 60° of the chord; the most aligned one wins.
        var bestAlignment = 0.5f;
        foreach (var id in links[node.Id])
        {
            if (id == toward.Id || !byId.TryGetValue(id, out var other) || !other.Travel) continue;
            var inward = (from - Position(other)).normalized;
            var alignment = Vector2.Dot(inward, chord);
            if (alignment <= bestAlignment) continue;
            bestAlignment = alignment;
            tangent = (inward + chord).normalized;
        }
        return tangent;
    }

    /// <summary>
    /// A fitted road segment wins; otherwise nodes on the same orbit (centres within 0.5) get an
    /// arc, a major linked to an orbit node gets a straight line, and the rest get a cubic Hermite
    /// curve.
    /// </summary>
    private static Vector2[] Points(PassiveNode a, PassiveNode b, Dictionary<string, List<string>> links,
        Dictionary<string, PassiveNode> byId)
    {
        if (RoadPaths.TryGetValue((a.Id, b.Id), out var road)) return road;
        var from = Position(a);
        var to = Position(b);
        var onOrbit = a.Orbit > 0 && b.Orbit > 0 && Mathf.Abs(a.OrbitX - b.OrbitX) < 0.5f &&
                      Mathf.Abs(a.OrbitY - b.OrbitY) < 0.5f;
        var points = new List<Vector2> { from };
        if (onOrbit)
        {
            var center = new Vector2(a.OrbitX, a.OrbitY);
            var start = Mathf.Atan2(from.y - center.y, from.x - center.x);
            var end = Mathf.Atan2(to.y - center.y, to.x - center.x);
            // DeltaAngle gives the shortest signed turn, so the arc never goes the long way round;
            // one step per 5°, e.g. a 90° sweep gives 18 steps and 19 points.
            var sweep = Mathf.DeltaAngle(start*Mathf.Rad2Deg, end*Mathf.Rad2Deg) * Mathf.Deg2Rad;
            var steps = Mathf.Max(2, Mathf.CeilToInt(Mathf.Abs(sweep)/(5f*Mathf.Deg2Rad)));
            for (var step = 1; step < steps; step++)
            {
                var angle = start + sweep * step / steps;
                points.Add(center+new Vector2(Mathf.Cos(angle),Mathf.Sin(angle))*a.Orbit);
            }
            points.Add(to);
            return points.ToArray();
        }
        // A major node linked to a node on an orbit gets a straight chord.
        if (a.Major && b.Orbit > 0 || b.Major && a.Orbit > 0) { points.Add(to); return points.ToArray(); }
        // Tangents are scaled to 90% of the chord length; b's tangent points back toward a, so it
        // is negated to get the arrival direction.
        var strength = Vector2.Distance(from, to) * 0.900f;
        var fromTangent = Tangent(a, b, links, byId)*strength;
        var toTangent = -Tangent(b, a, links, byId)*strength;
        for (var step = 1; step < 12; step++)
        {
            float t = step / 12f, t2 = t * t, t3 = t2 * t;
            points.Add((2 * t3 - 3 * t2 + 1) * from + (t3 - 2 * t2 + t) * fromTangent + (-2 * t3 + 3 * t2) * to +
                       (t3 - t2) * toTangent);
        }
        points.Add(to);
        return points.ToArray();
    }

    internal static void Paint
        (PassiveAllocation allocation, ICollection<string> preview, PassiveNode? hover)
    {
        // The portrait is refreshed here because the primary class can change between paints.
        RefreshOrigin();
        var activeClasses = allocation.ActiveClasses;
        // Per-paint cache of whether adding a group to the active classes is allowed, so each
        // group is checked once.
        var eligible = new Dictionary<string, bool>(StringComparer.Ordinal);
        // A hovered node that is blocked turns the preview colour to the refund colour.
        var previewColor = hover != null && allocation.Block(hover) != PassiveBlock.None
            ? AscensionArt.Refund : AscensionArt.Pending;
        foreach (var view in Nodes)
        {
            var state = allocation.State(view.Node);
            // A class the current classes cannot be paired with stays grey; a stale Available
            // would read as a claimable node.
            if (state == PassiveState.Available && !activeClasses.Contains(view.Node.Group))
            {
                if (!eligible.TryGetValue(view.Node.Group, out var allowed))
                    eligible[view.Node.Group] = allowed = _kind == TreeKind.Exploration ||
                        AscensionTree.AllowsClasses(new HashSet<string>(activeClasses) { view.Node.Group });
                if (!allowed) state = PassiveState.Locked;
            }
            Color ring, icon, glow, outer;
            switch (state)
            {
                case PassiveState.Learned:
                    ring = AscensionArt.Gold; icon = Color.white; glow = Alpha(AscensionArt.Gold, 0.45f);
                    outer = Alpha(AscensionArt.Gold, 0.9f); break;
                case PassiveState.Pending:
                    ring = AscensionArt.Pending; icon = Color.white; glow = AscensionArt.Pending;
                    outer = Alpha(AscensionArt.Pending, 0.9f); break;
                case PassiveState.Available:
                    ring = AscensionArt.GoldDim; icon = new(0.80f, 0.78f, 0.74f); glow = Color.clear;
                    outer = Alpha(AscensionArt.GoldDim, 0.55f); break;
                default:
                    ring = AscensionArt.Locked; icon = new(0.42f, 0.40f, 0.38f); glow = Color.clear;
                    outer = Alpha(AscensionArt.Locked, 0.45f); break;
            }
            // Preview overrides the state colours for nodes in the refund or allocation preview,
            // keeping the icon half-brightened.
            if (preview.Contains(view.Node.Id))
            {
                ring = Alpha(previewColor, 0.95f); glow = Alpha(previewColor, 0.24f);
                icon = Color.Lerp(icon, Color.white, 0.5f); outer = Alpha(previewColor, 0.7f);
            }
            if (view.Jewel)
            {
                // Jewel brightness is 1 for learned or pending, 0.7 for available and 0.32
                // otherwise; textured jewels become grey at that level, raised to at least 0.85 in
                // preview.
                var t = state == PassiveState.Learned || state == PassiveState.Pending ? 1f
                    : state == PassiveState.Available ? 0.7f : 0.32f;
                if (view.Textured)
                {
                    var intensity = preview.Contains(view.Node.Id) ? Mathf.Max(t, 0.85f) : t;
                    icon = new(intensity, intensity, intensity);
                }
                else
                {
                    // Untextured jewels blend grey toward the gem and then darken by 0.55+0.45t,
                    // e.g. t = 0.32 scales by 0.694; preview pulls the result 60% toward the gem.
                    var target = Color.Lerp(new(0.30f, 0.29f, 0.27f), view.Gem, t);
                    icon = new(target.r * (0.55f + t * 0.45f), target.g * (0.55f + t * 0.45f),
                        target.b * (0.55f + t * 0.45f));
                    if (preview.Contains(view.Node.Id)) icon = Color.Lerp(icon, view.Gem, 0.6f);
                }
            }
            if (view.Node.Travel)
            {
                // A travel node shows the icon of its allocated attribute when eligible, else that
                // of the enum's default value; the sprite is replaced only if one loaded.
                var roadSprite = _kind == TreeKind.Exploration ? AscensionAssets.Optional("gem_explorer")
                    : RoadIcon(PassiveAttributes.Eligible(view.Node) ? allocation.Attribute(view.Node) : default);
                if (roadSprite) view.Icon.sprite = roadSprite;
            }
            // A decorated frame takes the icon colour so that it dims and brightens with the icon.
            view.Ring.color = view.Decorated ? icon : ring;
            view.Icon.color = icon;
            view.GlowColor = glow;
            view.Pulsing = state == PassiveState.Pending;
            // Pending glow starts at 0.45 alpha, and Pulse animates it afterwards from GlowColor.
            view.Glow.color = view.Pulsing ? Alpha(glow, 0.45f) : glow;
            if (view.Sector != null) outer = Alpha(view.Sector.Value,
                state is PassiveState.Learned or PassiveState.Pending ? 1f : 0.7f);
            if (view.Outer) view.Outer.color = outer;
            view.Target = view.Node == hover ? HoverScale : 1f;
            // Any node not yet at its target is queued so that Tick animates it.
            if (!Mathf.Approximately(view.Scale, view.Target)) Scaling.Add(view);
        }
        // Lines use the raw allocation state, not the eligibility-downgraded one, ranked: both
        // learned, both learned or pending, covered by preview, one end taken, else locked.
        foreach (var line in Lines)
        {
            var a = allocation.State(line.A);
            var b = allocation.State(line.B);
            var learnedA = a is PassiveState.Learned or PassiveState.Pending;
            var learnedB = b is PassiveState.Learned or PassiveState.Pending;
            var previewA = preview.Contains(line.A.Id);
            var previewB = preview.Contains(line.B.Id);
            Color color;
            if (a == PassiveState.Learned && b == PassiveState.Learned) color = AscensionArt.Gold;
            else if (learnedA && learnedB) color = Alpha(AscensionArt.Pending, 0.95f);
            else if ((previewA || learnedA) && (previewB || learnedB))
                color = Alpha(previewColor, 0.6f);
            else if (learnedA || learnedB) color = Alpha(AscensionArt.GoldDim, 0.6f);
            else color = Alpha(AscensionArt.Locked, 0.5f);
            line.Body.Color = color;
            var hot = learnedA && learnedB;
            line.Body.Width = hot ? 3.6f : 2.4f;
            line.Halo.Color = a == PassiveState.Learned && b == PassiveState.Learned ? Alpha(AscensionArt.Gold, 0.20f)
                : hot ? Alpha(AscensionArt.Pending, 0.16f) : Color.clear;
        }
        // Strips are changed in place, so every mesh is marked dirty to rebuild its vertices.
        foreach (var mesh in Meshes) if (mesh) mesh.SetVerticesDirty();
    }

    private static void RefreshOrigin()
    {
        // Skips the atlas slice when the portrait key is unchanged since the last call.
        if (!_origin) return;
        var key = _kind == TreeKind.Exploration ? "explorer" : AscensionTree.PrimaryClass;
        if (_originKey == key) return;
        _originKey = key;
        // An unknown key gives a zero-width rect, which selects the separate initial portrait
        // instead of the shared atlas.
        var rect = key switch
        {
            "hunter" => new Rect(9, 459, 426, 426),
            "warrior" => new Rect(452, 459, 426, 426),
            "guardian" => new Rect(896, 459, 426, 426),
            "blood" => new Rect(1339, 459, 426, 426),
            "elemental" => new Rect(9, 18, 426, 426),
            "explorer" => new Rect(452, 18, 426, 426),
            _ => default
        };
        _origin.sprite = rect.width > 0f
            ? AscensionAssets.Slice("va_origin_" + key, "va_tree_portraits", rect, new(1774, 887))
            : AscensionAssets.Slice("va_origin_initial", "va_tree_initial", new(33, 38, 1184, 1184), new(1254, 1254));
    }

    /// <summary>
    /// Only views Paint marked pending change; the caller supplies the alpha, e.g. from a
    /// time-based wave.
    /// </summary>
    internal static void Pulse(float alpha)
    {
        foreach (var view in Nodes)
            if (view.Pulsing) view.Glow.color = Alpha(view.GlowColor, alpha);
    }

    internal static void Tick(float time)
    {
        if (Scaling.Count > 0)
        {
            // Each frame moves the scale a fraction of the way to its target, snapping once within
            // 0.001; the glow is scaled too because it sits under a different root.
            var step = AscensionKit.Ease(22);
            Scaling.RemoveWhere(view =>
            {
                if (!view.Rect) return true;
                view.Scale = Mathf.Lerp(view.Scale, view.Target, step);
                var done = Mathf.Abs(view.Scale - view.Target) < 0.001f;
                if (done) view.Scale = view.Target;
                view.Rect.localScale = Vector3.one * view.Scale;
                view.Glow.rectTransform.localScale = Vector3.one * view.Scale;
                return done;
            });
        }
        // Fog advances at most once per FogRate (0.05) time units.
        if (time < _nextFog) return;
        _nextFog = time + FogRate;
        foreach (var fog in Fogs) if (fog) fog.Advance(time);
    }

    /// <summary>
    /// Empties all shared lists and caches and resets the fog timer so the next Tick advances fog
    /// at once.
    /// </summary>
    internal static void Clear()
    {
        Nodes.Clear(); Lines.Clear(); Meshes.Clear(); Fogs.Clear(); Scaling.Clear();
        SectorColors.Clear(); RoadPositions.Clear(); RoadPaths.Clear();
        _origin = null; _originKey = null; _nextFog = 0f;
    }
}
