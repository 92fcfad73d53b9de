/*
 * Defines the YAML rule model: a file maps prefab names to requirements. Each requirement is
 * blocked, or has a class list, or one points dictionary under AnyOf or AllOf, or both a class
 * list and points. Options exposes whichever dictionary is set, AnyOf first, and the Allows
 * overloads test it against float totals with a primary class, or against int totals with no
 * class.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using YamlDotNet.Serialization;

namespace VikingsAscension
{
    public sealed class ItemRequirementFile
    {
        public Dictionary<string, ItemRequirement> Items { get; set; }
    }

    public sealed class ItemRequirement
    {
        /// <summary>
        /// Shared empty fallback so Options is never null; it must not be written to.
        /// </summary>
        private static readonly Dictionary<string, int> None = new();
        public Dictionary<string, int> AnyOf { get; set; }
        public Dictionary<string, int> AllOf { get; set; }
        public List<string> Classes { get; set; }
        public bool Blocked { get; set; }

        [YamlIgnore]
        public Dictionary<string, int> Options => AnyOf ?? AllOf ?? None;

        [YamlIgnore]
        public bool RequireAll => AllOf != null;

        public bool AllowsClass(string primary) =>
            Classes == null || Classes.Contains(primary);

        /// <summary>
        /// Passes an empty class, so a rule with any class list fails this overload.
        /// </summary>
        public bool Allows(IReadOnlyDictionary<string, float> points) =>
            Allows(points, "");

        public bool Allows(
            IReadOnlyDictionary<string, float> points, string primary)
        {
            if (Blocked || !AllowsClass(primary)) return false;
            // With no options, the rule passes only through a class list. Missing keys fail, so
            // AllOf {a: 10, b: 5} against a 12, b 4 fails, while the same numbers under AnyOf
            // pass.
            return Options.Count == 0 ? Classes != null : RequireAll
                ? Options.All(option => points.TryGetValue(option.Key, out float value) && value >= option.Value)
                : Options.Any(option => points.TryGetValue(option.Key, out float value) && value >= option.Value);
        }

        public bool Allows(IReadOnlyDictionary<string, int> points)
        {
            // Refuses class-limited, blocked or option-less rules, so only pure points rules can
            // pass with int totals.
            if (Blocked || Classes != null || Options.Count == 0) return false;
            return RequireAll
                ? Options.All(option => points.TryGetValue(option.Key, out int value) && value >= option.Value)
                : Options.Any(option => points.TryGetValue(option.Key, out int value) && value >= option.Value);
        }
    }
}
