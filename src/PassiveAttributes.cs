/*
 * Models the primary attribute a travel node grants in place of its listed effects. A node
 * qualifies when it is a travel node not owned by AscensionExplorationData, and a choice counts
 * only if its number falls between Strength and Intelligence. Effects turns a choice into one
 * effect keyed by the lowercase attribute name, valued from settings, while Totals sums node costs
 * per chosen attribute and Complete checks that every qualifying node in a set has a choice.
 * Serialize and Parse convert choices to and from id=number pairs joined by semicolons.
 */
namespace VikingsAscension;

using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>Travel-passive primary-attribute model, kept independent of Unity.</summary>
internal static class PassiveAttributes
{
    /// <summary>Each attribute may contribute this much through travel passives.</summary>
    internal const float MaximumPerNode = 100f;
    /// <summary>
    /// The three attributes a player may choose; Totals reports each of them, even at zero.
    /// </summary>
    internal static readonly PassiveAttribute[] Options =
        [PassiveAttribute.Strength, PassiveAttribute.Resistance, PassiveAttribute.Intelligence];

    internal static bool Eligible(PassiveNode node) =>
        node.Travel && !AscensionExplorationData.Owns(node.Id);

    /// <summary>True for the exploration-derived effect keys these learned points add.</summary>
    internal static bool IsEffect(string effect) =>
        effect is "strength" or "resistance" or "intelligence";

    /// <summary>
    /// Whether an attribute falls in its defined range. Bounding it here means a
    /// malformed save value (which can never name a real attribute) reads as no
    /// choice at all, instead of forging a value that would radiate a bogus
    /// attribute onto the character through <see cref="Effect"/>.
    /// </summary>
    internal static bool Valid(PassiveAttribute attribute) =>
        attribute is >= PassiveAttribute.Strength and <= PassiveAttribute.Intelligence;

    /// <summary>
    /// Lowercases the enum name, giving the same keys IsEffect accepts for these three.
    /// </summary>
    internal static string Effect(PassiveAttribute attribute) =>
        attribute.ToString().ToLowerInvariant();

    /// <summary>
    /// Any value other than the three yields 0.
    /// </summary>
    internal static float Value(ExperienceSettings settings, PassiveAttribute attribute) => attribute switch
    {
        PassiveAttribute.Intelligence => settings.RoadIntelligence,
        PassiveAttribute.Resistance => settings.RoadResistance,
        PassiveAttribute.Strength => settings.RoadStrength,
        _ => 0f
    };

    // Travel passives radiate the chosen attribute. choices is the authority;
    // a missing choice radiates nothing until the player makes one.
    internal static IEnumerable<KeyValuePair<string, float>> Effects(
        PassiveNode node,
        IReadOnlyDictionary<string, PassiveAttribute>? choices,
        ExperienceSettings settings)
    {
        // Nodes that do not qualify keep their own effects, and qualifying nodes without a valid
        // choice give nothing.
        if (!Eligible(node)) return node.Effects;
        if (choices == null || !choices.TryGetValue(node.Id, out var attribute) || !Valid(attribute))
            return [];
        return [new KeyValuePair<string, float>(Effect(attribute), Value(settings, attribute))];
    }

    internal static Dictionary<string, float> Totals(
        IEnumerable<PassiveNode> nodes,
        ISet<string> learned,
        IReadOnlyDictionary<string, PassiveAttribute> choices)
    {
        // Every option starts at 0, so all three keys are present. Each learned qualifying node
        // adds its point cost to its chosen attribute: costs 2 and 3, both on Strength, give
        // strength 5.
        Dictionary<string, float> totals = Options.ToDictionary(Effect, attribute => 0f, StringComparer.Ordinal);
        foreach (var node in nodes)
            if (learned.Contains(node.Id) && Eligible(node) && choices.TryGetValue(node.Id, out var attribute) && Valid(attribute))
                totals[Effect(attribute)] += node.Cost;
        return totals;
    }

    /// <summary>
    /// Qualifying nodes absent from ids are ignored, so a set with no qualifying nodes counts as
    /// complete.
    /// </summary>
    internal static bool Complete(IEnumerable<PassiveNode> nodes, ICollection<string> ids,
        IReadOnlyDictionary<string, PassiveAttribute> choices) =>
        nodes.Where(node => Eligible(node) && ids.Contains(node.Id))
             .All(node => choices.TryGetValue(node.Id, out var attribute) && Valid(attribute));

    /// <summary>Canonical, deterministic encoding, ordered by node id (culture independent).</summary>
    internal static string Serialize(IReadOnlyDictionary<string, PassiveAttribute> choices) =>
        string.Join(";", choices.OrderBy(pair => pair.Key, StringComparer.Ordinal)
            .Select(pair => pair.Key + "=" + ((int)pair.Value).ToString()));

    internal static Dictionary<string, PassiveAttribute> Parse(string stored,
        IEnumerable<PassiveNode> nodes, ICollection<string> learned)
    {
        // Only learned qualifying nodes may receive a choice, so entries for any other id are
        // dropped.
        var eligible = nodes.Where(node => Eligible(node) && learned.Contains(node.Id)).Select(node => node.Id)
            .ToHashSet(StringComparer.Ordinal);
        var result = new Dictionary<string, PassiveAttribute>(StringComparer.Ordinal);
        foreach (var part in stored.Split(';'))
        {
            var tokens = part.Split('=');
            // A piece without exactly one '=', with an unknown id, a non-number such as x=abc, or
            // an out-of-range number is skipped; a repeated id keeps its last value.
            if (tokens.Length == 2 && eligible.Contains(tokens[0])
                                   && int.TryParse(tokens[1], out var value)
                                   && Valid((PassiveAttribute)value))
                result[tokens[0]] = (PassiveAttribute)value;
        }
        return result;
    }
}
