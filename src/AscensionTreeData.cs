/*
 * Turns static class tables into a flat list of PassiveNode objects, each class laid out as a
 * wedge around a shared centre. A wedge holds a start node, travel nodes strung along fixed roads
 * between junctions, an outer keystone, and sixteen clusters, each hung off its nearest travel
 * node. Positions begin as an angle offset and a layout radius, which are scaled and converted to
 * Cartesian coordinates. Build then rewrites some notables, moves travel bonuses onto matching
 * attribute nodes, joins each wedge to the next and pushes rigid groups ("bodies") apart, for at
 * most 600 passes, before rounding. Specialize must precede Redistribute, whose fallback search
 * looks for the elementalProc effect Specialize writes.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace VikingsAscension
{
    public static class AscensionTreeData
    {
        /// <summary>
        /// Minimum distance Relax tries to keep between nodes of different bodies; also the side of
        /// its spatial hash cells.
        /// </summary>
        public const float Gap = 46;
        /// <summary>
        /// A layout radius r becomes a world radius r * Scale + Offset, e.g. 295 becomes 608.5;
        /// ArcStep is in radians between arc members.
        /// </summary>
        private const float Scale = 1.9f, Offset = 48, WheelRadius = 34, ArcRadius = 30, ArcStep = 0.85f;

        /// <summary>
        /// Per-class table: Left and Right name the cluster ids pinned to the lane slots in
        /// ClusterPosition, Clusters gives one effect per cluster (twelve wheels, then four arcs),
        /// and Travel is the bonus every travel node starts with.
        /// </summary>
        private sealed class ClassDef
        {
            public string Key = "", EntryIcon = "", KeystoneIcon = "";
            public (string, float)[] Entry = Array.Empty<(string, float)>(), Keystone = Array.Empty<(string, float)>();
            public string[] Clusters = Array.Empty<string>(), Left = Array.Empty<string>(), Right = Array.Empty<string>();
            public (string, float) Travel;
        }

        /// <summary>
        /// Per-point value of each attribute effect; ring and arc members get one unit, wheel
        /// notables four and arc notables three. Every cluster effect must have an entry here or
        /// the lookup throws.
        /// </summary>
        private static readonly Dictionary<string, float> Unit = new Dictionary<string, float>
        {
            ["physicalDamage"] = 0.5f, ["swordDamage"] = 1f, ["axeDamage"] = 1f, ["clubDamage"] = 1f,
            ["polearmDamage"] = 1f, ["unarmedDamage"] = 1f, ["knifeDamage"] = 1f, ["spearDamage"] = 1f,
            ["bowDamage"] = 1f, ["crossbowDamage"] = 1f,
            ["backstabDamage"] = 2f, ["criticalChance"] = 0.4f, ["staggerDamage"] = 2f,
            ["elementalDamage"] = 1f, ["fireDamage"] = 2f, ["frostDamage"] = 2f,
            ["lightningDamage"] = 2f, ["poisonDamage"] = 2f, ["spiritDamage"] = 2f,
            ["elementalCost"] = 0.8f, ["bloodDamage"] = 1f, ["armor"] = 0.8f,
            ["damageReduction"] = 0.3f, ["blockCost"] = 1.2f, ["timedBlock"] = 1.5f,
            ["staggerReceived"] = 1.5f, ["fireResist"] = 1.2f, ["frostResist"] = 1.2f,
            ["poisonResist"] = 1.2f, ["lightningResist"] = 1.2f, ["maxHealth"] = 1.5f,
            ["maxStamina"] = 1.5f, ["maxEitr"] = 1.5f, ["healthRegen"] = 1.5f,
            ["staminaRegen"] = 1.5f, ["eitrRegen"] = 1.5f, ["attackCost"] = 0.8f,
            ["dodgeCost"] = 1.2f, ["runCost"] = 1.2f, ["jumpCost"] = 1.5f,
            ["sneakCost"] = 1.5f, ["swimCost"] = 1.5f, ["moveSpeed"] = 0.3f,
            ["carryWeight"] = 3f, ["swimSpeed"] = 1.5f, ["fallDamage"] = 3f,
            ["miningDamage"] = 1.5f, ["woodDamage"] = 1.5f, ["toolCost"] = 1.2f
        };

        /// <summary>
        /// Class order matters: index c sets the wedge angle in Build and the cross-class links
        /// join each class to the next, wrapping from the last to the first.
        /// </summary>
        private static readonly ClassDef[] Classes =
        {
            new ClassDef { Key = "hunter", Left = new[] { "w04", "w08", "w11" }, Right = new[] { "w05", "w09", "a01" },
                EntryIcon = "va_class_hunter", KeystoneIcon = "va_icon_marksman", Travel = ("bowDamage", 0.3f),
                Entry = new[] { ("criticalChance", 1f), ("bowDamage", 2f) },
                Keystone = new[] { ("bowDamage", 8f), ("crossbowDamage", 8f), ("criticalChance", 4f), ("echoShot", 15f) },
                Clusters = new[] { "spearDamage", "dodgeCost", "bowDamage", "crossbowDamage", "criticalChance", "sneakCost",
                "backstabDamage", "crossbowDamage", "moveSpeed", "bowDamage", "physicalDamage", "knifeDamage",
                "attackCost", "maxStamina", "criticalChance", "staminaRegen" } },
            new ClassDef { Key = "warrior", Left = new[] { "w04", "w08", "w11" }, Right = new[] { "w05", "a01", "a04" },
                EntryIcon = "va_class_warrior", KeystoneIcon = "va_icon_berserk", Travel = ("physicalDamage", 0.3f),
                Entry = new[] { ("physicalDamage", 3f) }, Keystone = new[] {
                ("physicalDamage", 10f), ("staggerDamage", 15f), ("attackCost", 10f), ("cleave", 15f) },
                Clusters = new[] { "clubDamage", "unarmedDamage", "swordDamage", "armor", "criticalChance", "axeDamage",
                "polearmDamage", "maxHealth", "physicalDamage", "swordDamage", "staggerDamage", "criticalChance",
                "attackCost", "staminaRegen", "axeDamage", "maxStamina" } },
            new ClassDef { Key = "guardian", Left = new[] { "w04", "w08", "w11" }, Right = new[] { "w02", "w05", "w12" },
                EntryIcon = "va_class_guardian", KeystoneIcon = "va_icon_protection", Travel = ("armor", 0.2f),
                Entry = new[] { ("armor", 2f) }, Keystone = new[] {
                ("armor", 8f), ("damageReduction", 3f), ("staggerReceived", 10f), ("reflectDamage", 10f) },
                Clusters = new[] { "staggerReceived", "blockCost", "armor", "maxHealth", "blockCost", "fireResist",
                "staggerDamage", "healthRegen", "timedBlock", "armor", "damageReduction", "clubDamage",
                "frostResist", "maxStamina", "lightningResist", "poisonResist" } },
            new ClassDef { Key = "blood", Left = new[] { "w04", "w08", "a04" }, Right = new[] { "w05", "w02", "w12" },
                EntryIcon = "va_class_blood", KeystoneIcon = "va_icon_deathpact", Travel = ("bloodDamage", 0.3f),
                Entry = new[] { ("bloodDamage", 3f) }, Keystone = new[] {
                ("bloodDamage", 10f), ("maxHealth", 20f), ("healthRegen", 10f), ("lifeSteal", 4f) },
                Clusters = new[] { "staminaRegen", "staggerReceived", "bloodDamage", "maxEitr", "maxHealth", "poisonDamage",
                "spiritDamage", "eitrRegen", "healthRegen", "bloodDamage", "staminaRegen", "damageReduction",
                "maxHealth", "healthRegen", "maxHealth", "poisonResist" } },
            new ClassDef { Key = "elemental", Left = new[] { "w04", "w01", "w08" }, Right = new[] { "w02", "w05", "a01" },
                EntryIcon = "va_class_elemental", KeystoneIcon = "va_icon_elements", Travel = ("elementalDamage", 0.3f),
                Entry = new[] { ("elementalDamage", 3f) }, Keystone = new[] {
                ("elementalDamage", 10f), ("maxEitr", 15f), ("elementalCost", 5f), ("arcaneEcho", 15f) },
                Clusters = new[] { "maxStamina", "maxEitr", "fireDamage", "criticalChance", "eitrRegen", "elementalCost",
                "frostDamage", "staminaRegen", "eitrRegen", "lightningDamage", "lightningResist", "maxEitr",
                "maxEitr", "elementalCost", "elementalCost", "fireResist" } }
        };

        /// <summary>
        /// Offset is lateral, in units of Spread degrees, and Radius is a layout radius, e.g.
        /// l3 sits 26.4 degrees left of the wedge centre.
        /// </summary>
        private static readonly (string Id, float Offset, float Radius)[] Junctions =
        {
            ("j1", 0, 230), ("l2", -14, 360), ("r2", 14, 360), ("l3", -22, 520), ("m3", 0, 520),
            ("r3", 22, 520), ("l4", -12, 680), ("r4", 12, 680), ("j5", 0, 760)
        };

        /// <summary>
        /// Steps is how many travel nodes are inserted between the two ends of each road.
        /// </summary>
        private static readonly (string From, string To, int Steps)[] Roads =
        {
            ("entry", "j1", 3), ("j1", "l2", 2), ("j1", "r2", 2), ("l2", "l3", 3), ("r2", "r3", 3),
            ("l2", "m3", 2), ("r2", "m3", 2), ("l3", "l4", 3), ("r3", "r4", 3),
            ("m3", "l4", 2), ("m3", "r4", 2), ("l4", "j5", 2), ("r4", "j5", 2)
        };
        /// <summary>
        /// Degrees per lateral unit: 360 / 5 / 60 = 1.2, so a wedge spans 60 units.
        /// </summary>
        private static float Spread => 360f / Classes.Length / 60f;

        /// <summary>
        /// Sixteen cluster slots in all (these twelve plus Arcs), addressed by index in
        /// ClusterPosition; a slot's kind does not decide whether a ring or an arc is drawn there.
        /// </summary>
        private static readonly (float Offset, float Radius)[] Wheels =
        {
            (-21, 295), (21, 295), (0, 435), (-24, 455), (24, 455), (-11.5f, 605), (11.5f, 605),
            (-25, 640), (25, 640), (0, 640), (-19, 790), (19, 790)
        };
        private static readonly (float Offset, float Radius)[] Arcs = { (-19, 200), (19, 200), (-17, 880), (17, 880) };
        /// <summary>
        /// Specific effects whose notables also grant four points of the broader effect.
        /// </summary>
        private static readonly Dictionary<string, string> Broad = new Dictionary<string, string>
        {
            ["fireDamage"] = "elementalDamage", ["frostDamage"] = "elementalDamage",
            ["lightningDamage"] = "elementalDamage", ["poisonDamage"] = "bloodDamage",
            ["spiritDamage"] = "bloodDamage"
        };

        /// <summary>
        /// E.g. Notable("fireDamage", 8) gives fireDamage 8 and elementalDamage 4; an effect not in
        /// Broad yields a single pair.
        /// </summary>
        private static (string, float)[] Notable(string effect, float value) =>
            Broad.TryGetValue(effect, out string general)
                ? new[] { (effect, value), (general, 4f) }
                : new[] { (effect, value) };

        public static IEnumerable<string> ClassKeys => Classes.Select(definition => definition.Key);

        /// <summary>
        /// First throws for a key that matches no class.
        /// </summary>
        public static string KeystoneIcon(string key) => Classes.First(definition => definition.Key == key).KeystoneIcon;

        /// <summary>
        /// Entry and keystone icons plus sixteen notable icons per class, one for each cluster.
        /// </summary>
        public static IEnumerable<string> Icons =>
            Classes.SelectMany(definition => new[] { definition.EntryIcon, definition.KeystoneIcon }
                .Concat(Enumerable.Range(1, 16).Select(index => NotableIcon(definition.Key, index)))).Distinct();

        private static string NotableIcon(string key, int index) => "va_n_" + key + "_" + index.ToString("00");

        // Names and flavour live in the translation files, keyed by class and slot.
        private static string NotableName(string key, int index) => "$va_notable_" + key + "_" + index.ToString("00");

        /// <summary>
        /// Maps a cluster id (w01..w12 or a01..a04) to a slot. Left ids take slots 7, 3, 10 and
        /// Right ids 8, 4, 11 by their lane; the ten other ids, in w-then-a order, fill the
        /// remaining slots. For hunter, a01 lands on wheel slot 11 and w12 on arc slot 12. Left and
        /// Right must each hold three distinct ids from this set, or indexing fails.
        /// </summary>
        private static (float X, float Y) ClusterPosition(ClassDef definition, string id)
        {
            (float X, float Y)[] slots = Wheels.Concat(Arcs).ToArray();
            int lane = Array.IndexOf(definition.Left, id);
            if (lane >= 0) return slots[new[] { 7, 3, 10 }[lane]];
            lane = Array.IndexOf(definition.Right, id);
            if (lane >= 0) return slots[new[] { 8, 4, 11 }[lane]];
            List<string> rest = Enumerable.Range(1, 12).Select(i => "w" + i.ToString("00"))
                .Concat(Enumerable.Range(1, 4).Select(i => "a" + i.ToString("00")))
                .Where(key => !definition.Left.Contains(key) && !definition.Right.Contains(key))
                .ToList();
            return slots[new[] { 0, 1, 2, 5, 6, 9, 12, 13, 14, 15 }[rest.IndexOf(id)]];
        }

        public static SkillTreeSettings Build()
        {
            var nodes = new List<PassiveNode>();
            var bodies = new List<List<PassiveNode>>();
            var fixedBodies = new HashSet<int>();
            var classAnchors = new List<Dictionary<string, PassiveNode>>();
            for (int c = 0; c < Classes.Length; c++)
            {
                ClassDef definition = Classes[c];
                // Wedge centre angle in degrees; classes are 72 degrees apart: 126, 54, -18, -90,
                // -162.
                float wedgeAngle = 126 - c * 72;
                string group = "$va_group_" + definition.Key;
                // Creates a node prefixed with the class key, converts the layout radius to world
                // units and records it in the shared list.
                PassiveNode AddNode(string id, string name, string icon, int cost, float angle, float radius, params (string, float)[] effects)
                {
                    PassiveNode made = Node(definition.Key + "." + id, name, group, icon,
                        cost, angle, radius * Scale + Offset, effects);
                    nodes.Add(made);
                    return made;
                }
                // Registers nodes as one body that Relax moves rigidly.
                List<PassiveNode> Fuse(params PassiveNode[] members)
                {
                    List<PassiveNode> grouped = members.ToList();
                    bodies.Add(grouped);
                    return grouped;
                }

                // Layout radius 100 puts every start node at world radius 238.
                PassiveNode entry = AddNode("entry", group, definition.EntryIcon, 1, wedgeAngle, 100, definition.Entry);
                entry.Root = true;
                entry.Description = "$va_class_desc_" + definition.Key;
                Fuse(entry);
                // The start node's body index; Relax never moves these bodies.
                fixedBodies.Add(bodies.Count - 1);

                List<PassiveNode> travel = new List<PassiveNode>();
                var anchors = new Dictionary<string, PassiveNode> { ["entry"] = entry };
                // Polar coordinates (degree offset, layout radius) per junction, used to
                // interpolate the road nodes.
                var junctions = new Dictionary<string, (float Offset, float Radius)> { ["entry"] = (0, 100) };
                int counter = 0;
                // Every travel node is its own body, numbered t01, t02 and so on in creation
                // order: nine junctions first, then 31 road nodes.
                PassiveNode Anchor(float offset, float radius)
                {
                    PassiveNode made = AddNode("t" + (++counter).ToString("00"), "$va_travel", "", 1,
                        wedgeAngle + offset, radius, definition.Travel);
                    made.Travel = true;
                    travel.Add(made);
                    Fuse(made);
                    return made;
                }
                // Squared Euclidean distance to the travel nodes; throws if none exist yet.
                PassiveNode Nearest(float x, float y, PassiveNode skip = null) =>
                    travel.Where(node => !ReferenceEquals(node, skip))
                        .OrderBy(node => (node.X - x) * (node.X - x) + (node.Y - y) * (node.Y - y)).First();

                foreach ((string id, float offset, float radius) in Junctions)
                {
                    anchors[id] = Anchor(offset * Spread, radius);
                    junctions[id] = (offset * Spread, radius);
                }
                // Road nodes are interpolated in polar terms, so roads curve with the wedge; entry
                // to j1 with three steps gives radii 132.5, 165 and 197.5.
                foreach ((string from, string to, int steps) in Roads)
                {
                    (float X, float Y) start = junctions[from], end = junctions[to];
                    PassiveNode previous = anchors[from];
                    for (int step = 1; step <= steps; step++)
                    {
                        float progress = (float)step / (steps + 1);
                        PassiveNode made = Anchor(start.X + (end.X - start.X) * progress,
                            start.Y + (end.Y - start.Y) * progress);
                        Link(previous, made);
                        previous = made;
                    }
                    // Links the last inserted node to the road's end, completing the chain.
                    Link(previous, anchors[to]);
                }

                // Keystone cost 3 at layout radius 830, reached from the last junction.
                PassiveNode keystone = AddNode("keystone", "$va_node_" + definition.Key + "_keystone",
                    definition.KeystoneIcon, 3, wedgeAngle, 830, definition.Keystone);
                keystone.Major = keystone.Keystone = true;
                Link(anchors["j5"], keystone);
                Fuse(keystone);
                // Kept so the cross-class links can reach this class's junctions after the loop.
                classAnchors.Add(anchors);

                // A compact ring and a small crescent for each cluster.
                for (int wheel = 0; wheel < Wheels.Length; wheel++)
                {
                    string effect = definition.Clusters[wheel];
                    // Throws if the effect has no Unit entry.
                    float unit = Unit[effect];
                    (float X, float Y) slot = ClusterPosition(definition, "w" + (wheel + 1).ToString("00"));
                    // E.g. hunter w01 on slot 0 gives angle 126 - 21 * 1.2 = 100.8 degrees and
                    // world radius 608.5.
                    float angle = wedgeAngle + slot.X * Spread, distance = slot.Y * Scale + Offset;
                    const float orbit = WheelRadius * Scale;
                    (float X, float Y) center = ((float)(Math.Cos(angle * Math.PI / 180) * distance), (float)(Math.Sin(angle * Math.PI / 180) * distance));
                    // The ring hangs off whichever travel node lies closest to its centre.
                    PassiveNode hub = Nearest(center.X, center.Y);
                    // Member 0 is placed at this angle, on the side facing the hub, so the link to
                    // the hub stays short.
                    double facing = Math.Atan2(hub.Y - center.Y, hub.X - center.X);
                    List<PassiveNode> cluster = new List<PassiveNode>();
                    for (int member = 0; member < 8; member++)
                    {
                        // Eight members at 45 degree steps; member 4 lands opposite the hub.
                        double phase = facing + member * Math.PI / 4;
                        // AddNode's angle and radius are placeholders; Place overwrites the
                        // position and sets the orbit around the ring centre.
                        PassiveNode made = Place(AddNode("w" + (wheel + 1).ToString("00") + "." + member, "$va_attr_" + effect, "", 1, 0, 0, (effect, unit)),
                            center.X + orbit * Math.Cos(phase), center.Y + orbit * Math.Sin(phase), center.X, center.Y, orbit);
                        if (member > 0) Link(cluster[member - 1], made);
                        cluster.Add(made);
                    }
                    // Closes the ring so every member can be reached from either side.
                    Link(cluster[7], cluster[0]);
                    Link(hub, cluster[0]);
                    // The notable sits at the ring centre, worth four units, reached only through
                    // member 4.
                    PassiveNode notable = Place(AddNode("w" + (wheel + 1).ToString("00") + ".notable",
                        NotableName(definition.Key, wheel + 1), NotableIcon(definition.Key, wheel + 1), 3, 0, 0,
                        Notable(effect, unit * 4)), center.X, center.Y, 0, 0, 0);
                    notable.Major = true;
                    Link(cluster[4], notable);
                    cluster.Add(notable);
                    // Ring and notable form one body, nine nodes, so Relax keeps their shape.
                    Fuse(cluster.ToArray());
                }
                for (int arc = 0; arc < Arcs.Length; arc++)
                {
                    string effect = definition.Clusters[Wheels.Length + arc];
                    float unit = Unit[effect];
                    (float X, float Y) slot = ClusterPosition(definition, "a" + (arc + 1).ToString("00"));
                    float angle = wedgeAngle + slot.X * Spread, distance = slot.Y * Scale + Offset;
                    const float orbit = ArcRadius * Scale;
                    (float X, float Y) center = ((float)(Math.Cos(angle * Math.PI / 180) * distance), (float)(Math.Sin(angle * Math.PI / 180) * distance));
                    List<PassiveNode> cluster = new List<PassiveNode>();
                    // The arc starts from its nearest travel node and the chain continues from the
                    // last added member.
                    PassiveNode previous = Nearest(center.X, center.Y);
                    // Step 0 lies on the side facing that travel node; the five members sweep 3.4
                    // radians from there.
                    double facing = Math.Atan2(previous.Y - center.Y, previous.X - center.X);
                    for (int step = 0; step < 5; step++)
                    {
                        // The last step is the notable: cost 2, three units and Major.
                        bool notable = step == 4;
                        double phase = facing + step * ArcStep;
                        PassiveNode made = Place(AddNode("a" + (arc + 1).ToString("00") + "." + (notable ? "notable" : step.ToString()),
                            notable ? NotableName(definition.Key, Wheels.Length + arc + 1) : "$va_attr_" + effect, notable
                            ? NotableIcon(definition.Key, Wheels.Length + arc + 1) : "", notable ? 2 : 1, 0, 0,
                            (effect, notable ? unit * 3 : unit)), center.X + orbit * Math.Cos(phase),
                            center.Y + orbit * Math.Sin(phase), center.X, center.Y, orbit);
                        made.Major = notable;
                        Link(previous, made);
                        previous = made;
                        cluster.Add(made);
                    }
                    Fuse(cluster.ToArray());
                }
            }
            // Ids must exist exactly once, or Single throws.
            Specialize(nodes);
            // Runs after Specialize so replaced notables are weighed as they end up.
            Redistribute(nodes);
            // Joins each class's l3 junction to the next class's r3, wrapping the last class to
            // the first.
            for (int c = 0; c < Classes.Length; c++)
                Link(classAnchors[c]["l3"], classAnchors[(c + 1) % Classes.Length]["r3"]);

            // Ring nodes that overlap within one body are never pushed apart, since bodies move as
            // a whole.
            Relax(nodes, bodies, fixedBodies);

            // Rounding to one decimal happens after relaxation so the pushes are not lost to
            // rounding.
            foreach (PassiveNode node in nodes)
            {
                node.X = (float)Math.Round(node.X, 1);
                node.Y = (float)Math.Round(node.Y, 1);
                node.OrbitX = (float)Math.Round(node.OrbitX, 1);
                node.OrbitY = (float)Math.Round(node.OrbitY, 1);
            }
            return new SkillTreeSettings { Nodes = nodes };
        }

        /// <summary>
        /// Moves the effects of each group's travel nodes onto its attribute nodes
        /// of the same kind and leaves the travel nodes without effects.
        /// </summary>
        private static void Redistribute(List<PassiveNode> nodes)
        {
            // Groups are per class, so travel totals stay in their own class.
            foreach (IGrouping<string, PassiveNode> classNodes in nodes.GroupBy(node => node.Group))
            {
                List<PassiveNode> travel = classNodes.Where(node => node.Travel).ToList();
                foreach (string effect in travel.SelectMany(node => node.Effects.Keys).Distinct().ToList())
                {
                    // E.g. hunter has 40 travel nodes at 0.3 bowDamage, about 12 in total.
                    float total = travel.Sum(node => node.Effects.TryGetValue(effect, out float value) ? value : 0f);
                    // First choice: plain attribute nodes with the effect. Hunter's two bowDamage
                    // wheels give 16 ring members, so each gains about 0.75.
                    List<PassiveNode> targets = classNodes.Where(node => !node.Root && !node.Keystone && !node.Travel
                        && !node.Major && node.Effects.ContainsKey(effect)).ToList();
                    // Fallback admits notables, and for elementalDamage the elementalProc notable.
                    // The elemental class has no plain elementalDamage nodes, so its 12 goes to
                    // the w03, w07 and w10 notables, 4 each. If neither pass finds targets, the
                    // total is dropped when the travel effects are cleared.
                    if (targets.Count == 0)
                        targets = classNodes.Where(node => !node.Root && !node.Keystone && !node.Travel
                            && (node.Effects.ContainsKey(effect) || (effect == "elementalDamage" && node.Effects.ContainsKey("elementalProc")))).ToList();
                    foreach (PassiveNode node in targets)
                        node.Effects[effect] = (node.Effects.TryGetValue(effect, out float old) ? old : 0f) + total / targets.Count;
                }
                foreach (PassiveNode node in travel)
                    node.Effects.Clear();
            }
        }

        /// <summary>
        /// Gives a few notables special effects of their own.
        /// </summary>
        private static void Specialize(List<PassiveNode> nodes)
        {
            // Replaces all effects with one and points the description at that effect's note key.
            void Replace(string id, string effect, float value)
            {
                PassiveNode node = nodes.Single(n => n.Id == id);
                node.Effects.Clear();
                node.Effects[effect] = value;
                node.Description = "$va_note_" + effect;
            }
            // Adds or overwrites one effect and keeps the rest.
            void Add(string id, string effect, float value) => nodes.Single(n => n.Id == id).Effects[effect] = value;

            Replace("hunter.w10.notable", "bowDraw", 10);
            Replace("hunter.w08.notable", "crossbowReload", 10);
            Replace("warrior.w09.notable", "woundedDamage", 6);
            Replace("guardian.w05.notable", "parryHeal", 2);
            Replace("blood.w09.notable", "bloodCost", 10);
            Replace("elemental.w03.notable", "elementalProc", 20);

            Add("hunter.w04.notable", "ammoSave", 20);
            Add("warrior.w03.notable", "attackSpeed", 5);
            Add("guardian.w04.notable", "fade", 5);
            Add("blood.w07.notable", "summonDuration", 30);
            Add("elemental.w10.notable", "eitrOnKill", 10);
        }

        /// <summary>
        /// Returns the node so calls can wrap AddNode; Orbit 0 marks a node with no orbit.
        /// </summary>
        private static PassiveNode Place(PassiveNode node, double x, double y, double ox, double oy, double orbit)
        {
            node.X = (float)x; node.Y = (float)y; node.OrbitX = (float)ox;
            node.OrbitY = (float)oy; node.Orbit = (float)orbit;
            return node;
        }

        /// <summary>
        /// Links are undirected and stored on one side only: a pair already linked either way is
        /// skipped.
        /// </summary>
        private static void Link(PassiveNode a, PassiveNode b)
        {
            if (ReferenceEquals(a, b)) return;
            if (!a.Links.Contains(b.Id) && !b.Links.Contains(a.Id)) a.Links.Add(b.Id);
        }

        /// <summary>
        /// Pushes overlapping bodies apart until no two nodes are closer than Gap.
        /// The class entries stay in place.
        /// </summary>
        private static void Relax(List<PassiveNode> nodes, List<List<PassiveNode>> bodies, HashSet<int> fixedBodies)
        {
            // Every node in the list must belong to a body, or the lookup throws.
            var owner = new Dictionary<PassiveNode, int>();
            for (int body = 0; body < bodies.Count; body++)
                foreach (PassiveNode node in bodies[body]) owner[node] = body;

            // Stops early once a pass finds no overlap; otherwise gives up after 600 passes.
            for (int pass = 0; pass < 600; pass++)
            {
                var pushX = new double[bodies.Count];
                var pushY = new double[bodies.Count];
                var touches = new int[bodies.Count];

                // Spatial hash cells have side Gap, so any colliding pair is adjacent.
                var grid = new Dictionary<(int, int), List<PassiveNode>>();
                foreach (PassiveNode node in nodes)
                {
                    // Floor keeps negative coordinates in the right cell; truncation would merge
                    // cells -1 and 0.
                    var cell = (X: (int)Math.Floor(node.X / Gap), Y: (int)Math.Floor(node.Y / Gap));
                    if (!grid.TryGetValue(cell, out var list)) grid[cell] = list = new List<PassiveNode>();
                    list.Add(node);
                }

                bool overlapped = false;
                foreach (PassiveNode node in nodes)
                {
                    var cell = (X: (int)Math.Floor(node.X / Gap), Y: (int)Math.Floor(node.Y / Gap));
                    int first = owner[node];
                    for (int gx = cell.X - 1; gx <= cell.X + 1; gx++)
                        for (int gy = cell.Y - 1; gy <= cell.Y + 1; gy++)
                        {
                            if (!grid.TryGetValue((gx, gy), out List<PassiveNode> near)) continue;
                            foreach (PassiveNode other in near)
                            {
                                int second = owner[other];
                                // Skips pairs in the same body and counts each pair of bodies
                                // once, from the lower index.
                                if (second <= first) continue;
                                double deltaX = other.X - node.X, deltaY = other.Y - node.Y;
                                double distance = Math.Sqrt(deltaX * deltaX + deltaY * deltaY);
                                if (distance >= Gap) continue;
                                overlapped = true;
                                // Nodes on top of each other have no direction, so they are pushed
                                // along +X.
                                if (distance < 0.01) { deltaX = 1; deltaY = 0; distance = 1; }
                                // Scaling the delta by half gives a push of half the shortfall: at
                                // distance 40 each side moves 3.
                                double half = (Gap - distance) / 2 / distance;
                                bool fixedA = fixedBodies.Contains(first), fixedB = fixedBodies.Contains(second);
                                // When one side cannot move, the other takes the whole shortfall.
                                double weight = fixedA || fixedB ? 2 : 1;
                                if (!fixedA)
                                {
                                    pushX[first] -= deltaX * half * weight;
                                    pushY[first] -= deltaY * half * weight;
                                    touches[first]++;
                                }
                                if (!fixedB)
                                {
                                    pushX[second] += deltaX * half * weight;
                                    pushY[second] += deltaY * half * weight;
                                    touches[second]++;
                                }
                            }
                        }
                }
                if (!overlapped) break;

                for (int body = 0; body < bodies.Count; body++)
                {
                    if (touches[body] == 0) continue;
                    double damping = 0.6;
                    // Dividing by the square root of the contacts and scaling by 0.6 damps the
                    // move: one contact pushing 3 moves the body 1.8.
                    float movedX = (float)(pushX[body] / Math.Sqrt(touches[body]) * damping);
                    float movedY = (float)(pushY[body] / Math.Sqrt(touches[body]) * damping);
                    foreach (PassiveNode node in bodies[body])
                    {
                        node.X += movedX;
                        node.Y += movedY;
                        // Orbit centres move along with their nodes.
                        if (node.Orbit > 0 || node.Major) { node.OrbitX += movedX; node.OrbitY += movedY; }
                    }
                }
            }
        }

        /// <summary>
        /// Angle in degrees and radius in world units; repeated effect keys are summed.
        /// </summary>
        private static PassiveNode Node(string id, string name, string group, string icon, int cost,
                                         float angle, float radius, params (string, float)[] effects)
        {
            double radians = angle * Math.PI / 180.0;
            var node = new PassiveNode { Id = id, Name = name, Group = group, Icon = icon, Cost = cost,
                X = (float)(Math.Cos(radians) * radius), Y = (float)(Math.Sin(radians) * radius) };
            foreach ((string key, float value) in effects) node.Effects[key] = (node.Effects.TryGetValue(key, out float old) ? old : 0f) + value;
            return node;
        }
    }
}
