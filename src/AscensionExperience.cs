/*
 * Rate-limits experience requests per sender, clears validation state on network shutdown, and
 * parses reward tables from YAML. Parse merges all files into one table per known category and
 * prefab. It throws if any warning was collected, so a config with any bad entry yields no tables
 * at all.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using YamlDotNet.Serialization;
using YamlDotNet.Serialization.NamingConventions;
using Debug = UnityEngine.Debug;

namespace VikingsAscension
{
    internal sealed class ExperienceRequestBudget
    {
        /// <summary>
        /// Maps each sender to the end of its current one-second window and the count used in it.
        /// </summary>
        private readonly Dictionary<long, (DateTime End, int Count)> _windows = new Dictionary<long, (DateTime End, int Count)>();
        internal bool Take(long sender, DateTime now)
        {
            (DateTime End, int Count) window;
            // A sender with no window, or an expired one, starts a fresh window with a count of
            // zero.
            if (!_windows.TryGetValue(sender, out window) || now >= window.End) window = (now.AddSeconds(1), 0);
            // After 128 takes in one window, later calls fail until the window ends.
            if (window.Count >= 128) return false;
            _windows[sender] = (window.End, window.Count + 1);
            return true;
        }
        /// <summary>
        /// Drops windows that have ended, so senders who stopped sending no longer hold entries.
        /// </summary>
        internal void Prune(DateTime now) { foreach (var id in _windows.Where(pair => pair.Value.End <= now).Select(pair => pair.Key).ToArray()) _windows.Remove(id); }
        internal void Clear() { _windows.Clear(); }
    }

    [HarmonyPatch(typeof(ZNet), "Shutdown")] internal static class AscensionExperienceShutdown
    {
        [HarmonyPrefix] private static void Prefix() { AscensionExperience.ClearValidation(); }
    }

    public sealed class TableEntry
    {
        public int Level { get; set; } = 1;
        public string Xp { get; set; } = "";
    }
    public static class AscensionTables
    {
        public static readonly string[] Generated = new[] { "creatures", "creatures_bestiary", "creatures_cousine", "trees", "logs", "mining", "gathering", "planting", "building", "fishing", "destructibles" };

        public static Dictionary<string, Dictionary<string, RewardSettings>> Parse(IDictionary<string, string> files, IDeserializer yaml, List<string> warnings)
        {
            var results = new Dictionary<string, Dictionary<string, RewardSettings>>(StringComparer.Ordinal);
            // Files are processed in case-insensitive name order, so a later file overwrites
            // earlier entries for the same prefab.
            foreach (var file in files.OrderBy(pair => pair.Key, StringComparer.OrdinalIgnoreCase))
            {
                Dictionary<string, Dictionary<string, TableEntry>> document;
                try { document = yaml.Deserialize<Dictionary<string, Dictionary<string, TableEntry>>>(file.Value); }
                catch (YamlDotNet.Core.YamlException error) { warnings.Add(file.Key + ": " + error.Message); continue; }
                if (document == null) { warnings.Add(file.Key + ": empty document; use {} for an intentionally empty table."); continue; }
                foreach (var category in document)
                {
                    // Category names are trimmed and lowercased before being checked against the
                    // known sources.
                    string source = category.Key.Trim().ToLowerInvariant();
                    if (!AscensionRules.Sources.Contains(source)) { warnings.Add(file.Key + ": unknown category '" + category.Key + "'"); continue; }
                    Dictionary<string, RewardSettings> rewards;
                    // The category table is created before the null check, so {} still registers
                    // an empty table.
                    if (!results.TryGetValue(source, out rewards)) results[source] = rewards = new Dictionary<string, RewardSettings>(StringComparer.Ordinal);
                    if (category.Value == null) { warnings.Add(file.Key + ": empty category '" + category.Key + "'; use {} for an intentionally empty table."); continue; }
                    foreach (var entry in category.Value)
                    {
                        // Prefab keys are trimmed but matched case-sensitively.
                        string prefab = entry.Key.Trim();
                        int min, max;
                        // Level must lie between 0 and 10000, and Xp must be a valid range.
                        if (prefab.Length == 0 || entry.Value == null || entry.Value.Level < 0 || entry.Value.Level > 10000 || !TryRange(entry.Value.Xp, out min, out max)) warnings.Add(file.Key + ": invalid entry '" + entry.Key + "' in " + source);
                        else rewards[prefab] = new RewardSettings { Min = min, Max = max, Level = entry.Value.Level };
                    }
                }
            }
            // This also counts any warnings that were already in the list passed in by the caller.
            if (warnings.Count > 0) throw new ArgumentException(string.Join("; ", warnings));
            return results;
        }
        public static bool TryRange(string text, out int min, out int max)
        {
            min = max = 0;
            if (string.IsNullOrWhiteSpace(text)) return false;
            string[] bounds = text.Split('-');
            // NumberStyles.None rejects signs, so "-5" splits into an empty part and fails.
            if (bounds.Length > 2 || !int.TryParse(bounds[0].Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out min)) return false;
            // A single number such as "5" gives the range 5 to 5; "10-20" gives 10 to 20.
            if (bounds.Length == 1) max = min;
            else if (!int.TryParse(bounds[1].Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out max)) return false;
            // A reversed range such as "20-10" fails, and max is capped at 100000000.
            return max >= min && max <= 100000000;
        }
    }
}
