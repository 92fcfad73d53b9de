/*
 * Keeps the local player's progression in static state and stores it in the player's custom data
 * strings: total experience, the learned node ids of the combat and exploration trees, the
 * attributes picked on combat nodes and the primary class. A Harmony postfix on spawn calls Load,
 * which parses the stored record and then runs Reconcile to trim the learned sets to the current
 * trees, class limits and point budgets. Mutating methods first check that the bound player is
 * still the local player. They then change state and call Save, which writes the data back, and
 * Refresh, which rebuilds spent totals and updates passives, requirements and UI.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace VikingsAscension
{
    /// <summary>
    /// Runs after Player.OnSpawned and loads only for the local player, and only when level
    /// thresholds exist, so other players spawning never overwrite the shared static state.
    /// </summary>
    [HarmonyPatch(typeof(Player), "OnSpawned")]
    internal static class AscensionPlayerSpawn
    {
        private static void Postfix(Player __instance)
        {
            if (__instance == Player.m_localPlayer && AscensionPlugin.Thresholds.Length > 0) AscensionProgression.Load(__instance);
        }
    }

    internal static class AscensionProgression
    {
        /// <summary>
        /// Holds the record "1|&lt;total experience&gt;|&lt;comma-joined learned ids sorted
        /// ordinally&gt;"; Load rejects any other field count or version.
        /// </summary>
        internal const string DataKey = "caldebex.VikingsAscension.progress";
        private const string AttributeDataKey = "caldebex.VikingsAscension.roadAttributes";
        private const string PrimaryClassKey = "caldebex.VikingsAscension.primaryClass";
        internal const string LevelKey = "VAsc_Level";
        private static readonly Dictionary<string, PassiveAttribute> _attributes =
            new Dictionary<string, PassiveAttribute>(StringComparer.Ordinal);
        private static readonly Dictionary<TreeKind, HashSet<string>> Sets =
            new Dictionary<TreeKind, HashSet<string>>
            {
                [TreeKind.Combat] = new HashSet<string>(StringComparer.Ordinal),
                [TreeKind.Exploration] = new HashSet<string>(StringComparer.Ordinal)
            };
        /// <summary>
        /// Rebuilt by Refresh each time, and replaced rather than edited, so readers never see a
        /// half-filled dictionary.
        /// </summary>
        private static Dictionary<string, int> _classSpent =
            new Dictionary<string, int>(StringComparer.Ordinal);
        private static Dictionary<string, float> _requirementSpent =
            new Dictionary<string, float>(StringComparer.Ordinal);
        /// <summary>
        /// The player that the static state belongs to; mutators compare it with
        /// Player.m_localPlayer and do nothing when they differ.
        /// </summary>
        private static Player _player;

        internal static string PrimaryClass { get; private set; } = "";
        internal static IReadOnlyDictionary<string, PassiveAttribute> Attributes
        {
            get { return _attributes; }
        }
        internal static ISet<string> Learned(TreeKind kind) { return Sets[kind]; }
        internal static IEnumerable<string> AllLearned
        {
            get { return Sets[TreeKind.Combat].Concat(Sets[TreeKind.Exploration]); }
        }
        internal static long TotalExperience { get; private set; }
        internal static int Level
        {
            get
            {
                return AscensionPlugin.Thresholds.Length == 0
                    ? 1 : AscensionRules.Level(TotalExperience, AscensionPlugin.Thresholds);
            }
        }
        internal static int AvailablePoints(TreeKind kind)
        {
            // Clamped at zero because a lowered level can leave the learned cost above the budget
            // until Reconcile trims it.
            return Math.Max(0, PointBudget(kind) - LearnedCost(kind));
        }
        internal static bool ExperienceFull
        {
            get
            {
                return AscensionPlugin.Thresholds.Length == 0 ||
                    TotalExperience >= AscensionPlugin.Thresholds[AscensionPlugin.Thresholds.Length - 1];
            }
        }
        internal static long CurrentExperience
        {
            get
            {
                // Thresholds[Level - 1] is where the current level starts; with Thresholds [0,
                // 300, 618], level 2 and a total of 400, current is 100 and needed is 618 - 300 =
                // 318.
                return AscensionPlugin.Thresholds.Length == 0 ? 0
                    : TotalExperience - AscensionPlugin.Thresholds[Level - 1];
            }
        }
        internal static long NeededExperience
        {
            get
            {
                // Zero at the maximum level so that no next threshold is read.
                return AscensionPlugin.Thresholds.Length == 0 || Level >= AscensionPlugin.Experience.MaxLevel
                    ? 0 : AscensionPlugin.Thresholds[Level] - AscensionPlugin.Thresholds[Level - 1];
            }
        }
        internal static int ClassPoints(string key)
        {
            int value;
            return _classSpent.TryGetValue(key, out value) ? value : 0;
        }
        internal static IReadOnlyDictionary<string, float> RequirementTotals { get { return _requirementSpent; } }
        internal static float RequirementPoints(string key)
        {
            float value;
            return _requirementSpent.TryGetValue(key, out value) ? value : 0f;
        }
        internal static bool Ready
        {
            // Uses Unity's object truth test, so a destroyed player counts as absent.
            get { return Player.m_localPlayer && _player == Player.m_localPlayer; }
        }

        internal static void PrepareLoad(Player player)
        {
            // Unbinds the player so that Save and the mutators ignore it until Load binds it
            // again.
            if (_player == player) _player = null;
        }

        internal static void Load(Player player)
        {
            // Clears all state first so that a missing or rejected record yields a fresh
            // character.
            _player = player;
            foreach (var pair in Sets) pair.Value.Clear();
            _attributes.Clear();
            TotalExperience = 0;
            PrimaryClass = player.m_customData.TryGetValue(PrimaryClassKey, out var loadedClass)
                ? loadedClass : "";
            if (player.m_customData.TryGetValue(DataKey, out var value))
            {
                var fields = value.Split('|');
                // NumberStyles.None accepts digits only, so signs, spaces and separators also
                // fail; on failure the raw text is copied to a backup key and the record is later
                // rewritten by Save from the empty state.
                if (fields.Length != 3 || fields[0] != "1" ||
                    !long.TryParse(fields[1], NumberStyles.None, CultureInfo.InvariantCulture, out var experience) ||
                    experience < 0)
                {
                    AscensionPlugin.Warn("Invalid Ascension character data; original value retained in a backup key.");
                    player.m_customData[DataKey + ".backup"] = value;
                }
                else
                {
                    TotalExperience = experience;
                    foreach (var id in fields[2].Split(','))
                    {
                        // Ids claimed by exploration data go to the exploration set and all others
                        // to combat; ids that no current tree knows are dropped by Reconcile.
                        if (id.Length > 0) Sets[AscensionExplorationData.Owns(id) ? TreeKind.Exploration : TreeKind.Combat].Add(id);
                    }
                }
            }
            // Runs before attributes are parsed so that Parse sees only the combat nodes that
            // survived trimming.
            Reconcile();
            if (player.m_customData.TryGetValue(AttributeDataKey, out var attributes))
            {
                foreach (var entry in PassiveAttributes.Parse(
                    attributes, AscensionPlugin.Tree.Nodes, Sets[TreeKind.Combat]))
                        _attributes[entry.Key] = entry.Value;
            }
            Save(); Refresh();
        }

        internal static void Reload()
        {
            if (!Player.m_localPlayer || _player != Player.m_localPlayer) return;
            Reconcile(); Save(); Refresh();
        }

        private static void Reconcile()
        {
            Reconcile(TreeKind.Combat);
            Reconcile(TreeKind.Exploration);
        }

        /// <summary>
        /// Trims one tree's learned set in stages: it drops unknown ids, enforces class rules for
        /// combat, drops nodes that cannot be reached from the origin, and then removes nodes one
        /// at a time until the cost fits the budget.
        /// </summary>
        private static void Reconcile(TreeKind kind)
        {
            var learned = Sets[kind];
            var tree = AscensionPlugin.Trees(kind);
            var nodes = tree.Nodes.ToDictionary(node => node.Id);
            learned.IntersectWith(nodes.Keys);
            var edges = PassiveGraph.Adjacency(tree.Nodes);
            if (kind == TreeKind.Combat)
            {
                PrimaryClass = AscensionRules.ResolvePrimaryClass(tree.Nodes, learned, PrimaryClass);
                // Ranks classes for keeping: the primary class first, then the class with the
                // higher total spent cost, then the ordinal group name.
                var classes = learned
                    .GroupBy(id => nodes[id].Group)
                    .OrderByDescending(group => AscensionRules.ClassKey(group.Key) == PrimaryClass)
                    .ThenByDescending(group => group.Sum(id => nodes[id].Cost))
                    .ThenBy(group => group.Key, StringComparer.Ordinal)
                    .Select(group => group.Key)
                    .ToList();
                var kept = new HashSet<string>(StringComparer.Ordinal);
                foreach (var group in classes)
                {
                    // Each class is tested together with those already kept, on a copy, so a
                    // rejected class leaves kept unchanged; a class that breaks the rules is
                    // dropped whole.
                    if (AscensionRules.AllowsClasses(AscensionPlugin.Experience, new HashSet<string>(kept) { group }, PrimaryClass)) kept.Add(group);
                }
                learned.RemoveWhere(id => !kept.Contains(nodes[id].Group));
            }
            var origin = PrimaryOrigin(kind, tree.Nodes);
            learned.IntersectWith(PassiveGraph.Distances(nodes, edges, learned, origin).Keys);
            int budget = PointBudget(kind);
            // Distances are recomputed on every pass because removing a node can cut off others;
            // dropping those may already bring the cost within budget, hence the second check.
            while (LearnedCost(kind) > budget)
            {
                var distances = PassiveGraph.Distances(nodes, edges, learned, origin);
                learned.IntersectWith(distances.Keys);
                if (LearnedCost(kind) <= budget) break;
                // OrderBy on a bool puts false first, so the primary class root sorts last; among
                // the rest, the node with the largest distance value goes first, ties going to the
                // ordinally greatest id. Example: chain A(root, 1)–B(2)–C(2) with budget 3 costs
                // 5, so C is removed first and the cost becomes 3.
                learned.Remove(distances.OrderBy(pair => kind == TreeKind.Combat
                    && nodes[pair.Key].Root && AscensionRules.ClassKey(nodes[pair.Key].Group) == PrimaryClass)
                    .ThenByDescending(pair => pair.Value)
                    .ThenByDescending(pair => pair.Key, StringComparer.Ordinal)
                    .First().Key);
            }
        }

        private static string PrimaryOrigin(TreeKind kind, IEnumerable<PassiveNode> nodes)
        {
            // The combat origin is the root node of the primary class, or "missing-origin" when no
            // such node exists; exploration passes an empty origin.
            return kind == TreeKind.Combat
                ? (nodes.FirstOrDefault(node => node.Root &&
                    AscensionRules.ClassKey(node.Group) == PrimaryClass)?.Id ?? "missing-origin")
                : "";
        }

        internal static int LearnedCost(TreeKind kind)
        {
            // Sums over the tree's nodes, so learned ids that are not in the tree add no cost.
            return AscensionPlugin.Trees(kind).Nodes
                .Where(node => Sets[kind].Contains(node.Id)).Sum(node => node.Cost);
        }

        internal static int PointBudget(TreeKind kind)
        {
            // Each tree caps the level at 100 plus its own extra levels; with ExtraLevels 10,
            // ExplorationExtraLevels 0 and level 110, combat is budgeted for 110 and exploration
            // for 100.
            return kind == TreeKind.Combat
                ? AscensionRules.PointBudget(Math.Min(Level, AscensionRules.BaseLevel + AscensionPlugin.Experience.ExtraLevels))
                : AscensionRules.ExplorationBudget(Math.Min(
                    Level, AscensionRules.BaseLevel + AscensionPlugin.Experience.ExplorationExtraLevels));
        }

        internal static bool Commit(TreeKind kind, PassiveAllocation allocation)
        {
            if (!Player.m_localPlayer || _player != Player.m_localPlayer || Player.m_localPlayer.IsDead() ||
                !allocation.HasChanges) return false;
            // An invalid or incomplete allocation is discarded rather than kept pending.
            if (!allocation.IsValid(PointBudget(kind)) || !allocation.AttributesComplete)
            {
                allocation.Clear(); Refresh(); return false;
            }
            var result = allocation.Result();
            var attributes = allocation.ResultAttributes();
            var learned = Sets[kind];
            // A commit may only add nodes; removals go through Forget.
            if (!learned.IsSubsetOf(result)) return false;
            if (kind == TreeKind.Combat)
            {
                var primary = PrimaryClass.Length > 0 ? PrimaryClass
                    : AscensionRules.ClassKey(AscensionPlugin.Tree.Nodes.Find(
                        node => node.Id == allocation.Pending[0]).Group);
                var groups = AscensionPlugin.Tree.Nodes.Where(node => result.Contains(node.Id))
                    .Select(node => node.Group).Distinct().ToList();
                if (!AscensionRules.AllowsClasses(AscensionPlugin.Experience, groups, primary)) return false;
                var nodes = AscensionPlugin.Tree.Nodes.ToDictionary(node => node.Id);
                var origin = nodes.Values.First(node => node.Root &&
                    AscensionRules.ClassKey(node.Group) == primary).Id;
                // Every node in the result must be reachable from the primary root through result
                // nodes, so the count of reached nodes must equal the result size.
                if (PassiveGraph.Distances(nodes, PassiveGraph.Adjacency(
                    nodes.Values), result, origin).Count != result.Count) return false;
                // State is written only after all checks pass, so a rejected commit leaves
                // everything unchanged.
                PrimaryClass = primary;
            }
            allocation.Clear();
            learned.Clear(); learned.UnionWith(result);
            if (kind == TreeKind.Combat)
            {
                _attributes.Clear();
                foreach (var entry in attributes) _attributes[entry.Key] = entry.Value;
            }
            Save(); Refresh(); return true;
        }

        internal static bool CanChangeAttribute(string id, PassiveAttribute attribute)
        {
            if (!Ready || Player.m_localPlayer.IsDead() || !Sets[TreeKind.Combat].Contains(id)) return false;
            var node = AscensionPlugin.Tree.Nodes.Find(candidate => candidate.Id == id);
            // Allowed only for a learned, eligible node, a valid attribute and a value that
            // differs from the current one.
            return node != null && PassiveAttributes.Eligible(node) &&
                (!_attributes.TryGetValue(id, out var current) || current != attribute) &&
                PassiveAttributes.Valid(attribute);
        }

        internal static bool ChangeAttribute(string id, PassiveAttribute attribute)
        {
            if (!CanChangeAttribute(id, attribute)) return false;
            _attributes[id] = attribute;
            Save();
            Refresh();
            return true;
        }

        internal static bool ResetCharacter()
        {
            if (!Ready || AscensionPlugin.Thresholds.Length == 0) return false;
            foreach (var ids in Sets.Values) ids.Clear();
            _attributes.Clear();
            // SetLevel(1) performs the Reconcile, Save and Refresh for the cleared state before
            // the UI is rebuilt.
            PrimaryClass = ""; SetLevel(1); AscensionUI.Rebuild(); return true;
        }

        internal static void ResetPassives(TreeKind kind)
        {
            if (!Player.m_localPlayer || _player != Player.m_localPlayer) return;
            Sets[kind].Clear();
            if (kind == TreeKind.Combat)
            {
                PrimaryClass = "";
            }
            Save(); Refresh();
        }

        internal static bool CanRefund(TreeKind kind, ICollection<string> ids)
        {
            if (kind == TreeKind.Exploration) return true;
            // For combat, the classes left after removing ids must still satisfy the class rules
            // under the current primary class; exploration has no class rules.
            var groups = AscensionPlugin.Tree.Nodes.Where(
                node => Sets[kind].Contains(node.Id) && !ids.Contains(node.Id))
                .Select(node => node.Group).Distinct().ToList();
            return AscensionRules.AllowsClasses(AscensionPlugin.Experience, groups, PrimaryClass);
        }

        internal static void Forget(TreeKind kind, IEnumerable<string> ids)
        {
            if (!Player.m_localPlayer || _player != Player.m_localPlayer) return;
            if (!CanRefund(kind, ids.ToList())) return;
            var learned = Sets[kind];
            learned.ExceptWith(ids);
            var tree = AscensionPlugin.Trees(kind);
            var nodes = tree.Nodes.ToDictionary(node => node.Id);
            // Nodes that lose their path to the origin are removed as well, so refunding a node
            // also refunds those that depend on it.
            learned.IntersectWith(PassiveGraph.Distances(
                nodes, PassiveGraph.Adjacency(tree.Nodes), learned,
                PrimaryOrigin(kind, tree.Nodes)).Keys);
            Save(); Refresh();
        }

        internal static int SetLevel(int level)
        {
            if (!Player.m_localPlayer || _player != Player.m_localPlayer ||
                AscensionPlugin.Thresholds.Length == 0) return 0;
            int old = Level;
            // The level is clamped to 1..MaxLevel and experience is set to that level's threshold;
            // for example, level 0 becomes 1 with a total of Thresholds[0].
            int clamped = Math.Max(1, Math.Min(AscensionPlugin.Experience.MaxLevel, level));
            TotalExperience = AscensionPlugin.Thresholds[clamped - 1];
            Reconcile(); Save(); Refresh();
            // Level-up feedback is shown only when the level rises.
            if (clamped > old) AscensionFeedback.LevelUp(Player.m_localPlayer);
            return clamped;
        }

        internal static int AddExperience(int value, Vector3 position)
        {
            if (!AscensionPlugin.Enabled.Value || !Player.m_localPlayer || _player != Player.m_localPlayer ||
                Player.m_localPlayer.IsDead() || value <= 0) return 0;
            // The grant is capped at the room left below the last threshold; since it is never
            // more than value, the cast to int cannot overflow.
            long available = AscensionPlugin.Thresholds.Last() - TotalExperience;
            int granted = (int)Math.Min(value, Math.Max(0, available));
            if (granted == 0) return 0;
            int oldLevel = Level;
            TotalExperience += granted; Save();
            // Refresh is needed only when the level, and with it the point budget, changes.
            if (Level > oldLevel) { Refresh(); AscensionFeedback.LevelUp(Player.m_localPlayer); }
            AscensionFeedback.Experience(granted, position); AscensionUI.Refresh();
            return granted;
        }

        internal static int RemoveExperience(int value)
        {
            if (!AscensionPlugin.Enabled.Value || !Player.m_localPlayer || _player != Player.m_localPlayer ||
                value <= 0) return 0;
            int removed = (int)Math.Min(value, TotalExperience);
            if (removed == 0) return 0;
            int oldLevel = Level;
            TotalExperience -= removed;
            // Only Reconcile depends on the condition, since a lower level can leave the cost
            // above budget; Save and Refresh always run.
            if (Level < oldLevel) Reconcile(); Save(); Refresh();
            return removed;
        }

        private static void Save()
        {
            if (!_player) return;
            // Drops attributes of combat nodes that are no longer learned, so the stored
            // attributes always match the learned set.
            foreach (var id in _attributes.Keys.Where(
                id => !Sets[TreeKind.Combat].Contains(id)).ToList())
                    _attributes.Remove(id);
            if (_attributes.Count == 0) _player.m_customData.Remove(AttributeDataKey);
            else _player.m_customData[AttributeDataKey] = PassiveAttributes.Serialize(_attributes);
            // An empty combat set clears the primary class; empty values remove their keys instead
            // of storing empty strings.
            if (Sets[TreeKind.Combat].Count == 0) PrimaryClass = "";
            if (PrimaryClass.Length == 0) _player.m_customData.Remove(PrimaryClassKey);
            else _player.m_customData[PrimaryClassKey] = PrimaryClass;
            _player.m_customData[DataKey] = "1|" + TotalExperience.ToString(CultureInfo.InvariantCulture) + "|" +
                string.Join(",", AllLearned.OrderBy(id => id, StringComparer.Ordinal));
            // Also publishes the level under LevelKey on the player's network object when it is
            // valid.
            if (_player.m_nview && _player.m_nview.IsValid())
                _player.m_nview.GetZDO().Set(LevelKey, Level);
        }

        internal static void Refresh()
        {
            // Class totals are computed only while Ready; otherwise the totals are empty.
            _classSpent = Ready ? AscensionRequirementRules.Totals(
                PrimaryClass, LearnedCost(TreeKind.Combat),
                LearnedCost(TreeKind.Exploration))
                : new Dictionary<string, int>(StringComparer.Ordinal);
            _requirementSpent = _classSpent.ToDictionary(pair => pair.Key, pair => (float)pair.Value,
                StringComparer.Ordinal);
            if (Ready)
            {
                // Attribute totals overwrite any matching keys in the float copy of the class
                // totals.
                foreach (var entry in PassiveAttributes.Totals(
                    AscensionPlugin.Tree.Nodes, Sets[TreeKind.Combat], _attributes))
                    _requirementSpent[entry.Key] = entry.Value;
            }
            AscensionPassives.Apply(); AscensionRequirements.Refresh(); AscensionUI.Refresh();
        }
    }
}
