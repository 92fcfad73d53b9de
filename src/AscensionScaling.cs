/*
 * Plain settings classes with defaults that tune progression: the level curve, extra levels above
 * 100 for each tree, balance maps for each tree, the reward multiplier, range and star bonus, a
 * damage cap based on level difference, and reward ranges for each source and prefab.
 */
using System;
using System.Collections.Generic;

namespace VikingsAscension
{
    public sealed class ExperienceSettings
    {
        public float RoadStrength { get; set; } = 2f;
        public float RoadResistance { get; set; } = 2f;
        public float RoadIntelligence { get; set; } = 2f;
        public int ExtraLevels { get; set; }
        public int ExplorationExtraLevels { get; set; }
        /// <summary>
        /// Follows the larger extra: ExtraLevels 10 and ExplorationExtraLevels 5 give 110, while
        /// each tree's budget is still capped by its own extra.
        /// </summary>
        public int MaxLevel { get { return AscensionRules.BaseLevel + Math.Max(ExtraLevels, ExplorationExtraLevels); } }
        /// <summary>
        /// Fixed at three and not settable.
        /// </summary>
        public int MaxClasses { get { return AscensionRules.DefaultMaxClasses; } }
        public int BaseExperience { get; set; } = 300;
        public float LevelGrowth { get; set; } = 1.06f;
        public int AdditionalExperiencePerLevel { get; set; } = 300;
        public List<List<string>> Affinities { get; } = AscensionRules.AffinityPairs(
            AscensionRules.DefaultAffinities);
        public Dictionary<string, float> Balance { get; set; } = new Dictionary<string, float>();
        public Dictionary<string, float> ExplorationBalance { get; set; } =
            new Dictionary<string, float>();
        public float Multiplier { get; set; } = 1f;
        public float RewardRange { get; set; } = 70f;
        public float ExperiencePerStar { get; set; } = 0.25f;
        public int SummonKillExperience { get; set; } = 100;
        public DamageCapSettings DamageCap { get; set; } = new DamageCapSettings();
        public Dictionary<string, SourceSettings> Sources { get; set; } = new Dictionary<string, SourceSettings>();
    }

    public sealed class DamageCapSettings
    {
        public bool Enabled { get; set; } = true;
        public int AllowedLevelDifference { get; set; } = 10;
        public float MinimumDamageMultiplier { get; set; } = 0.1f;
    }

    public sealed class SourceSettings
    {
        public bool Enabled { get; set; } = true;
        public Dictionary<string, RewardSettings> Prefabs { get; set; } = new Dictionary<string, RewardSettings>();
    }

    public sealed class RewardSettings
    {
        public int Level { get; set; } = 1;
        public int Min { get; set; }
        public int Max { get; set; }
    }
}
