/*
 * Holds the fixed table of rune kinds and turns configuration text into per-level value,
 * success-chance and Last Stand cooldown arrays. Reload refills those arrays, and the lookup
 * methods read them by rune key and level. Runes socketed in an item are read from its custom data
 * through AscensionSockets and cached by the raw text. They are then folded into a rarity from 0
 * to 4, or into grade 5 for sockets that hold nothing. Until Reload runs, Value, SuccessChance and
 * LastStandCooldownMinutes return 0. Reload ends by reloading the drop tables.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;

namespace VikingsAscension
{
    /// <summary>
    /// Rune definitions, their configured per-level values and upgrade success chances, and the
    /// rarity helpers derived from the runes socketed in an item.
    /// </summary>
    internal static class AscensionRunes
    {
        internal const string LastStandKey = "VAsc_RuneLastStand";
        /// <summary>
        /// This is the number of distinct runes that count toward rarity, and the cap Rarity
        /// applies to that count. Three runes at level 9 make an item Legendary.
        /// </summary>
        internal const int MaxEffects = 3;
        /// <summary>
        /// Every configured list must hold exactly this many comma-separated values, one for each
        /// level from 1 to 9.
        /// </summary>
        internal const int MaxLevel = 9;
        /// <summary>
        /// Rarity and grade share one scale: 1 to 3 count runes, 4 is Legendary and 5 marks sockets
        /// without runes.
        /// </summary>
        internal const int Legendary = 4;
        internal const int Socketed = 5;
        /// <summary>
        /// These are fallback success chances in percent. The n-th entry is the chance of reaching
        /// level n, so reaching level 1 starts at 50.
        /// </summary>
        internal const string DefaultSuccess = "50,45,40,35,30,25,20,15,10";
        internal const string Durability = "durability";
        internal const string Lightness = "lightness";
        internal const string Resilience = "resilience";
        internal const string SelfRepair = "selfrepair";
        internal const string Soulbound = "soulbound";
        internal const string LastStand = "laststand";
        internal const string Adrenaline = "adrenaline";
        internal const string Comfort = "comfort";
        internal const string DoubleJump = "doublejump";
        internal const string Return = "return";
        internal const string Blessing = "blessing";
        internal const string Firmness = "firmness";
        internal const string Challenge = "challenge";
        /// <summary>
        /// Reload and Invalidate bump this, so a reader can compare it with a saved copy to see
        /// that rune data changed.
        /// </summary>
        internal static int Revision { get; private set; }
        /// <summary>
        /// Each Values string gives nine per-level defaults, which are used when the configured
        /// text fails to parse. Fits narrows a rune to one kind of item, and NeedsDurability
        /// narrows it to items that wear out.
        /// </summary>
        internal static readonly RuneEffect[] Effects =
        {
            new RuneEffect
            {
                Key = Durability, Label = "Durability", NeedsDurability = true, DropChance = 1f,
                BossDropChance = 10f, Values = "5,10,15,20,25,30,35,40,45",
                Description = "Extra maximum durability (%)."
            },
            new RuneEffect
            {
                Key = Lightness, Label = "Lightness", Use = "any", DropChance = 1f, BossDropChance = 10f,
                Values = "4,8,12,16,20,24,28,32,36", Description = "Weight reduction (%) of the item."
            },
            new RuneEffect
            {
                Key = Resilience, Label = "Resilience", NeedsDurability = true, DropChance = 1f,
                BossDropChance = 10f, Values = "5,10,15,20,25,30,35,40,45",
                Description = "Durability wear reduction (%) from use and hits."
            },
            new RuneEffect
            {
                Key = SelfRepair, Label = "Self Repair", NeedsDurability = true, DropChance = 0.5f,
                BossDropChance = 5f, Values = "0.5,1,1.5,2,2.5,3,3.5,4,4.5",
                Description = "Maximum durability (%) restored per minute while equipped."
            },
            new RuneEffect
            {
                Key = Soulbound, Label = "Soulbound", Use = "any", DropChance = 0.25f, BossDropChance = 3f,
                Values = "11,22,33,44,55,66,77,88,100",
                Description = "Chance (%) that the item stays with you instead of going to the tombstone."
            },
            new RuneEffect
            {
                Key = LastStand, Label = "Last Stand", NeedsDurability = true, DropChance = 0.25f,
                BossDropChance = 3f, Values = "10,15,20,25,30,35,40,45,50",
                Description = "Maximum durability (%) restored once the item breaks, then waits for its cooldown."
            },
            new RuneEffect
            {
                Key = Adrenaline, Label = "Adrenaline", DropChance = 0.5f, BossDropChance = 5f,
                Values = "6,11,17,22,28,33,39,44,50",
                Description = "Extra adrenaline gained (%) from every source while this weapon is in hand.",
                Use = "weapons", Fits = IsWeapon
            },
            new RuneEffect
            {
                Key = Comfort, Label = "Comfort", DropChance = 0.5f, BossDropChance = 5f,
                Values = "1,1,1,2,2,2,3,3,3", Description = "Extra comfort levels while this cape is worn.",
                Use = "capes",
                Fits = item => item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shoulder
            },
            new RuneEffect
            {
                Key = DoubleJump, Label = "Double Jump", DropChance = 0.25f, BossDropChance = 3f,
                Values = "10,20,30,40,50,60,70,80,90",
                Description = "Allows one extra jump in the air while these legs are worn. Stamina cost reduction (%) of that jump.",
                Use = "legs",
                Fits = item => item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Legs
            },
            new RuneEffect
            {
                Key = Return, Label = "Return", DropChance = 0.25f, BossDropChance = 3f,
                Values = "20,30,40,50,60,70,80,90,100",
                Description = "Chance (%) that a thrown spear returns to your hand.", Use = "spears",
                Fits = item => item.m_shared.m_skillType == Skills.SkillType.Spears
            },
            new RuneEffect
            {
                Key = Blessing, Label = "Blessing", DropChance = 0.25f, BossDropChance = 3f,
                Values = "4,7,10,14,17,20,23,27,30",
                Description = "Forsaken power cooldown reduction (%) and duration increase (%) on yourself while this helmet is worn.",
                Use = "helmets",
                Fits = item => item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Helmet
            },
            new RuneEffect
            {
                Key = Firmness, Label = "Firmness", DropChance = 0.5f, BossDropChance = 5f,
                Values = "10,20,30,40,50,60,70,80,90",
                Description = "Knockback reduction (%) while this chest armor is worn.", Use = "chest",
                Fits = item => item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Chest
            },
            new RuneEffect
            {
                Key = Challenge, Label = "Challenge", DropChance = 0.25f, BossDropChance = 3f,
                Values = "6,11,17,22,28,33,39,44,50",
                Description = "Chance (%) that a nearby creature gains one extra star while this utility item is worn. Each creature rolls once per player, the chance is split among nearby players and the star is removed when you leave. Without Creature Level and Loot Control, creatures stop at 2 stars.",
                Use = "utility",
                Fits = item => item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Utility
            }
        };
        /// <summary>
        /// ToDictionary throws on a repeated key, so every rune Key here, and every Prefab below,
        /// must be unique or the class fails to initialize.
        /// </summary>
        internal static readonly Dictionary<string, RuneEffect> ByKey =
            Effects.ToDictionary(e => e.Key, StringComparer.Ordinal);
        internal static readonly Dictionary<string, string> ByPrefab =
            Effects.ToDictionary(e => e.Prefab, e => e.Key, StringComparer.Ordinal);
        /// <summary>
        /// A rune counts as on only when both the whole mod and the rune's own config entry are on.
        /// A key without an entry counts as off.
        /// </summary>
        internal static bool Enabled(string key) => AscensionPlugin.Enabled.Value &&
            AscensionPlugin.RuneEnabled.TryGetValue(key, out ConfigEntry<bool>? entry) && entry.Value;
        /// <summary>
        /// Holds per-level values and success chances, indexed by level minus one and filled by
        /// Reload.
        /// </summary>
        private static readonly Dictionary<string, float[]> Levels = new(StringComparer.Ordinal);
        private static readonly Dictionary<string, float[]> Success = new(StringComparer.Ordinal);
        /// <summary>
        /// This stays empty until Reload, so cooldowns read as 0 before then.
        /// </summary>
        private static float[] _lastStandCooldown = Array.Empty<float>();
        /// <summary>
        /// Socket maps are keyed by the raw socket text, so items with identical sockets share one
        /// dictionary.
        /// </summary>
        private static readonly Dictionary<string, Dictionary<string, int>> Parsed = new(StringComparer.Ordinal);
        private static readonly Dictionary<string, int> Empty = new();
        internal static void Reload()
        {
            // A rejected cooldown setting keeps the last good array. The built-in defaults are
            // used only when no array exists yet.
            _lastStandCooldown = Parse(AscensionPlugin.RuneLastStandCooldown.Value,
                "Last Stand Rune CooldownMinutes", 1000000f) ??
                (_lastStandCooldown.Length != 0 ? _lastStandCooldown : ReadLevels("30,28,25,23,20,18,15,13,10", 1000000f)!);
            foreach (RuneEffect effect in Effects)
            {
                string unit = effect.Label + " Rune";
                // Durability, Adrenaline and Comfort values may go up to 1000000. Every other rune
                // is limited to 100.
                float maximum = effect.Key is Durability or Adrenaline or Comfort ? 1000000 : 100;
                float[]? rolled = Parse(AscensionPlugin.RuneValues[effect.Key].Value, unit + " Values", maximum);
                // A rejected string keeps the earlier array. The built-in Values fill the slot
                // only if it is still empty.
                if (rolled != null) Levels[effect.Key] = rolled;
                else if (!Levels.ContainsKey(effect.Key)) Levels[effect.Key] = ReadLevels(effect.Values, maximum)!;
                float[]? chance = Parse(AscensionPlugin.RuneSuccessChances[effect.Key].Value,
                    unit + " SuccessChancesPercent");
                if (chance != null) Success[effect.Key] = chance;
                else if (!Success.ContainsKey(effect.Key)) Success[effect.Key] = ReadLevels(DefaultSuccess, 100f)!;
            }
            // The revision is bumped only after every array has been refilled, so a reader that
            // sees the new number also finds the new values.
            Revision++;
            AscensionRuneDrops.Reload();
        }
        /// <summary>
        /// Wraps ReadLevels and logs which setting was rejected. A null result tells Reload to keep
        /// what it already had.
        /// </summary>
        private static float[]? Parse(string text, string setting, float maximum = 100f)
        {
            float[]? levels = ReadLevels(text, maximum);
            if (levels == null)
            {
                AscensionPlugin.Warn("Rune setting ignored; keeping the previous values. Expected " +
                    MaxLevel + " finite values between 0 and " + maximum + ": " + setting);
            }
            return levels;
        }
        /// <summary>
        /// Accepts exactly nine comma-separated numbers in invariant culture, each finite and
        /// within 0 to maximum, and otherwise returns null. Decimals must use a point, as in
        /// "0.5,1,...". A trailing comma makes ten parts and fails.
        /// </summary>
        internal static float[]? ReadLevels(string text, float maximum)
        {
            string[] parts = text.Split(',');
            if (parts.Length != MaxLevel) return null;
            float[] values = new float[MaxLevel];
            for (int index = 0; index < MaxLevel; ++index)
            {
                if (!float.TryParse(parts[index].Trim(), NumberStyles.Float,
                        CultureInfo.InvariantCulture, out values[index]) ||
                    !AscensionRules.Finite(values[index]) ||
                    values[index] < 0f ||
                    values[index] > maximum)
                    return null;
            }
            return values;
        }
        /// <summary>
        /// A level of 0 or below gives 0, a level above 9 reads the level-9 entry, and an unknown
        /// key gives 0. With the default Durability values, level 3 reads index 2 and returns 15.
        /// </summary>
        internal static float Value(string key, int level)
        {
            return level >= 1 && Levels.TryGetValue(key, out float[]? values)
                ? values[Math.Min(level, MaxLevel) - 1] : 0f;
        }
        /// <summary>
        /// Reads entry targetLevel minus 1 and clamps it to 0–100. With the defaults, targetLevel 2
        /// gives 45, while 0 or 10 fall outside the array and give 0.
        /// </summary>
        internal static float SuccessChance(string key, int targetLevel)
        {
            return Success.TryGetValue(key, out float[]? values)
                ? Mathf.Clamp(At(values, targetLevel - 1), 0f, 100f) : 0f;
        }
        /// <summary>
        /// With the default cooldowns, level 1 waits 30 minutes and level 9 waits 10. Level 0 gives
        /// 0.
        /// </summary>
        internal static float LastStandCooldownMinutes(int level) =>
            At(_lastStandCooldown, level - 1);
        private static float At(float[] values, int index) => index >= 0 && index < values.Length ? values[index] : 0f;
        /// <summary>
        /// Returns a shared dictionary, either the cached one or Empty, so callers must only read
        /// it. Add throws if two occupied sockets report the same key, so a rune can sit in at most
        /// one socket of an item. The cache is cleared entirely at 512 entries rather than trimmed.
        /// </summary>
        internal static IReadOnlyDictionary<string, int> Read(ItemDrop.ItemData? item)
        {
            if (item == null || !item.m_customData.TryGetValue(AscensionSockets.DataKey, out string text) ||
                text.Length == 0)
                return Empty;
            if (Parsed.TryGetValue(text, out Dictionary<string, int>? cached)) return cached;
            Dictionary<string, int> sockets = new(StringComparer.Ordinal);
            foreach (RuneSocket socket in AscensionSockets.Read(item)) if (socket.Occupied) sockets.Add(socket.Key, socket.Rank);
            if (Parsed.Count >= 512) Parsed.Clear();
            Parsed[text] = sockets;
            return sockets;
        }
        /// <summary>
        /// Republishes the local player's rune visuals only when the changed item is equipped or
        /// held in one of the player's hidden hand slots.
        /// </summary>
        internal static void EquipmentChanged(ItemDrop.ItemData item)
        {
            Player? player = Player.m_localPlayer;
            if (player && (item.m_equipped || player.m_hiddenLeftItem == item || player.m_hiddenRightItem == item))
                AscensionRuneVisuals.Publish(player);
        }
        /// <summary>
        /// Marks rune data as changed without reparsing any configuration.
        /// </summary>
        internal static void Invalidate() => ++Revision;
        /// <summary>
        /// A disabled rune reads as level 0 even while it sits in a socket.
        /// </summary>
        internal static int Level(ItemDrop.ItemData? item, string key) =>
            Enabled(key) && Read(item).TryGetValue(key, out int level) ? level : 0;
        /// <summary>
        /// Counts distinct runes, capped at 3, and returns 4 only when at least three runes are
        /// present and all of them are at level 9. Runes at 9, 9 and 8 give 3, and two runes at 9
        /// give 2.
        /// </summary>
        internal static int Rarity(ItemDrop.ItemData? item)
        {
            IReadOnlyDictionary<string, int> runes = Read(item);
            return runes.Count >= MaxEffects && runes.Values.All(level => level >= MaxLevel) ?
                Legendary : Math.Min(MaxEffects, runes.Count);
        }
        // An item with only empty sockets ranks just above an item without runes.
        internal static int Grade(ItemDrop.ItemData? item)
        {
            int rarity = Rarity(item);
            return rarity > 0 ? rarity
                : AscensionSockets.Read(item).Count > 0 ? Socketed : 0;
        }
        /// <summary>
        /// Rank places grade 5 at 0.5, between no runes and one rune. Higher(5, 1) returns 1,
        /// Higher(5, 0) returns 5, and a tie returns first.
        /// </summary>
        internal static int Higher(int first, int second) => Rank(first) < Rank(second) ? second : first;
        private static float Rank(int grade) => grade == Socketed ? .5f : grade;
        /// <summary>
        /// One-handed weapons that consume themselves on attack are refused. Hands-type items are
        /// accepted before the equip check. Any other equipable item qualifies unless it is ammo or
        /// a torch.
        /// </summary>
        internal static bool Eligible(ItemDrop.ItemData? item)
        {
            if (item?.m_dropPrefab == null || AscensionPlugin.SocketBlockedPrefabs.Contains(item.m_dropPrefab.name))
                return false;
            ItemDrop.ItemData.ItemType type = item.m_shared.m_itemType;
            if (type == ItemDrop.ItemData.ItemType.OneHandedWeapon)
                return !item.m_shared.m_attack.m_consumeItem;
            if (type == ItemDrop.ItemData.ItemType.Hands) return true;
            return item.IsEquipable() &&
                type != ItemDrop.ItemData.ItemType.Ammo &&
                type != ItemDrop.ItemData.ItemType.Torch;
        }
        /// <summary>
        /// The null-forgiving accesses rely on Eligible having already refused a null item.
        /// </summary>
        internal static bool Fits(RuneEffect effect, ItemDrop.ItemData? item) =>
            Eligible(item) &&
            (!effect.NeedsDurability || item!.m_shared.m_useDurability) &&
            (effect.Fits == null || effect.Fits(item!));
        /// <summary>
        /// Decides what counts as a weapon for Adrenaline. Item types not listed here do not match.
        /// </summary>
        private static bool IsWeapon(ItemDrop.ItemData item) =>
            item.m_shared.m_itemType is ItemDrop.ItemData.ItemType.OneHandedWeapon
                or ItemDrop.ItemData.ItemType.TwoHandedWeapon
                or ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft
                or ItemDrop.ItemData.ItemType.Bow;
        /// <summary>
        /// Takes a rarity or grade code, where 5 is the socketed-only grade. Unknown codes give a
        /// transparent color.
        /// </summary>
        internal static Color RarityColor(int rarity) => rarity switch
        {
            1 => new Color(0.247f, 0.663f, 1f),
            2 => new Color(1f, 0.784f, 0.239f),
            3 => new Color(0.706f, 0.302f, 1f),
            Legendary => new Color(1f, 0.416f, 0f),
            Socketed => new Color(0.2f, 0.82f, 0.45f),
            _ => Color.clear
        };
        internal static Color RarityTextColor(int rarity) => rarity switch
        {
            1 => new Color(0.486f, 0.784f, 1f),
            2 => new Color(1f, 0.878f, 0.541f),
            3 => new Color(0.835f, 0.612f, 1f),
            Legendary => new Color(1f, 0.69f, 0.376f),
            Socketed => new Color(0.45f, 0.9f, 0.6f),
            _ => Color.clear
        };
        /// <summary>
        /// Returns a localization token for the code, or an empty string for 0 and unknown codes.
        /// </summary>
        internal static string RarityToken(int rarity) => rarity switch
        {
            1 => "$va_rarity_magic",
            2 => "$va_rarity_rare",
            3 => "$va_rarity_epic",
            Legendary => "$va_rarity_legendary",
            Socketed => "$va_rarity_socketed",
            _ => ""
        };
    }
}
