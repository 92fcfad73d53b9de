/*
 * Turns the skill-tree nodes the local player has learned into a table of named percentage
 * bonuses. It applies the survival and stamina bonuses through one status effect and writes the
 * combat and drop bonuses into the player's ZDO. Apply rebuilds everything and must run again
 * whenever learned nodes, attributes or experience change. Bonus is how other code reads a bonus
 * for any player. For the local player it reads the table, and for anyone else it reads the floats
 * that player's client replicated.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace VikingsAscension;

// Snapshot of the learned passive bonuses. Remote values come from replicated ZDOs rather than
// each client's local save. Stamina cost reductions are capped at forty percent.
internal static class AscensionPassives {
    /// <summary>
    /// Summed bonus per effect name for the local player only, rebuilt from scratch by each Apply
    /// call.
    /// </summary>
    private static readonly Dictionary<string, float> Bonuses = new();
    private const string ZdoPrefix = "VAsc_";
    /// <summary>
    /// Names written to the ZDO so other clients can read them through Remote. The drop-chance
    /// names from AscensionRules are appended to the fixed list.
    /// </summary>
    private static readonly string[] Published = new[] {
        "physicalDamage", "elementalDamage", "bloodDamage", "criticalChance", "staggerDamage", "miningDamage",
        "woodDamage", "backstabDamage", "swordDamage", "axeDamage", "clubDamage", "polearmDamage",
        "unarmedDamage", "knifeDamage", "spearDamage", "bowDamage", "crossbowDamage", "sailSpeed",
        "windControl", "hullArmor", "fireDamage", "frostDamage", "lightningDamage", "poisonDamage",
        "spiritDamage", "woundedDamage", "elementalProc", "lifeSteal", "cleave"
    }.Concat(AscensionRules.DropEffects).ToArray();
    /// <summary>
    /// Hashes each published name with its prefix once, so Apply and Remote avoid rehashing strings
    /// on every call.
    /// </summary>
    private static readonly Dictionary<string, int> ZdoKeys = Published
        .ToDictionary(name => name, name => (ZdoPrefix + name).GetStableHashCode());
    private static readonly Dictionary<Skills.SkillType, string> WeaponSkills = new() {
        [Skills.SkillType.Swords] = "swordDamage", [Skills.SkillType.Axes] = "axeDamage",
        [Skills.SkillType.Clubs] = "clubDamage", [Skills.SkillType.Polearms] = "polearmDamage",
        [Skills.SkillType.Unarmed] = "unarmedDamage", [Skills.SkillType.Knives] = "knifeDamage",
        [Skills.SkillType.Spears] = "spearDamage", [Skills.SkillType.Bows] = "bowDamage",
        [Skills.SkillType.Crossbows] = "crossbowDamage"
    };

    /// <summary>
    /// Returns 0 when the plugin is disabled or the name was never accumulated.
    /// </summary>
    internal static float Get(string name) =>
        AscensionPlugin.Enabled.Value && Bonuses.TryGetValue(name, out var value) ? value : 0f;

    /// <summary>
    /// Example: Get 25 gives -0.25 and Get 70 gives -0.4, because the fraction is capped at 0.4
    /// before negation.
    /// </summary>
    internal static float Cost(string name) => -Mathf.Min(0.4f, Get(name) / 100f);

    /// <summary>
    /// Example: moveSpeed 30 with cap 0.25 gives 0.25, and moveSpeed 10 gives 0.1.
    /// </summary>
    internal static float Fraction(string name, float cap) => Mathf.Min(cap, Get(name) / 100f);

    internal static void Apply() {
        // Clearing first makes forgotten nodes drop out instead of lingering from the previous
        // call.
        Bonuses.Clear();
        // Each learned node in both trees adds its scaled value to the running total for that
        // effect key.
        foreach (var tree in new[] { TreeKind.Combat, TreeKind.Exploration })
            foreach (var node in AscensionPlugin.Trees(tree).Nodes)
                if (AscensionProgression.Learned(tree).Contains(node.Id))
                    foreach (var effect in PassiveAttributes.Effects(node, AscensionProgression.Attributes,
                                 AscensionPlugin.Experience))
                        Bonuses[effect.Key] = (Bonuses.TryGetValue(effect.Key, out var old) ? old : 0f)
                                              + AscensionRules.Scaled(AscensionPlugin.Experience, effect.Key,
                                                  effect.Value, tree);
        // Attribute-driven effects are replaced by their effective value once all raw
        // contributions are summed.
        foreach (var attribute in PassiveAttributes.Options) {
            var effect = PassiveAttributes.Effect(attribute);
            if (Bonuses.TryGetValue(effect, out var value)) Bonuses[effect] = AscensionRules.Effective(effect, value, 0f);
        }
        var player = Player.m_localPlayer;
        // Without a local player the table is still rebuilt, but nothing is published or applied.
        if (!player) return;
        if (player.m_nview && player.m_nview.IsValid()) {
            // Values are clamped to 0–1000 before publishing, and ForceSendZDO pushes them to
            // peers immediately rather than at the next sync.
            foreach (var name in Published)
                player.m_nview.GetZDO().Set(ZdoKeys[name], Mathf.Clamp(Get(name), 0f, 1000f));
            ZDOMan.instance.ForceSendZDO(player.GetZDOID());
        }
        // The temporary instance supplies the name hash for lookup and serves as the template when
        // no matching effect exists yet. It is destroyed afterwards.
        var effects = ScriptableObject.CreateInstance<SE_Stats>();
        effects.name = "SE_VAsc_Passives";
        var stats = player.GetSEMan().GetStatusEffect(effects.NameHash()) as SE_Stats
                    ?? player.GetSEMan().AddStatusEffect(effects) as SE_Stats;
        Object.Destroy(effects);
        if (stats == null) return;
        // Regeneration multipliers are 1 plus the percentage, so healthRegen 50 gives 1.5.
        stats.m_healthRegenMultiplier = 1f + Get("healthRegen") / 100f;
        stats.m_staminaRegenMultiplier = 1f + Get("staminaRegen") / 100f;
        stats.m_eitrRegenMultiplier = 1f + Get("eitrRegen") / 100f;
        stats.m_attackStaminaUseModifier = Cost("attackCost");
        stats.m_dodgeStaminaUseModifier = Cost("dodgeCost");
        stats.m_blockStaminaUseModifier = Cost("blockCost");
        stats.m_runStaminaDrainModifier = Cost("runCost");
        stats.m_jumpStaminaUseModifier = Cost("jumpCost");
        stats.m_sneakStaminaUseModifier = Cost("sneakCost");
        stats.m_swimStaminaUseModifier = Cost("swimCost");
        stats.m_timedBlockBonus = Get("timedBlock") / 100f;
        stats.m_staggerModifier = -Fraction("staggerReceived", 0.5f);
        // Armour is capped at 200 flat points and carry weight at 1000.
        stats.m_addArmor = Mathf.Min(200f, Get("armor"));
        stats.m_addMaxCarryWeight = Mathf.Min(1000f, Get("carryWeight"));
        stats.m_speedModifier = Fraction("moveSpeed", 0.25f);
        stats.m_swimSpeedModifier = Fraction("swimSpeed", 0.5f);
        // The value is negated so it reduces fall damage. fallDamage 100 gives -0.8 because of the
        // 0.8 cap.
        stats.m_fallDamageModifier = -Fraction("fallDamage", 0.8f);
        // These calls run only after the stats are set, so dependent systems see the new values.
        // UpdateFood(0, true) forces food-based maximums to be recomputed.
        AscensionMechanics.Refresh(player);
        AscensionRuneVisuals.Publish(player);
        player.UpdateFood(0f, true);
    }

    /// <summary>
    /// Non-finite remote values such as NaN become 0. Everything else is clamped to 0–1000,
    /// matching what Apply publishes.
    /// </summary>
    internal static float Bonus(Player player, string name) {
        if (!AscensionPlugin.Enabled.Value) return 0f;
        var value = player == Player.m_localPlayer ? Get(name)
            : player.m_nview && player.m_nview.IsValid() ? Remote(player.m_nview.GetZDO(), name) : 0f;
        return AscensionRules.Finite(value) ? Mathf.Clamp(value, 0f, 1000f) : 0f;
    }

    /// <summary>
    /// Names outside the published list are looked up through the string overload, which hashes on
    /// each call.
    /// </summary>
    private static float Remote(ZDO zdo, string name) =>
        ZdoKeys.TryGetValue(name, out var key) ? zdo.GetFloat(key, 0f) : zdo.GetFloat(ZdoPrefix + name, 0f);

    /// <summary>
    /// Only the nine melee and ranged weapon skills listed above count as physical weapons for
    /// cleave.
    /// </summary>
    internal static bool PhysicalWeapon(Skills.SkillType skill) => WeaponSkills.ContainsKey(skill);
    internal static float Weapon(Player player, Skills.SkillType skill) =>
        WeaponSkills.TryGetValue(skill, out var name) ? Bonus(player, name) : 0f;
}
