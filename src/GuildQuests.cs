/*
 * Reads guild quest definitions from YAML, adding a point reward on top of the shared quest rules,
 * and drives each guild's active quests and cooldowns. Start adds zeroed progress, and Count feeds
 * action events to every active quest. On completion, Count awards points, removes the quest and
 * may record a cooldown end time. Prune drops stale state, and Views builds a sorted display list.
 * GuildQuestFiles.TryRead loads a folder and accepts it only when nothing raised a warning.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace VikingsAscension
{
    internal sealed class GuildQuestDefinition : QuestDefinition { internal int Points; }
    public sealed class RawGuildQuest : RawQuest { public int Points { get; set; } }
    internal static class GuildQuests
    {
        /// <summary>
        /// A YAML error skips the whole file with one warning. Otherwise each entry is checked on
        /// its own, so bad entries are warned about and skipped.
        /// </summary>
        internal static void Parse(string file, string yaml, Dictionary<string, GuildQuestDefinition> into, List<string> warnings)
        {
            Dictionary<string, RawGuildQuest> raw;
            try { raw = AscensionYaml.Reader.Deserialize<Dictionary<string, RawGuildQuest>>(yaml); }
            catch (Exception e) { warnings.Add(file + ": " + e.Message); return; }
            if (raw == null) return;
            foreach (var item in raw)
            {
                var error = Check(item.Key, item.Value, into, out var definition);
                if (error.Length > 0) warnings.Add(file + "/" + item.Key + ": " + error);
                else into[definition.Id] = definition;
            }
        }
        /// <summary>
        /// Runs the shared validation first, then rejects ids already loaded from earlier entries
        /// or files. With the dictionary TryRead builds, ids differing only in case count as
        /// duplicates.
        /// </summary>
        private static string Check(string id, RawGuildQuest quest, Dictionary<string, GuildQuestDefinition> into, out GuildQuestDefinition definition)
        {
            definition = new GuildQuestDefinition();
            var error = QuestRules.Validate(id, quest, definition);
            if (error.Length > 0) return error;
            if (into.ContainsKey(definition.Id)) return "duplicate id";
            if (quest.Points <= 0) return "points must be at least 1";
            definition.Points = quest.Points;
            return "";
        }
        private static bool Same(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        /// <summary>
        /// The checks run in this order: unknown id, already active, still on cooldown, active
        /// limit reached. An expired cooldown entry is removed before the limit check, so it is
        /// cleared even when the start then returns "limit".
        /// </summary>
        internal static string Start(GuildRecord guild, string id, Dictionary<string, GuildQuestDefinition> quests, int limit, double time)
        {
            if (!quests.TryGetValue(id ?? "", out var quest)) return "unavailable";
            if (guild.Quests.Any(q => Same(q.Id, quest.Id))) return "active";
            var key = guild.Cooldowns.Keys.FirstOrDefault(k => Same(k, quest.Id)) ?? "";
            if (key.Length > 0) { if (guild.Cooldowns[key] > time) return "cooldown"; guild.Cooldowns.Remove(key); }
            if (guild.Quests.Count >= limit) return "limit";
            guild.Quests.Add(new QuestState { Id = quest.Id, Counts = quest.Targets.Keys.ToDictionary(k => k, _ => 0) });
            return "ok";
        }
        internal static string Cancel(GuildRecord guild, string id)
        {
            var state = guild.Quests.Find(q => Same(q.Id, id ?? ""));
            if (state == null) return "active";
            guild.Quests.Remove(state); return "ok";
        }
        /// <summary>
        /// Iterates a copy so completed states can be removed inside the loop. Returns true if any
        /// quest took the event; completed quests are appended to done.
        /// </summary>
        internal static bool Count(GuildRecord guild, string category, string prefab, Dictionary<string, GuildQuestDefinition> quests, double time, double dayLength, List<(GuildRecord, GuildQuestDefinition)> done)
        {
            bool matched = false;
            foreach (var state in guild.Quests.ToList())
            {
                if (!quests.TryGetValue(state.Id, out var quest) || !QuestRules.Count(state, quest, category, prefab, out var completed)) continue;
                matched = true;
                if (!completed) continue;
                // Adding in long and clamping keeps the total at int.MaxValue instead of wrapping:
                // 2,147,483,000 plus 1,000 gives 2,147,483,647.
                guild.Points = (int)Math.Min(int.MaxValue, guild.Points + (long)quest.Points);
                guild.Quests.Remove(state);
                // The end time is in the same units as time: time 5000, 2 days and dayLength 1800
                // give 8600. A cooldown of 0 records nothing.
                if (quest.CooldownDays > 0) guild.Cooldowns[quest.Id] = time + quest.CooldownDays * dayLength;
                done.Add((guild, quest));
            }
            return matched;
        }
        /// <summary>
        /// Removes active quests and cooldowns whose definition is gone, plus cooldowns that have
        /// ended. Returns true if anything was removed.
        /// </summary>
        internal static bool Prune(GuildRecord guild, Dictionary<string, GuildQuestDefinition> quests, double time)
        {
            int removed = guild.Quests.RemoveAll(q => !quests.ContainsKey(q.Id));
            foreach (var key in guild.Cooldowns.Keys.ToList())
                if (!quests.ContainsKey(key) || guild.Cooldowns[key] <= time) { guild.Cooldowns.Remove(key); removed++; }
            return removed > 0;
        }
        internal static List<GuildQuestView> Views(GuildRecord guild, Dictionary<string, GuildQuestDefinition> quests, double time)
        {
            var result = new List<GuildQuestView>();
            foreach (var quest in quests.Values)
            {
                var state = guild.Quests.Find(q => Same(q.Id, quest.Id));
                var key = guild.Cooldowns.Keys.FirstOrDefault(k => Same(k, quest.Id)) ?? "";
                // Active state wins over a cooldown entry, and a cooldown only shows while its end
                // lies after time.
                var onCooldown = state == null && key.Length > 0 && guild.Cooldowns[key] > time;
                result.Add(new GuildQuestView { Id = quest.Id, Name = quest.Name, Description = quest.Description, Type = quest.Type, Points = quest.Points, State = state != null ? "active" : onCooldown ? "cooldown" : "available", CooldownDays = quest.CooldownDays, CooldownUntil = onCooldown ? guild.Cooldowns[key] : 0, Targets = quest.Targets.Select(t => new GuildQuestTargetView { Prefab = t.Key, Required = t.Value, Count = state != null && state.Counts.TryGetValue(t.Key, out var count) ? count : 0 }).ToList() });
            }
            // Orders active quests first, then available, then cooldown, each group by name
            // ignoring case.
            return result.OrderBy(v => v.State == "active" ? 0 : v.State == "available" ? 1 : 2).ThenBy(v => v.Name, StringComparer.OrdinalIgnoreCase).ToList();
        }
    }
    internal static class GuildQuestFiles
    {
        /// <summary>
        /// A missing folder is thrown as DirectoryNotFoundException, an IOException, so it becomes
        /// a warning. If the list holds any warning afterwards, even one bad entry, all quests are
        /// discarded and false is returned.
        /// </summary>
        internal static bool TryRead(string directory, out Dictionary<string, GuildQuestDefinition> quests, List<string> warnings)
        {
            quests = new Dictionary<string, GuildQuestDefinition>(StringComparer.OrdinalIgnoreCase);
            try
            {
                if (!System.IO.Directory.Exists(directory)) throw new System.IO.DirectoryNotFoundException(directory);
                foreach (var item in AscensionConfigFiles.ReadAll(directory)) GuildQuests.Parse(item.Key, item.Value, quests, warnings);
            }
            catch (Exception e) when (e is System.IO.IOException || e is UnauthorizedAccessException || e is System.IO.InvalidDataException) { warnings.Add("could not read the quest folder: " + e.Message); }
            if (warnings.Count == 0) return true;
            quests.Clear(); return false;
        }
    }
}
