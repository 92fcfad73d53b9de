/*
 * Adds extra rune and evolution stone entries to a creature's drop list just before it dies.
 * Reload, called from AscensionRunes.Reload, parses each item's biome list and amount range from
 * config. Add then checks the biome the creature spawned in against those masks. It appends one
 * drop entry for each active item that has a positive chance and a prefab.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace VikingsAscension
{
    /// <summary>
    /// Adds rune and evolution stone drops to killed creatures, filtered by the biome they
    /// spawned in.
    /// </summary>
    internal static class AscensionRuneDrops
    {
        private const Heightmap.Biome AllBiomes =
            Heightmap.Biome.Meadows | Heightmap.Biome.Swamp | Heightmap.Biome.Mountain |
            Heightmap.Biome.BlackForest | Heightmap.Biome.Plains | Heightmap.Biome.AshLands |
            Heightmap.Biome.DeepNorth | Heightmap.Biome.Ocean | Heightmap.Biome.Mistlands;

        /// <summary>
        /// Rune keys come first, then stone ids for tiers 1 through 8. Name, Prefab and Active tell
        /// the two apart by whether TierOfId returns a positive tier.
        /// </summary>
        private static IEnumerable<string> Ids() =>
            AscensionRunes.Effects.Select(effect => effect.Key)
                .Concat(Enumerable.Range(1, AscensionEvolutionStones.Count).Select(AscensionEvolutionStones.Id));
        private static string Name(string id)
        {
            int tier = AscensionEvolutionStones.TierOfId(id);
            // Any id that is not a stone must be a rune key, or ByKey throws.
            return tier > 0 ? AscensionEvolutionStones.Name(tier) : AscensionRunes.ByKey[id].Label + " Rune";
        }

        private static string Prefab(string id)
        {
            int tier = AscensionEvolutionStones.TierOfId(id);
            return tier > 0 ? AscensionEvolutionStones.Prefab(tier) : AscensionRunes.ByKey[id].Prefab;
        }

        private static bool Active(string id)
        {
            int tier = AscensionEvolutionStones.TierOfId(id);
            return tier > 0 ? AscensionEvolutionStones.Enabled(tier) : AscensionRunes.Enabled(id);
        }

        private static readonly Dictionary<string, Heightmap.Biome> Biomes =
            new(StringComparer.Ordinal);
        private static readonly Dictionary<string, (int Min, int Max)> Amounts =
            new(StringComparer.Ordinal);
        // Anything without a configured biome list drops everywhere.
        internal static Heightmap.Biome AllowedBiomes(string id)
        {
            return Biomes.TryGetValue(id, out Heightmap.Biome biome) ? biome : AllBiomes;
        }

        internal static (int, int) Amount(string id)
        {
            return Amounts.TryGetValue(id, out var amount) ? amount : (1, 1);
        }

        /// <summary>
        /// Overwrites the entry for every id on each call, so a changed setting fully replaces the
        /// old mask and range.
        /// </summary>
        internal static void Reload()
        {
            foreach (string id in Ids())
            {
                Biomes[id] = ParseBiomes(AscensionPlugin.DropBiomes[id].Value, Name(id));
                Amounts[id] = ParseAmount(AscensionPlugin.DropAmount[id].Value, Name(id));
            }
        }
        /// <summary>
        /// Names are matched case-insensitively. None and unknown names are warned about and
        /// skipped. A list that yields nothing, such as an empty string, falls back to all biomes.
        /// </summary>
        private static Heightmap.Biome ParseBiomes(string text, string name)
        {
            Heightmap.Biome mask = 0;
            foreach (string piece in text.Split([','], StringSplitOptions.RemoveEmptyEntries))
            {
                if (Enum.TryParse(piece.Trim(), true, out Heightmap.Biome biome) &&
                    biome != Heightmap.Biome.None)
                    mask |= biome;
                else
                    AscensionPlugin.Warn("Unknown biome '" + piece.Trim() + "' ignored in " + name +
                        " DropBiomes.");
            }
            return mask != 0 ? mask : AllBiomes;
        }

        /// <summary>
        /// Accepts "n" or "min-max" with a minimum of at least 1. "3" gives (3, 3) and "2-4" gives
        /// (2, 4). "4-2", "0", "-1" and "1-2-3" each warn and give (1, 1).
        /// </summary>
        private static (int, int) ParseAmount(string text, string name)
        {
            string[] pieces = text.Split('-');
            if (pieces.Length <= 2 && int.TryParse(pieces[0].Trim(), out int minimum) && minimum >= 1)
            {
                int maximum = minimum;
                if (pieces.Length == 1 || int.TryParse(pieces[1].Trim(), out maximum) && maximum >= minimum)
                    return (minimum, maximum);
            }
            AscensionPlugin.Warn("Invalid " + name + " DropAmount '" + text + "', using 1.");
            return (1, 1);
        }
        /// <summary>
        /// Uses the AI's spawn point when it has one, so a creature that wandered into another
        /// biome drops by where it spawned.
        /// </summary>
        internal static Vector3 Origin(Character character)
        {
            BaseAI? ai = character.GetBaseAI();
            return ai != null && ai.m_spawnPoint != Vector3.zero ? ai.m_spawnPoint : character.transform.position;
        }
        internal static void Add(Character character)
        {
            if (!AscensionPlugin.Enabled.Value) return;
            if (!character || character.IsPlayer() || character.IsTamed()) return;
            // Only the owner of the creature's network object adds the entries.
            if (!character.m_nview || !character.m_nview.IsValid() || !character.m_nview.IsOwner()) return;
            CharacterDrop? drops = character.GetComponent<CharacterDrop>();
            ObjectDB? objects = ObjectDB.instance;
            if (!drops || !drops.m_dropsEnabled || !objects || WorldGenerator.instance == null ||
                !AscensionDamageCredit.Credited(character)) return;
            Heightmap.Biome biome = WorldGenerator.instance.GetBiome(Origin(character));
            bool boss = character.IsBoss();
            foreach (string id in Ids())
            {
                // Unlike AllowedBiomes, this skips an id missing from Biomes, so nothing drops
                // until Reload has run.
                if (!Active(id) || !Biomes.TryGetValue(id, out Heightmap.Biome allowed) ||
                    (allowed & biome) == 0) continue;
                // Config chances are percentages, so 1 becomes 0.01 and 10 becomes 0.1. Bosses use
                // the boss setting.
                float chance = (boss ? AscensionPlugin.BossDropChance[id].Value
                    : AscensionPlugin.DropChance[id].Value) / 100f;
                GameObject? prefab = objects.GetItemPrefab(Prefab(id));
                if (chance <= 0f || !prefab) continue;
                (int min, int max) = Amounts.TryGetValue(id, out (int, int) amount) ? amount : (1, 1);
                drops.m_drops.Add(new CharacterDrop.Drop
                {
                    m_prefab = prefab,
                    m_chance = chance,
                    // m_amountMax is exclusive.
                    m_amountMin = min,
                    m_amountMax = max + 1,
                    m_levelMultiplier = AscensionPlugin.DropStarMultiplier[id].Value,
                    m_onePerPlayer = AscensionPlugin.DropOnePerPlayer[id].Value,
                    m_dontScale = !AscensionPlugin.DropWorldScaling[id].Value
                });
            }
        }
    }

    /// <summary>
    /// A high-priority prefix, so the entries are already in the list before the original OnDeath
    /// runs.
    /// </summary>
    [HarmonyPatch(typeof(Character), nameof(Character.OnDeath))]
    internal static class AscensionRuneDropsOnDeath
    {
        [HarmonyPrefix, HarmonyPriority(Priority.High)]
        private static void Prefix(Character __instance) => AscensionRuneDrops.Add(__instance);
    }
}
