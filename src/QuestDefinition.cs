/*
 * Holds quest definitions, per-quest progress, and the shared rules that turn raw YAML entries
 * into checked definitions and advance progress from action events. QuestRules.Validate fills a
 * QuestDefinition from a RawQuest, Count adds one matching event to a QuestState, and Reconcile
 * realigns a state's counts after its definition changed. QuestFileChanges delays reloads until
 * file changes go quiet, and PendingQuestSave retries a failed save after a pause.
 */
using System.Collections.Generic;
using System.Linq;

namespace VikingsAscension
{
    internal class QuestDefinition
    {
        internal string Id = "";
        internal string Name = "";
        internal string Description = "";
        internal string Type = "";
        /// <summary>
        /// Case-insensitive, so prefab lookups ignore case; Validate replaces this dictionary with
        /// its own checked copy.
        /// </summary>
        internal Dictionary<string, int> Targets = new Dictionary<string, int>(System.StringComparer.OrdinalIgnoreCase);
        internal double CooldownDays;
    }

    public class RawQuest
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public string Type { get; set; }
        public Dictionary<string, int> Targets { get; set; }
        /// <summary>
        /// Nullable so a missing value can be told apart from an explicit 0, which Validate
        /// requires.
        /// </summary>
        public double? CooldownDays { get; set; }
    }

    internal sealed class QuestState
    {
        public string Id { get; set; } = "";
        /// <summary>
        /// Uses the default case-sensitive comparer, so keys must carry the same casing as the
        /// definition's target keys.
        /// </summary>
        public Dictionary<string, int> Counts { get; set; } = new Dictionary<string, int>();
    }

    internal sealed class QuestFileChanges
    {
        private readonly object _gate = new object();
        private long _revision;
        private System.DateTime _due = System.DateTime.MaxValue;
        internal long Revision { get { lock (_gate) return _revision; } }
        internal bool Pending { get { lock (_gate) return _due != System.DateTime.MaxValue; } }
        /// <summary>
        /// Each change pushes the due time 0.75 s past the latest change, so a burst of edits
        /// yields one reload once edits stop. Revision lets a caller see that a change arrived
        /// during a reload.
        /// </summary>
        internal void Changed(System.DateTime now) { lock (_gate) { _revision++; _due = now.AddSeconds(0.75); } }
        /// <summary>
        /// Succeeds once per quiet period and resets the due time to MaxValue, which also makes
        /// Pending false until the next change.
        /// </summary>
        internal bool TryBegin(System.DateTime now)
        {
            lock (_gate)
            {
                if (now < _due) return false;
                _due = System.DateTime.MaxValue;
                return true;
            }
        }
    }

    internal sealed class PendingQuestSave
    {
        private System.DateTime _retryAt;
        internal bool Pending { get; private set; }
        internal void Mark() { Pending = true; }
        /// <summary>
        /// The retry time is set before save runs. If save throws, Pending stays true and the next
        /// attempt waits 5 s; success clears both fields.
        /// </summary>
        internal void TrySave(System.DateTime now, System.Action save)
        {
            if (!Pending || now < _retryAt) return;
            _retryAt = now.AddSeconds(5);
            save();
            Pending = false;
            _retryAt = System.DateTime.MinValue;
        }
    }

    internal static class QuestRules
    {
        /// <summary>
        /// Maps each valid quest type to the event categories that count for it. For example, a
        /// chop quest advances on both "trees" and "logs" events.
        /// </summary>
        internal static readonly Dictionary<string, string[]> Categories = new Dictionary<string, string[]>(System.StringComparer.OrdinalIgnoreCase) { ["kill"] = new[] { "creatures" }, ["harvest"] = new[] { "gathering" }, ["chop"] = new[] { "trees", "logs" }, ["mine"] = new[] { "mining" }, ["destroy"] = new[] { "destructibles" }, ["fish"] = new[] { "fishing" }, ["plant"] = new[] { "planting" }, ["tame"] = new[] { "taming" } };
        /// <summary>
        /// The minimum applies to the trimmed text but the maximum to the untrimmed text. Control
        /// characters, '&lt;' and '&gt;' are rejected.
        /// </summary>
        private static bool Text(string text, int min, int max) => text != null && text.Trim().Length >= min && text.Length <= max && !text.Any(c => char.IsControl(c) || c == '<' || c == '>');
        /// <summary>
        /// Returns "" on success and only then fills definition. Otherwise it returns the first
        /// failing check's message and leaves definition untouched.
        /// </summary>
        internal static string Validate(string id, RawQuest quest, QuestDefinition definition)
        {
            id = (id ?? "").Trim();
            if (id.Length == 0 || id.Length > 64 || id.Any(char.IsWhiteSpace)) return "invalid id";
            if (quest == null) return "empty entry";
            if (!Text(quest.Name, 1, 64)) return "name must have 1-64 characters without < or >";
            if (quest.Description != null && !Text(quest.Description, 0, 300)) return "description must have up to 300 characters without < or >";
            if (quest.Type == null || !Categories.ContainsKey(quest.Type.Trim())) return "unknown type";
            if (quest.Targets == null || quest.Targets.Count == 0) return "targets are required";
            if (quest.Targets.Any(t => string.IsNullOrWhiteSpace(t.Key) || t.Value <= 0)) return "every target needs a prefab and an amount of at least 1";
            var targets = new Dictionary<string, int>(System.StringComparer.OrdinalIgnoreCase);
            foreach (var target in quest.Targets)
            {
                var key = target.Key.Trim();
                // Keys are trimmed and compared ignoring case, so " Boar" and "boar" collide even
                // though the raw dictionary held them apart.
                if (targets.ContainsKey(key)) return "duplicate target '" + key + "'";
                targets.Add(key, target.Value);
            }
            if (!quest.CooldownDays.HasValue) return "cooldownDays is required (in-game days, 0 = no cooldown)";
            var cooldown = quest.CooldownDays.Value;
            // The NaN test is needed because comparisons with NaN are always false and would let
            // it through.
            if (double.IsNaN(cooldown) || cooldown < 0 || cooldown > 365) return "cooldownDays must be between 0 and 365";
            definition.Id = id; definition.Name = quest.Name.Trim(); definition.Description = (quest.Description ?? "").Trim();
            definition.Type = quest.Type.Trim().ToLowerInvariant(); definition.Targets = targets; definition.CooldownDays = cooldown;
            return "";
        }
        /// <summary>
        /// Returns true when the event's category fits the quest type, the prefab is a target, and
        /// either a count rose or the quest is complete. Counts stop at their target: with boar 3
        /// and a count of 3, no increment happens.
        /// </summary>
        internal static bool Count(QuestState state, QuestDefinition quest, string category, string prefab, out bool completed)
        {
            completed = false; string[] categories;
            if (!Categories.TryGetValue(quest.Type, out categories) || !categories.Contains(category)) return false;
            var key = quest.Targets.Keys.FirstOrDefault(k => string.Equals(k, prefab, System.StringComparison.OrdinalIgnoreCase)) ?? "";
            if (key.Length == 0) return false;
            state.Counts.TryGetValue(key, out var count);
            var changed = count < quest.Targets[key];
            if (changed) state.Counts[key] = count + 1;
            // Checks every target, so an event on an already full target still reports completion
            // once the others are met.
            completed = quest.Targets.All(t => state.Counts.TryGetValue(t.Key, out var value) && value >= t.Value);
            return changed || completed;
        }
        /// <summary>
        /// Rebuilds counts for the current targets only, taking the largest old count whose key
        /// matches ignoring case, clamped to 0..target. Old {"Boar":5,"boar":2} with target boar 3
        /// gives 3. Returns true only when the counts differ.
        /// </summary>
        internal static bool Reconcile(QuestState state, QuestDefinition quest, bool reset)
        {
            var normalized = new Dictionary<string, int>();
            foreach (var target in quest.Targets)
            {
                var value = reset ? 0 : state.Counts.Where(p => string.Equals(p.Key, target.Key, System.StringComparison.OrdinalIgnoreCase)).Select(p => p.Value).DefaultIfEmpty(0).Max();
                normalized[target.Key] = System.Math.Max(0, System.Math.Min(value, target.Value));
            }
            if (normalized.Count == state.Counts.Count && normalized.All(p => state.Counts.TryGetValue(p.Key, out var value) && value == p.Value)) return false;
            state.Counts = normalized; return true;
        }
    }
}
