/*
 * Computes progression and balance rules as static functions over an ExperienceSettings object.
 * Effect names are grouped under balance categories: Scaled applies a category's multiplier, and
 * Effective clamps a value to a per-effect cap that the wounded, parry and wet-time helpers rely
 * on. Validate checks configuration ranges and builds the threshold table that Level reads, and
 * PointBudget, ExplorationBudget and DamageFactor work from levels. Class helpers judge class
 * mixes against affinity groups, and the two reset functions price refunded points.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace VikingsAscension;

internal static class AscensionRules
{
    internal const int DefaultMaxClasses = 3;
    /// <summary>
    /// ClassKey strips this prefix, so "$va_group_warrior" and "warrior" compare as the same class.
    /// </summary>
    private const string GroupPrefix = "$va_group_";
    internal const float ParryCooldown = 5;
    internal const float ElementalProcDamage = .5f;
    internal const int BaseLevel = 100;
    internal const int MaxExtraLevels = 400;
    internal const int StartingPoints = 2;
    internal const int PointsPerLevel = 2;
    internal const int CombatBasePoints = 200;
    /// <summary>
    /// Validate accepts only these keys in settings.Sources, and TryCreatureReward reads the
    /// "creatures" entry.
    /// </summary>
    internal static readonly string[] Sources = { "creatures","trees","logs","mining","gathering","planting","building","fishing","taming","destructibles" };
    /// <summary>
    /// Each class maps to its two partner classes, and every partnership is listed from both sides,
    /// so the five classes form a ring: hunter, warrior, guardian, blood, elemental and back to
    /// hunter.
    /// </summary>
    internal static readonly Dictionary<string, ClassMask> DefaultAffinities = new()
    {
        { "hunter", ClassMask.Warrior | ClassMask.Elemental },
        { "warrior", ClassMask.Hunter | ClassMask.Guardian },
        { "guardian", ClassMask.Warrior | ClassMask.Blood },
        { "blood", ClassMask.Guardian | ClassMask.Elemental },
        { "elemental", ClassMask.Hunter | ClassMask.Blood }
    };
    internal static readonly string[] BalanceCategories =
    {
        "WeaponDamage","ElementalMagic","BloodMagic","Defense","Resistances","Vitality","Regeneration","StaminaCosts","Mobility","Gathering"
    };
    /// <summary>
    /// Exploration trees use their own multiplier table, which adds the Sailing category and both
    /// drop categories.
    /// </summary>
    internal static readonly string[] ExplorationBalanceCategories =
    {
        "Gathering","Mobility","StaminaCosts","Vitality","Regeneration","Sailing","WoodDrops","MiningDrops"
    };
    /// <summary>
    /// The first string of each row is a category name and the rest are its effect names. An effect
    /// name may appear only once, because ToDictionary in EffectCategory throws on a repeat and
    /// that fails the class's static initialisation.
    /// </summary>
    private static readonly string[][] EffectGroups =
    {
        new[] { "WeaponDamage","physicalDamage","swordDamage","axeDamage","clubDamage","polearmDamage",
            "unarmedDamage","knifeDamage","spearDamage","bowDamage","crossbowDamage","backstabDamage",
            "criticalChance","staggerDamage","bowDraw","crossbowReload","woundedDamage","echoShot",
            "cleave","ammoSave","attackSpeed" },
        new[] { "ElementalMagic","elementalDamage","elementalCost","fireDamage","frostDamage","lightningDamage",
            "elementalProc","arcaneEcho","eitrOnKill" },
        new[] { "BloodMagic","bloodDamage","poisonDamage","spiritDamage","bloodCost","lifeSteal","summonDuration" },
        new[] { "Defense","armor","damageReduction","blockCost","timedBlock","staggerReceived","parryHeal","reflectDamage","fade" },
        new[] { "Resistances","fireResist","frostResist","poisonResist","lightningResist" },
        new[] { "Vitality","maxHealth","maxStamina","maxEitr","strength","resistance","intelligence","foodDuration" },
        new[] { "Regeneration","healthRegen","staminaRegen","eitrRegen" },
        new[] { "StaminaCosts","attackCost","dodgeCost","runCost","jumpCost","sneakCost","swimCost" },
        new[] { "Mobility","moveSpeed","carryWeight","swimSpeed","fallDamage","exploreRadius","wetDuration",
            "climbAngle","mistClear" },
        new[] { "Gathering","miningDamage","woodDamage","toolCost","woodcuttingSkill","treasureSense" },
        new[] { "Sailing","sailSpeed","windControl","hullArmor" },
        new[] { "WoodDrops","dropWood","dropFineWood","dropRoundLog","dropYggdrasilWood","dropBlackwood","dropFrostwood" },
        new[] { "MiningDrops","dropCopperOre","dropTinOre","dropIronScrap","dropSilverOre","dropFlametalOreNew",
            "dropBlackMarble","dropObsidian","dropCopperScrap","dropFlametalOre","dropGrausten","dropGoldOre" }
    };
    internal static readonly string[] Effects = EffectGroups.SelectMany(group => group.Skip(1)).ToArray();
    /// <summary>
    /// These are the effects of the two drop categories, which Effective caps at 100 without
    /// consulting its table.
    /// </summary>
    internal static readonly HashSet<string> DropEffects = new(
        EffectGroups.Where(group => group[0] is "WoodDrops" or "MiningDrops").SelectMany(group => group.Skip(1)),
        StringComparer.Ordinal);
    internal static readonly Dictionary<string, string> EffectCategory = EffectGroups
        .SelectMany(group => group.Skip(1).Select(effect => new KeyValuePair<string, string>(effect, group[0])))
        .ToDictionary(pair => pair.Key, pair => pair.Value);

    /// <summary>
    /// Multiplies a value by its effect category's multiplier, taken from ExplorationBalance for
    /// exploration trees and from Balance otherwise. Effects accepted by
    /// PassiveAttributes.IsEffect, unknown effects and categories with no multiplier keep a factor
    /// of 1. For example, armor is in Defense, so with Balance["Defense"] = 1.5 a value of 10
    /// becomes 15.
    /// </summary>
    internal static float Scaled(ExperienceSettings settings, string effect, float value,
        TreeKind kind = TreeKind.Combat)
    {
        return value *
               (PassiveAttributes.IsEffect(effect) ? 1
                : EffectCategory.TryGetValue(effect, out string category) &&
                  (kind == TreeKind.Exploration ? settings.ExplorationBalance : settings.Balance)
                      .TryGetValue(category, out float multiplier)
                    ? multiplier : 1);
    }

    /// <summary>
    /// Applies only an upper cap. Effects missing from the table map to -1 and pass through
    /// unchanged. The toolCost cap shrinks as attackCost grows: an attackCost of 15 leaves a cap of
    /// 25, and an attackCost of 40 or more leaves 0.
    /// </summary>
    internal static float Effective(string effect, float value, float attackCost = 0)
    {
        if (DropEffects.Contains(effect)) return Math.Min(100, value);
        float maximum = effect switch
        {
            "bowDraw" or "crossbowReload" or "bloodCost" or "wetDuration" => 40,
            "woundedDamage" => 15, "parryHeal" => 5, "elementalProc" => 30, "exploreRadius" => 50,
            "reflectDamage" or "echoShot" or "arcaneEcho" or "cleave" or "woodcuttingSkill" => 50,
            "lifeSteal" => 20, "foodDuration" => 100, "climbAngle" => 30, "mistClear" or "treasureSense" => 1,
            "ammoSave" or "eitrOnKill" => 50, "attackSpeed" => 25, "fade" => 10, "summonDuration" => 100,
            "toolCost" => Math.Max(0, 40 - Math.Min(40, attackCost)),
            "runCost" or "blockCost" or "dodgeCost" or "sneakCost" or "frostResist" or "elementalCost" or "jumpCost"
                or "swimCost" or "attackCost" or "fireResist" or "poisonResist" or "lightningResist" => 40,
            "criticalChance" or "swimSpeed" or "staggerReceived" => 50,
            "moveSpeed" or "damageReduction" => 25, "fallDamage" => 80, "sailSpeed" or "windControl" => 100,
            "hullArmor" => 75, "armor" => 200, "carryWeight" => 1000,
            "crossbowDamage" or "physicalDamage" or "backstabDamage" or "axeDamage" or "bowDamage" or "frostDamage"
                or "bloodDamage" or "swordDamage" or "knifeDamage" or "spearDamage" or "staggerDamage"
                or "polearmDamage" or "unarmedDamage" or "fireDamage" or "woodDamage" or "clubDamage"
                or "poisonDamage" or "spiritDamage" or "miningDamage" or "lightningDamage"
                or "elementalDamage" => 1000,
            _ => -1
        };
        return maximum < 0 ? value : Math.Min(maximum, value);
    }

    /// <summary>
    /// Scales the capped bonus by the fraction of health that is missing. For example, a bonus of
    /// 20 is capped to 15, and at 25 of 100 health this gives 1 + 0.15 × 0.75 = 1.1125. Non-finite
    /// input, or a health or maximum of zero or below, gives the neutral 1.
    /// </summary>
    internal static float WoundedMultiplier(float bonus, float health, float maximum)
    {
        if (!Finite(bonus) || !Finite(health) || !Finite(maximum) || maximum <= 0 || health <= 0) return 1;
        return 1 + Math.Max(0, Effective("woundedDamage", bonus)) / 100 *
               (1 - Math.Max(0, Math.Min(1, health / maximum)));
    }

    /// <summary>
    /// Returns a capped percent of the maximum. A maximum of 200 with a bonus of 8 is capped to 5
    /// percent, which gives 10. Invalid input gives 0.
    /// </summary>
    internal static float ParryRecovery(float maximum, float bonus) =>
        Finite(maximum) && maximum > 0 && Finite(bonus) ? maximum * Math.Max(0, Effective("parryHeal", bonus)) / 100 : 0;

    /// <summary>
    /// Returns the time to add so that elapsed plus the bonus equals elapsed / (1 − v), where v is
    /// the capped bonus as a fraction. A bonus of 25 gives v = 0.25, so 3 elapsed adds 1. The cap
    /// of 40 keeps the divisor at 0.6 or more.
    /// </summary>
    internal static float WetTimeBonus(float elapsed, float bonus)
    {
        if (!Finite(elapsed) || !Finite(bonus) || elapsed <= 0) return 0;
        float value = Math.Max(0, Effective("wetDuration", bonus)) / 100;
        return elapsed * value / (1 - value);
    }

    /// <summary>
    /// The pattern on found rejects a null rule as well as a Max of 0 or below, so a true result
    /// always carries a usable rule.
    /// </summary>
    internal static bool TryCreatureReward(ExperienceSettings settings, string prefab, out RewardSettings rule)
    {
        rule = null;
        if (!settings.Sources.TryGetValue("creatures", out SourceSettings source) || !source.Enabled ||
            !source.Prefabs.TryGetValue(prefab, out RewardSettings found) || found is not { Max: > 0 }) return false;
        rule = found;
        return true;
    }

    internal static string ClassKey(string group) =>
        group.StartsWith(GroupPrefix, StringComparison.Ordinal) ?
        group.Substring(GroupPrefix.Length) : group;
    /// <summary>
    /// Two classes fit when they are the same after prefix stripping, or when at least one affinity
    /// group holds both.
    /// </summary>
    internal static bool Compatible(ExperienceSettings settings, string first, string second)
    {
        first = ClassKey(first); second = ClassKey(second);
        return first == second ||
               settings.Affinities.Any(group => group.Contains(first) && group.Contains(second));
    }
    /// <summary>
    /// Compares each class only with the primary, which defaults to the first class. With the
    /// default ring as two-name groups and MaxClasses 3, hunter, warrior and elemental pass with
    /// hunter as primary, even though warrior and elemental share no group. An empty set passes
    /// before unique[0] is read.
    /// </summary>
    internal static bool AllowsClasses(ExperienceSettings settings,
        System.Collections.Generic.ICollection<string> classes, string primary = "")
    {
        var unique = classes.Select(ClassKey).Distinct().ToList();
        if (unique.Count > settings.MaxClasses) return false;
        if (unique.Count == 0) return true;
        primary = primary.Length == 0 ? unique[0] : ClassKey(primary);
        return unique.Contains(primary) && unique.All(other => Compatible(settings, primary, other));
    }

    /// <summary>
    /// Ranks classes by the summed Cost of their learned nodes, breaking ties by ordinal key. The
    /// requested primary is kept if any of its nodes is learned, and otherwise the top class wins;
    /// with nothing learned the result is "". For example, learned warrior and hunter nodes costing
    /// 5 each, with blood as primary, give hunter.
    /// </summary>
    internal static string ResolvePrimaryClass(IEnumerable<PassiveNode> nodes,
        System.Collections.Generic.ICollection<string> learned, string primary = "")
    {
        var groups = nodes.Where(node => learned.Contains(node.Id)).GroupBy(node => ClassKey(node.Group))
            .OrderByDescending(group => group.Sum(node => node.Cost))
            .ThenBy(group => group.Key, StringComparer.Ordinal).ToList();
        primary = ClassKey(primary);
        return groups.Any(group => group.Key == primary) ? primary : groups.FirstOrDefault()?.Key ?? "";
    }

    /// <summary>
    /// Emits one [class, partner] list for each flag other than None in a class's mask, naming the
    /// partner by the flag name in lower case and skipping the class itself. The default table
    /// therefore yields both [hunter, warrior] and [warrior, hunter].
    /// </summary>
    internal static List<List<string>> AffinityPairs(IDictionary<string, ClassMask> masks)
    {
        var result = new List<List<string>>();
        foreach (var source in masks)
        {
            foreach (ClassMask flag in Enum.GetValues(typeof(ClassMask)))
            {
                string key = flag.ToString().ToLowerInvariant();
                if (flag != ClassMask.None && source.Value.HasFlag(flag) && key != source.Key)
                    result.Add(new List<string> { source.Key, key });
            }
        }
        return result;
    }

    /// <summary>
    /// Sums the prices of the last points up to confirmedPoints. Point i costs baseAmount × (1 +
    /// percent/100 × i), rounded half away from zero and at least 1, and a negative percent counts
    /// as 0. For example, base 100, 5 percent, 10 confirmed and 2 points give 145 + 150 = 295. The
    /// long total is clamped to int.MaxValue.
    /// </summary>
    internal static int ResetPrice(int baseAmount, float percentPerPoint, int confirmedPoints, int points)
    {
        if (baseAmount <= 0 || points <= 0) return 0;
        long total = 0;
        // Starting at 1 keeps indices positive when points exceeds confirmedPoints.
        for (int index = Math.Max(1, confirmedPoints - points + 1); index <= confirmedPoints; index++)
            total += (long)Math.Max(1, Math.Round(baseAmount * (1 + Math.Max(0, percentPerPoint) / 100d * index),
                MidpointRounding.AwayFromZero));
        return (int)Math.Min(int.MaxValue, total);
    }

    /// <summary>
    /// Chooses first so that first × (1 + p × k), summed over k = 1..200, equals amount. Each
    /// point's price is floored, and the units lost to flooring return as +1 on the highest points.
    /// For example, an amount of 300 at 0 percent gives first = 1.5 and floors of 1 summing to 200,
    /// so points 101 to 200 cost 2 and the 200 points total 300.
    /// </summary>
    internal static int ExplorationResetPrice(int amount, float percentPerPoint, int confirmedPoints, int points)
    {
        if (amount <= 0 || confirmedPoints <= 0 || points <= 0) return 0;
        double percent = Math.Max(0, percentPerPoint) / 100d;
        double first = amount / (CombatBasePoints + percent * CombatBasePoints *
            (CombatBasePoints + 1) / 2);
        long flooredTotal = 0;
        for (int point = 1; point <= CombatBasePoints; point++)
            flooredTotal += (long)Math.Floor(first * (1 + percent * point));
        long remainingUnits = amount - flooredTotal;
        long total = 0;
        // A point gets the extra unit when it lies in the top remainingUnits of the first 200, and
        // when remainingUnits is not negative so does every point beyond 200.
        for (int point = Math.Max(1, confirmedPoints - points + 1); point <= confirmedPoints; point++)
            total += (long)Math.Floor(first * (1 + percent * point)) +
                     (point > CombatBasePoints - remainingUnits ? 1 : 0);
        return (int)Math.Min(int.MaxValue, total);
    }

    internal static bool Finite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);

    private static void Require(bool valid, string message)
    {
        if (!valid) throw new ArgumentException(message);
    }

    /// <summary>
    /// Throws ArgumentException at the first bad setting, so only one message is reported at a
    /// time. Null prefab rewards are skipped, not rejected. The closing BuildThresholds call checks
    /// only that the curve fits in a long, and its result is dropped.
    /// </summary>
    internal static void Validate(ExperienceSettings settings)
    {
        if (settings == null || settings.Sources == null || settings.DamageCap == null)
            throw new ArgumentException("Missing experience configuration sections.");
        Require(settings != null && new[] { settings.RoadStrength, settings.RoadResistance,
            settings.RoadIntelligence }.All(value => Finite(value) && value >= 0 && value <= PassiveAttributes.MaximumPerNode),
            "Road attribute bonuses per node must be finite values between 0 and 100.");
        Require(settings.ExtraLevels >= 0 && settings.ExtraLevels <= MaxExtraLevels, "extraLevels must be between 0 and 400.");
        Require(settings.BaseExperience > 0 && settings.BaseExperience <= 100000000 &&
                settings.AdditionalExperiencePerLevel >= 0 && settings.AdditionalExperiencePerLevel <= 100000000,
            "Invalid experience curve.");
        Require(Finite(settings.LevelGrowth) && settings.LevelGrowth >= 1 && settings.LevelGrowth <= 2,
            "levelGrowth must be between 1 and 2.");
        var classes = AscensionTreeData.ClassKeys.ToList();
        Require(settings.MaxClasses >= 1 && settings.MaxClasses <= classes.Count,
            $"maxClasses must be between 1 and {classes.Count}.");
        Require(settings.Affinities != null, "Missing class affinities.");
        foreach (string item in settings.Affinities.SelectMany(group => group))
            Require(classes.Contains(item), "Unknown class in affinities: " + item);
        Require(settings.ExplorationBalance.Values.All(value => Finite(value) && value >= 0 && value <= 10),
            "Exploration balance multipliers must be between 0 and 10.");
        Require(settings.ExplorationExtraLevels >= 0 && settings.ExplorationExtraLevels <= MaxExtraLevels,
            "explorationExtraLevels must be between 0 and 400.");
        Require(settings.Balance.Values.All(value => Finite(value) && value >= 0 && value <= 10),
            "Balance multipliers must be between 0 and 10.");
        Require(Finite(settings.Multiplier) && settings.Multiplier >= 0 && settings.Multiplier <= 100 &&
                Finite(settings.RewardRange) && settings.RewardRange > 0 && settings.RewardRange <= 1000,
            "Invalid experience multiplier/range.");
        Require(Finite(settings.ExperiencePerStar) && settings.ExperiencePerStar >= 0 && settings.ExperiencePerStar <= 10,
            "Invalid star multiplier.");
        Require(settings.DamageCap.AllowedLevelDifference >= 0 && settings.DamageCap.AllowedLevelDifference <= 1000 &&
                Finite(settings.DamageCap.MinimumDamageMultiplier) &&
                settings.DamageCap.MinimumDamageMultiplier >= 0 && settings.DamageCap.MinimumDamageMultiplier <= 1,
            "Invalid damage cap.");
        foreach (var pair in settings.Sources)
        {
            Require(Sources.Contains(pair.Key), "Unknown experience source: " + pair.Key);
            var source = pair.Value;
            if (source == null || source.Prefabs == null) throw new ArgumentException("Missing source settings: " + pair.Key);
            foreach (var reward in source.Prefabs)
            {
                Require(!string.IsNullOrWhiteSpace(reward.Key), "Empty prefab name: " + pair.Key);
                if (reward.Value != null)
                    Require(reward.Value.Min >= 0 && reward.Value.Max >= reward.Value.Min && reward.Value.Max <= 100000000 &&
                            reward.Value.Level >= 0 && reward.Value.Level <= 10000,
                        "Invalid prefab reward: " + reward.Key);
            }
        }
        BuildThresholds(settings);
    }

    /// <summary>
    /// Entry 0 is 0 and each later entry adds the rounded step, which then becomes round(step ×
    /// LevelGrowth + AdditionalExperiencePerLevel). For example, base 100, growth 1.1 and an
    /// addition of 10 give 0, 100, 220, 362. The guard throws before a step below 1 or a total near
    /// the range of long is used.
    /// </summary>
    internal static long[] BuildThresholds(ExperienceSettings settings)
    {
        var thresholds = new long[settings.MaxLevel];
        double step = settings.BaseExperience;
        for (int level = 1; level < thresholds.Length; level++)
        {
            if (step < 1 || step > long.MaxValue / 4d || thresholds[level - 1] > long.MaxValue / 4 - step)
                throw new ArgumentException("Experience curve exceeds the supported range.");
            thresholds[level] = checked(thresholds[level - 1] + (long)Math.Round(step));
            step = Math.Round(step * settings.LevelGrowth + settings.AdditionalExperiencePerLevel);
        }
        return thresholds;
    }
    /// <summary>
    /// Returns 1 plus the number of thresholds reached after entry 0, up to the array length. With
    /// 0, 100, 250, a total of 120 gives level 2 and a total of 250 gives level 3.
    /// </summary>
    internal static int Level(long total, long[] thresholds)
    { int level = 1; while (level < thresholds.Length && total >= thresholds[level]) level++; return level; }
    /// <summary>
    /// Gives 2 points at level 1, rising by 2 per level to 200 at level 100, then 2 more for each
    /// level beyond. Because 198 / 99 is 2, the integer division is exact. Levels below 1 count as
    /// 1, and level 101 gives 202.
    /// </summary>
    internal static int PointBudget(int level) =>
        StartingPoints + (Math.Max(1, Math.Min(BaseLevel, level)) - 1) * (CombatBasePoints - StartingPoints) / (BaseLevel - 1) +
        Math.Max(0, level - BaseLevel) * PointsPerLevel;
    internal static int ExplorationBudget(int level) => Math.Max(0, level) * PointsPerLevel;

    /// <summary>
    /// Scales damage only when the cap is on and the creature is more than the allowed difference
    /// above the player. For example, player 10 against creature 20, with 5 allowed and a minimum
    /// of 0.25, gives 0.5, while player 2 against 20 gives 0.1, which is raised to 0.25.
    /// </summary>
    internal static float DamageFactor(int playerLevel, int creatureLevel, DamageCapSettings cap)
    {
        if (!cap.Enabled || creatureLevel <= playerLevel + cap.AllowedLevelDifference) return 1f;
        return Math.Max(cap.MinimumDamageMultiplier, Math.Min(1, playerLevel / (float)Math.Max(1, creatureLevel)));
    }
}
