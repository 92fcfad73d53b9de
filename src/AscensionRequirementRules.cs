/*
 * Turns YAML text into the raw rule table, and narrows a rule to the requirement kinds that are
 * switched on. Parse checks every entry and throws ArgumentException on the first bad one, so one
 * faulty file rejects the whole set. Filter is applied to each rule by
 * AscensionRequirements.Refresh. Keys and Totals supply requirement keys and integer point totals.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using YamlDotNet.Serialization;

namespace VikingsAscension
{
    internal static class AscensionRequirementRules
    {
        /// <summary>
        /// Exploration requirement keys followed by the effect name of each passive attribute
        /// option.
        /// </summary>
        internal static IEnumerable<string> Keys =>
            AscensionExplorationData.RequirementKeys.Concat(
                PassiveAttributes.Options.Select(PassiveAttributes.Effect));

        /// <summary>
        /// For example, Totals("w", 40, 7) gives {explorer: 7, w: 40}. An empty primary adds no
        /// class entry, and a primary of "explorer" overwrites the exploration value.
        /// </summary>
        internal static Dictionary<string, int> Totals(
            string primary, int combat, int exploration)
        {
            var totals = new Dictionary<string, int>(StringComparer.Ordinal)
            {
                [AscensionExplorationData.RequirementKey] = exploration
            };
            if (primary.Length > 0) totals[primary] = combat;
            return totals;
        }

        internal static ItemRequirement Filter(
            ItemRequirement rule,
            bool classes, bool combat, bool exploration,
            bool attributes, bool blocked)
        {
            // A blocked rule survives only with the blocked toggle on and is returned as is; when
            // kept, the other toggles do not touch it.
            if (rule.Blocked) return blocked ? rule : null;
            // Each option is sorted into attribute effect, explorer, or otherwise class points,
            // and kept only if that kind's toggle is on.
            var options = rule.Options
                .Where(pair => PassiveAttributes.IsEffect(pair.Key)
                    ? attributes
                    : pair.Key == AscensionExplorationData.RequirementKey ? exploration : combat)
                .ToDictionary(pair => pair.Key, pair => pair.Value,
                    StringComparer.Ordinal);
            var restrictions = classes ? rule.Classes : null;
            // Null tells Refresh to drop the prefab, leaving it unrestricted.
            if (options.Count == 0 && restrictions == null) return null;
            // A new instance keeps the parsed rule unchanged for later refreshes; the original
            // AllOf or AnyOf mode carries over, so AllOf {explorer: 5, w: 10} with exploration off
            // becomes AllOf {w: 10}.
            var filtered = new ItemRequirement { Classes = restrictions };
            if (options.Count > 0) (rule.RequireAll ? new
                Action<Dictionary<string, int>>(value =>
                    filtered.AllOf = value)
                : value => filtered.AnyOf = value)(options);
            return filtered;
        }

        internal static Dictionary<string, ItemRequirement> Parse(
            IDictionary<string, string> files, IDeserializer yaml,
            IEnumerable<string> keys)
        {
            var validKeys = new HashSet<string>(
                keys, StringComparer.Ordinal);
            var result = new Dictionary<string, ItemRequirement>(
                StringComparer.Ordinal);
            // Files are read in ordinal name order, so a duplicate prefab is always reported
            // against the later file name.
            foreach (var pair in files.OrderBy(pair => pair.Key,
                StringComparer.Ordinal))
            {
                var data = yaml.Deserialize<ItemRequirementFile>(pair.Value);
                if (data?.Items == null) throw new ArgumentException(
                    pair.Key + ": missing items section.");
                foreach (var item in data.Items)
                {
                    // Keys must be non-blank with no leading or trailing spaces, and each entry
                    // needs a body.
                    if (string.IsNullOrWhiteSpace(item.Key) ||
                        item.Key != item.Key.Trim() || item.Value == null)
                        throw new ArgumentException(
                            pair.Key + ": invalid item requirement '" +
                            item.Key + "'.");
                    var rule = item.Value;
                    bool multipleModes = rule.AnyOf != null &&
                        rule.AllOf != null;
                    // A blocked entry may carry nothing else. Any other entry may not use both
                    // AnyOf and AllOf, may not leave a chosen one empty, and needs a points
                    // dictionary, a class list, or both.
                    if (rule.Blocked ? rule.AnyOf != null ||
                            rule.AllOf != null ||
                            rule.Classes != null : multipleModes ||
                            (rule.AnyOf != null || rule.AllOf != null) &&
                                rule.Options.Count == 0 ||
                            rule.AnyOf == null && rule.AllOf == null &&
                                rule.Classes == null)
                        throw new ArgumentException(
                            pair.Key + ": invalid requirement mode for '" +
                            item.Key + "'.");
                    // A class list must be non-empty, free of duplicates and made only of
                    // AscensionTreeData.ClassKeys.
                    if (rule.Classes != null &&
                        (rule.Classes.Count == 0 ||
                        rule.Classes.Distinct(StringComparer.Ordinal).Count()
                            != rule.Classes.Count ||
                        rule.Classes.Any(key =>
                            !AscensionTreeData.ClassKeys.Contains(key))))
                        throw new ArgumentException(
                            pair.Key + ": invalid primary classes for '" +
                            item.Key + "'.");
                    // Option keys are checked against the keys argument, not against Keys, and
                    // each threshold must be between 1 and 1,000,000 inclusive.
                    foreach (var option in item.Value.Options)
                        if (!validKeys.Contains(option.Key) ||
                            option.Value < 1 || option.Value > 1000000)
                            throw new ArgumentException(
                                pair.Key + ": invalid class/points for '" +
                                item.Key + "': " + option.Key);
                    // The same prefab in two entries, even across files, is an error rather than
                    // an override.
                    if (result.ContainsKey(item.Key))
                        throw new ArgumentException(pair.Key +
                            ": duplicate prefab '" + item.Key + "'.");
                    result.Add(item.Key, item.Value);
                }
            }
            return result;
        }
    }
}
