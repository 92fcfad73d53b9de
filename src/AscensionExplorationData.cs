/*
 * Lays out each exploration branch as a chain of positioned, linked passive nodes and returns them
 * all as one SkillTreeSettings. Build walks the fixed Branches table. For each branch it places
 * the entry, the travel nodes, two eight-node wheels around a notable, a five-node arc ending in a
 * notable, and the keystone. Every node goes through Add, which rounds its coordinates and appends
 * it to the shared list. Positions come from Point in polar form around the origin, and Link
 * records each connection once, on the first node passed.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace VikingsAscension;

/// <summary>Exploration tree. Each branch runs from a root node through travel nodes, two node wheels and an arc
/// of nodes up to its keystone.</summary>
public static class AscensionExplorationData
{
    /// <summary>
    /// Group name stamped on every node Add creates.
    /// </summary>
    public const string Group = "$va_group_exploration";
    /// <summary>
    /// Prepended to every node id by Add, so Owns can recognise this tree's nodes by id alone.
    /// </summary>
    public const string Prefix = "x.";
    public const string RequirementKey = "explorer";
    /// <summary>
    /// Radius of each eight-node wheel around its notable; ArcRing is the radius of the arc around
    /// its notable.
    /// </summary>
    const float Ring = 65;
    const float ArcRing = 55;

    /// <summary>
    /// Keys that can unlock this tree: every class key plus the explorer key.
    /// </summary>
    public static IEnumerable<string> RequirementKeys => AscensionTreeData.ClassKeys.Append(RequirementKey);
    public static IEnumerable<string> BranchKeys => Branches.Select(branch => branch.Key);
    /// <summary>
    /// Per branch, the entry icon built from the key plus the four declared icons, then the emblem;
    /// Distinct keeps each name once.
    /// </summary>
    public static IEnumerable<string> Icons => Branches
        .SelectMany(branch => new[] { "va_x_" + branch.Key + "_entry", branch.FirstIcon, branch.SecondIcon, branch.ThirdIcon, branch.KeystoneIcon })
        .Append("va_x_emblem").Distinct();
    /// <summary>
    /// Ordinal comparison, so the match is exact and independent of culture; for example
    /// "x.miner.t1" matches.
    /// </summary>
    public static bool Owns(string id) => id.StartsWith(Prefix, StringComparison.Ordinal);

    public static SkillTreeSettings Build()
    {
        var nodes = new List<PassiveNode>();
        for (int index = 0; index < Branches.Length; index++)
        {
            var branch = Branches[index];
            // Spreads the branches evenly in degrees, starting at 90; with five branches they sit
            // 72° apart at 90, 18, -54, -126 and -198.
            double angle = 90 - index * 360.0 / Branches.Length;
            string category = "$va_x_" + branch.Key;
            (double x, double y) = Point(angle, 230);
            // Entry node at radius 230 carries twice the branch's Path effect, so woodcutter gets
            // woodDamage 3 instead of 1.5.
            var start = Add(branch.Key + ".entry", category, "va_x_" + branch.Key + "_entry", 2, x, y, new[] { (branch.Path.Key, branch.Path.Value * 2f) }, nodes);
            // Only entry nodes are marked Root; every other node hangs off one through links.
            start.Root = true;
            start.Description = "$va_x_desc";
            var previous = start;
            // Two travel nodes at radii 310 and 380 are chained after the entry, and previous ends
            // on t2.
            foreach ((string suffix, double distance) in new[] { ("t1", 310.0), ("t2", 380.0) })
            {
                var passive = PathNode(suffix, distance, angle, nodes, branch);
                Link(previous, passive);
                previous = passive;
            }
            // First wheel hangs off t2, with its centre at radius 490 moved sideways (see
            // Wheel).
            Wheel("w1", previous, 490, category + "_first", branch.FirstIcon, branch.First, angle, nodes, branch);

            // t4 is also linked from t2, so t2 forks into the first wheel and the path onward.
            var second = PathNode("t4", 620, angle, nodes, branch);
            Link(previous, second);
            var last = PathNode("t5", 690, angle, nodes, branch);
            Link(second, last);
            // Second wheel hangs off t5 and is built the same way at radius 810.
            Wheel("w2", last, 810, category + "_second", branch.SecondIcon, branch.Second, angle, nodes, branch);

            (double notableX, double notableY) = Point(angle + 17, 670);
            // Angle in radians from the arc centre toward t4, so the arc starts on t4's side of
            // its circle.
            double entryAngle = Math.Atan2(second.Y - notableY, second.X - notableX);
            var arcPrevious = second;
            for (int step = 0; step < 5; step++)
            {
                bool notable = step == 4;
                // Each step turns 0.85 rad (about 48.7°) further, so the five nodes run from
                // entryAngle+0.85 to entryAngle+4.25 rad, and step 4 is the notable.
                double stepAngle = entryAngle + (step + 1) * 0.85;
                var node = Add(
                    branch.Key + ".a." + (notable ? "notable" : step.ToString()),
                    notable ? category + "_third" : "$va_attr_" + branch.Arc.Key,
                    notable ? branch.ThirdIcon : "",
                    notable ? 3 : 2,
                    notableX + ArcRing * Math.Cos(stepAngle),
                    notableY + ArcRing * Math.Sin(stepAngle),
                    notable ? branch.Third : new[] { branch.Arc },
                    nodes);
                node.Major = notable;
                if (notable && branch.Key == "wanderer") node.Description = "$va_note_exploreRadius";
                if (notable && branch.Key == "sailor") node.Description = "$va_note_wetDuration";
                // Only the small arc nodes record the orbit centre and radius; the notable does
                // not.
                if (!notable)
                {
                    node.OrbitX = (float)Math.Round(notableX, 1);
                    node.OrbitY = (float)Math.Round(notableY, 1);
                    node.Orbit = ArcRing;
                }
                // Arc nodes chain from t4 one after another, and the notable ends the chain with
                // no further link.
                Link(arcPrevious, node);
                arcPrevious = node;
            }

            // t6 is linked from t5, not from the arc, so the keystone is reached along the main
            // path and the arc is a side chain.
            var beforeKeystone = PathNode("t6", 930, angle, nodes, branch);
            Link(last, beforeKeystone);
            (double keystoneX, double keystoneY) = Point(angle, 1030);
            // Keystone at radius 1030 costs 5 and carries the branch's whole Keystone effect list.
            var keystone = Add(branch.Key + ".keystone", category + "_keystone", branch.KeystoneIcon, 5, keystoneX, keystoneY, branch.Keystone, nodes);
            keystone.Major = keystone.Keystone = true;
            Link(beforeKeystone, keystone);
        }
        return new SkillTreeSettings { Nodes = nodes };
    }

    /// <summary>
    /// Path is the effect on entry and travel nodes, Minor on wheel nodes and Arc on small arc
    /// nodes; First, Second and Third hold the notable effects of the two wheels and the arc.
    /// </summary>
    sealed class Branch
    {
        internal string Key = "";
        internal (string Key, float Value) Path;
        internal (string Key, float Value) Minor;
        internal (string Key, float Value)[] First = Array.Empty<(string, float)>();
        internal (string Key, float Value)[] Second = Array.Empty<(string, float)>();
        internal (string Key, float Value)[] Third = Array.Empty<(string, float)>();
        internal (string Key, float Value) Arc;
        internal (string Key, float Value)[] Keystone = Array.Empty<(string, float)>();
        internal string FirstIcon = "";
        internal string SecondIcon = "";
        internal string ThirdIcon = "";
        internal string KeystoneIcon = "";
    }

    /// <summary>
    /// Order of this table decides each branch's angle in Build.
    /// </summary>
    static readonly Branch[] Branches =
    {
        new()
        {
            Key = "woodcutter",
            Path = ("woodDamage", 1.5f),
            Minor = ("woodDamage", 1.5f),
            First = new[] { ("dropWood", 15f) },
            Second = new[] { ("dropFineWood", 15f) },
            Third = new[] { ("woodDamage", 6f), ("toolCost", 8f) },
            Arc = ("toolCost", 1.2f),
            ThirdIcon = "va_x_woodcutter_third",
            Keystone = new[] { ("dropRoundLog", 10f), ("dropYggdrasilWood", 10f), ("dropBlackwood", 10f), ("dropFrostwood", 10f), ("toolCost", 10f), ("woodcuttingSkill", 10f) },
            FirstIcon = "va_n_explorer_07",
            SecondIcon = "va_n_explorer_16",
            KeystoneIcon = "va_n_explorer_12",
        },
        new()
        {
            Key = "miner",
            Path = ("miningDamage", 1.5f),
            Minor = ("miningDamage", 1.5f),
            First = new[] { ("dropCopperOre", 15f), ("dropTinOre", 15f) },
            Second = new[] { ("dropIronScrap", 12f), ("dropSilverOre", 12f), ("dropObsidian", 12f), ("dropCopperScrap", 12f) },
            Third = new[] { ("miningDamage", 6f), ("toolCost", 8f) },
            Arc = ("toolCost", 1.2f),
            ThirdIcon = "va_x_miner_third",
            Keystone = new[] { ("dropFlametalOreNew", 10f), ("dropFlametalOre", 10f), ("dropBlackMarble", 10f), ("dropGrausten", 10f), ("dropGoldOre", 10f), ("toolCost", 10f), ("treasureSense", 1f) },
            FirstIcon = "va_n_explorer_06",
            SecondIcon = "va_n_explorer_14",
            KeystoneIcon = "va_icon_pathfinding",
        },
        new()
        {
            Key = "carrier",
            Path = ("carryWeight", 5f),
            Minor = ("carryWeight", 5f),
            First = new[] { ("carryWeight", 40f) },
            Second = new[] { ("runCost", 8f) },
            Third = new[] { ("maxStamina", 10f) },
            Arc = ("maxStamina", 1.5f),
            ThirdIcon = "va_x_carrier_third",
            Keystone = new[] { ("carryWeight", 60f), ("runCost", 5f), ("foodDuration", 20f) },
            FirstIcon = "va_n_explorer_03",
            SecondIcon = "va_n_explorer_08",
            KeystoneIcon = "va_n_explorer_10",
        },
        new()
        {
            Key = "wanderer",
            Path = ("moveSpeed", 0.5f),
            Minor = ("moveSpeed", 0.5f),
            First = new[] { ("jumpCost", 10f) },
            Second = new[] { ("fallDamage", 20f) },
            Third = new[] { ("exploreRadius", 15f), ("mistClear", 1f) },
            Arc = ("staminaRegen", 1.5f),
            ThirdIcon = "va_x_wanderer_third",
            Keystone = new[] { ("moveSpeed", 5f), ("jumpCost", 10f), ("fallDamage", 20f), ("climbAngle", 10f) },
            FirstIcon = "va_n_explorer_01",
            SecondIcon = "va_n_explorer_15",
            KeystoneIcon = "va_n_explorer_04",
        },
        new()
        {
            Key = "sailor",
            Path = ("swimSpeed", 2f),
            Minor = ("sailSpeed", 1f),
            First = new[] { ("windControl", 20f) },
            Second = new[] { ("hullArmor", 15f) },
            Third = new[] { ("swimCost", 10f), ("wetDuration", 20f) },
            Arc = ("swimSpeed", 2f),
            ThirdIcon = "va_x_sailor_third",
            Keystone = new[] { ("sailSpeed", 10f), ("windControl", 15f), ("hullArmor", 10f) },
            FirstIcon = "va_n_explorer_09",
            SecondIcon = "va_n_explorer_02",
            KeystoneIcon = "va_n_explorer_05",
        },
    };

    /// <summary>
    /// Creates a node with the prefixed id and coordinates rounded to one decimal, appends it to
    /// nodes and returns it so callers can set flags and links.
    /// </summary>
    static PassiveNode Add(string id, string name, string icon, int cost, double x, double y, (string key, float value)[] effects, List<PassiveNode> nodes)
    {
        var node = new PassiveNode
        {
            Id = Prefix + id,
            Name = name,
            Group = Group,
            Icon = icon,
            Cost = cost,
            X = (float)Math.Round(x, 1),
            Y = (float)Math.Round(y, 1),
        };
        // Repeated keys add up instead of overwriting: ("a", 2) followed by ("a", 3) gives a = 5.
        foreach ((string key, float value) in effects)
            node.Effects[key] = (node.Effects.TryGetValue(key, out float current) ? current : 0) + value;
        nodes.Add(node);
        return node;
    }

    /// <summary>
    /// Builds eight ring nodes carrying branch.Minor around a notable carrying effects, and joins
    /// the ring to attach.
    /// </summary>
    static void Wheel(string id, PassiveNode attach, double radius, string notableName, string icon, (string key, float value)[] effects, double branchAngle, List<PassiveNode> nodes, Branch branch)
    {
        // Centre is the point at radius on the branch line, moved 130 units at a right angle to
        // it; for branchAngle 90 this gives (130, radius).
        var (centerX, centerY) = Point(branchAngle, radius);
        centerX += Math.Sin(branchAngle * Math.PI / 180.0) * 130;
        centerY -= Math.Cos(branchAngle * Math.PI / 180.0) * 130;
        // Ring starts at the angle pointing from the centre toward attach, so ring[0] is the node
        // nearest the path.
        double wheelAngle = Math.Atan2(attach.Y - centerY, attach.X - centerX);
        var ring = new List<PassiveNode>();
        for (int index = 0; index < 8; index++)
        {
            // Eight 45° steps around a circle of radius Ring.
            double angle = wheelAngle + index * Math.PI / 4.0;
            var node = Add(
                branch.Key + "." + id + "." + index,
                "$va_attr_" + branch.Minor.Key,
                "",
                2,
                centerX + Ring * Math.Cos(angle),
                centerY + Ring * Math.Sin(angle),
                new[] { branch.Minor },
                nodes);
            node.OrbitX = (float)Math.Round(centerX, 1);
            node.OrbitY = (float)Math.Round(centerY, 1);
            node.Orbit = Ring;
            // Links consecutive ring nodes; the closing link after the loop makes a full circle.
            if (index > 0) Link(ring[index - 1], node);
            ring.Add(node);
        }
        Link(ring[7], ring[0]);
        // Path enters the wheel at ring[0].
        Link(attach, ring[0]);

        var majorNode = Add(
            branch.Key + "." + id + ".notable",
            notableName,
            icon,
            3,
            centerX,
            centerY,
            effects,
            nodes);
        majorNode.Major = true;
        // Notable links only from ring[4], opposite ring[0], so either way round the player passes
        // four ring nodes to reach it.
        Link(ring[4], majorNode);
    }

    /// <summary>
    /// Travel node on the branch line at radius, carrying the branch's Path effect.
    /// </summary>
    static PassiveNode PathNode(string id, double radius, double branchAngle, List<PassiveNode> nodes, Branch branch)
    {
        var (x, y) = Point(branchAngle, radius);
        var node = Add(branch.Key + "." + id, "$va_attr_" + branch.Path.Key, "", 2, x, y, new[] { branch.Path }, nodes);
        node.Travel = true;
        return node;
    }

    /// <summary>
    /// Stores a link once, on a only, and skips it if either side already lists the other, so
    /// repeated or reversed calls add nothing.
    /// </summary>
    internal static void Link(PassiveNode a, PassiveNode b)
    {
        if (!a.Links.Contains(b.Id) && !b.Links.Contains(a.Id)) a.Links.Add(b.Id);
    }

    /// <summary>
    /// Polar to Cartesian with the angle in degrees: Point(0, 100) is (100, 0), and Point(90, 230)
    /// is about (0, 230).
    /// </summary>
    internal static (double x, double y) Point(double angle, double radius)
        => (Math.Cos(angle * Math.PI / 180.0) * radius, Math.Sin(angle * Math.PI / 180.0) * radius);
}
