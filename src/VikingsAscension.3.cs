/*
 * Adds rune effects to the local player's equipment through Harmony patches on game methods, plus
 * evolution stone tiers and glow effects on dropped items. A per-frame hook on the player drives
 * the wear logic, which every quarter second refunds part of the durability lost, adds
 * self-repair, and records each item's durability for the next pass. A prefix on durability drain
 * can restore an item that would break, limited by a cooldown stored on the item. Other patches
 * scale max durability and weight, keep some items on death, and attach a ground glow when a drop
 * starts.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace VikingsAscension;

/// <summary>
/// Runs after every player update but acts only for the local player, so wear and challenge logic
/// tick once per frame on this client.
/// </summary>
[HarmonyPatch(typeof(Player), nameof(Player.Update))]
internal static class AscensionRuneWearTick
{
    [HarmonyPostfix]
    private static void Postfix(Player __instance)
    {
        if (__instance != Player.m_localPlayer) return;
        AscensionRuneWear.Tick();
        AscensionRuneChallenge.Tick(__instance);
    }
}

internal static class AscensionRuneWear
{
    /// <summary>
    /// Durability each rune-bearing item had at the end of the previous pass, used to measure what
    /// was lost since then.
    /// </summary>
    private static readonly Dictionary<ItemDrop.ItemData, float> Last = new();
    private const float Interval = .25f;
    private static float _elapsed;

    internal static void Tick()
    {
        var player = Player.m_localPlayer;
        // Clearing on death or when the add-on is disabled stops old durability values from
        // counting as losses later.
        if (!player || player.IsDead() || !AscensionPlugin.Enabled.Value) {
            Last.Clear();
            return;
        }
        // Runs every frame, before the quarter-second gate below.
        AscensionRunePowers.ResetAirJump(player);
        _elapsed += Time.deltaTime;
        if (_elapsed < Interval) return;
        // Uses the real elapsed time, not the interval constant, so repair follows time even when
        // a frame overshoots the gate.
        var interval = _elapsed;
        _elapsed = 0;
        var items = player.GetInventory().GetEquippedItems();
        // Past 32 entries the whole history is dropped, so items get no resilience refund for one
        // pass.
        if (Last.Count > 32) Last.Clear();
        foreach (var item in items) {
            var runes = AscensionRunes.Read(item);
            if (!item.m_shared.m_useDurability || runes.Count == 0) {
                Last.Remove(item);
                continue;
            }

            var max = item.GetMaxDurability();
            // Refunds a percentage of the loss since the last pass, e.g. 100 before, 90 now, value
            // 30 gives +3, so 93.
            if (Last.TryGetValue(item, out var before) && item.m_durability < before &&
                AscensionRunes.Enabled("resilience") && runes.TryGetValue("resilience", out var resilience))
                item.m_durability += (before - item.m_durability) * AscensionRunes.Value("resilience", resilience) / 100;
            // Repairs a percentage of max durability per minute, scaled by elapsed seconds: max
            // 200, value 6, 0.25 s gives 200*6/100*0.25/60 = 0.05.
            if (AscensionRunes.Enabled("selfrepair") && runes.TryGetValue("selfrepair", out var repair))
                item.m_durability += max * AscensionRunes.Value("selfrepair", repair) / 100 * interval / 60;
            item.m_durability = Mathf.Clamp(item.m_durability, 0, max);
            // Records the value after the refund and repair, so the next pass counts only new
            // loss.
            Last[item] = item.m_durability;
        }
    }

    /// <summary>
    /// Returns true only when the item has a last stand rune, this drain would take it to zero or
    /// below, the restore amount is positive, and the cooldown has passed. It then sets durability
    /// to a share of max, stores the network time in ticks on the item, and shows a message.
    /// </summary>
    internal static bool PreventBreak(Player player, ItemDrop.ItemData item, float drain)
    {
        var level = AscensionRunes.Level(item, "laststand");
        if (level == 0 || !ZNet.instance || item.m_durability - drain > 0) return false;
        var restored = item.GetMaxDurability() * AscensionRunes.Value("laststand", level) / 100;
        if (restored <= 0) return false;
        var now = ZNet.instance.GetTime().Ticks;
        // A missing or unreadable timestamp counts as no earlier use, so the rune can fire.
        if (item.m_customData.TryGetValue("VAsc_RuneLastStand", out var text) &&
            long.TryParse(text, out var last) &&
            TimeSpan.FromTicks(now - last).TotalMinutes < AscensionRunes.LastStandCooldownMinutes(level)) return false;
        item.m_durability = restored;
        item.m_customData["VAsc_RuneLastStand"] = now.ToString(CultureInfo.InvariantCulture);
        // Updates the wear record so the next pass does not count the jump back up.
        Last[item] = restored;
        player.Message(MessageHud.MessageType.TopLeft, AscensionKit.L("$va_rune_laststand_used", AscensionKit.L(item.m_shared.m_name)));
        return true;
    }
}

[HarmonyPatch(typeof(Humanoid), nameof(Humanoid.DrainEquipedItemDurability))]
internal static class AscensionRuneBreakProtection
{
    /// <summary>
    /// Returning false skips the game's drain for this call, which is how a rescued item avoids
    /// breaking.
    /// </summary>
    [HarmonyPrefix]
    private static bool Prefix(Humanoid __instance, ItemDrop.ItemData item, float dt)
    {
        if (__instance != Player.m_localPlayer || item == null) return true;
        // Computes the amount this call would drain, so PreventBreak can test whether it reaches
        // zero.
        var drain = item.m_shared.m_durabilityDrain * dt * Game.m_durabilityRate;
        return !AscensionRuneWear.PreventBreak((Player)__instance, item, drain);
    }
}

[HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetMaxDurability),
    new[] { typeof(int) })]
internal static class AscensionRuneDurability
{
    [HarmonyPostfix]
    private static void Postfix(ItemDrop.ItemData __instance, ref float __result)
    {
        var level = AscensionRunes.Level(__instance, "durability");
        // A durability rune value of 25 multiplies max durability by 1.25.
        if (level > 0) __result *= 1 + AscensionRunes.Value("durability", level) / 100;
    }
}

[HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetWeight))]
internal static class AscensionRuneWeight
{
    internal static float Factor(ItemDrop.ItemData item)
    {
        var level = AscensionRunes.Level(item, "lightness");
        // Value 40 gives a factor of 0.6; Clamp01 keeps values over 100 at zero weight, not
        // negative.
        return level <= 0 ? 1 : Mathf.Clamp01(1 - AscensionRunes.Value("lightness", level) / 100);
    }

    [HarmonyPostfix]
    private static void Postfix(ItemDrop.ItemData __instance, ref float __result) =>
        __result *= Factor(__instance);
}

[HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetNonStackedWeight))]
internal static class AscensionRuneSingleWeight
{
    [HarmonyPostfix]
    private static void Postfix(ItemDrop.ItemData __instance, ref float __result) =>
        __result *= AscensionRuneWeight.Factor(__instance);
}

[HarmonyPatch(typeof(Inventory), nameof(Inventory.MoveInventoryToGrave))]
internal static class AscensionRuneSoulbound
{
    /// <summary>
    /// Before the grave gets the inventory, each soulbound item rolls once; Random.value*100 below
    /// the rune value keeps it, so value 25 gives a 25% chance. Kept items are taken out so they
    /// stay out of the grave.
    /// </summary>
    [HarmonyPrefix]
    private static void Prefix(Inventory original, out List<ItemDrop.ItemData> __state)
    {
        __state = null;
        if (!Player.m_localPlayer || original != Player.m_localPlayer.GetInventory()) return;
        // Iterates a copy because items are removed from the list inside the loop.
        foreach (var item in original.m_inventory.ToList()) {
            var level = AscensionRunes.Level(item, "soulbound");
            if (level <= 0 || UnityEngine.Random.value * 100 >= AscensionRunes.Value("soulbound", level)) continue;
            (__state ??= []).Add(item);
            original.m_inventory.Remove(item);
        }
    }

    [HarmonyPostfix]
    private static void Postfix(Inventory original, List<ItemDrop.ItemData> __state)
    {
        if (__state == null) return;
        // Puts the kept items back after the transfer, then raises the inventory change so the UI
        // and listeners refresh.
        original.m_inventory.AddRange(__state);
        original.Changed(partial: false, force: false);
        if (Player.m_localPlayer)
            Player.m_localPlayer.Message(MessageHud.MessageType.TopLeft,
                AscensionKit.L("$va_rune_soulbound_kept", __state.Count.ToString()));
    }
}

/// <summary>
/// Evolution stone tiers 1 to 8: prefab, id and effect names, parsing a tier from text, enable
/// flags, and refine costs read from config and cached per ObjectDB instance.
/// </summary>
internal static class AscensionEvolutionStones
{
    internal const int Count = 8;
    private const string Prefix = "va_evolution_stone_";
    private const string IdPrefix = "stone_";
    private static ObjectDB _costDatabase;
    /// <summary>
    /// One cost slot per tier that can be refined, 1 to 7; tier 8 has no entry and RefineCost
    /// returns null for it.
    /// </summary>
    private static readonly Piece.Requirement[][] Costs = new Piece.Requirement[Count - 1][];
    /// <summary>
    /// Only used as the upper limit in StonesLost.
    /// </summary>
    internal const int Refined = 3;
    internal static readonly string[] DefaultBiomes =
        ["Meadows", "BlackForest", "Swamp", "Mountain", "Plains", "Mistlands", "AshLands", "DeepNorth"];

    internal static string Prefab(int tier) => Prefix + tier.ToString(CultureInfo.InvariantCulture);
    internal static string Id(int tier) => IdPrefix + tier.ToString(CultureInfo.InvariantCulture);
    internal static string Effect(int tier) => "va_evolution_fx_" + tier.ToString(CultureInfo.InvariantCulture);
    internal static string Name(int tier) => "Evolution Stone +" + tier.ToString(CultureInfo.InvariantCulture);
    internal static int TierOfId(string id) => Parse(id, IdPrefix);

    internal static int Tier(ItemDrop.ItemData item)
    {
        if (item?.m_shared == null) return 0;
        // Prefers the drop prefab name and falls back to the item's name without its leading $,
        // e.g. va_evolution_stone_3 gives tier 3.
        var text = item.m_dropPrefab
            ? item.m_dropPrefab.name
            : item.m_shared.m_name.TrimStart('$');
        return Parse(text, Prefix);
    }

    internal static void ResetCosts()
    {
        // Clearing the cached database makes the next RefineCost call parse every cost entry
        // again.
        _costDatabase = null;
        AscensionRunes.Invalidate();
    }

    internal static float RefineChance(int tier) =>
        AscensionPlugin.StoneRefineChance.TryGetValue(tier, out var value) ? value.Value : 0;

    internal static int StonesLost() =>
        Math.Min(AscensionPlugin.StonesLostOnFailure.Value, Refined);

    internal static Piece.Requirement[] RefineCost(int tier)
    {
        if (tier < 1 || tier >= Count || !ObjectDB.instance) return null;
        // Costs are parsed again whenever the ObjectDB instance changes, because the parsed
        // requirements depend on that database.
        if (_costDatabase != ObjectDB.instance) {
            _costDatabase = ObjectDB.instance;
            for (var i = 0; i < Costs.Length; i++) {
                var entry = AscensionPlugin.StoneRefineCost[i + 1];
                var text = entry.Value.Trim();
                // An empty entry or "disabled" stores null, which callers receive as no refine
                // cost for that tier.
                Costs[i] = text.Length == 0 || text.Equals("disabled", StringComparison.OrdinalIgnoreCase) ? null :
                    AscensionCosts.Parse(_costDatabase, text, "EvolutionStone" + (i + 1) + "Cost");
            }
        }

        // Tier 1 maps to slot 0, built from config entry 1.
        return Costs[tier - 1];
    }

    internal static bool Enabled(int tier) =>
        AscensionPlugin.Enabled.Value && tier is >= 1 and <= Count &&
        AscensionPlugin.StoneEnabled.TryGetValue(tier, out var value) && value.Value;

    private static int Parse(string text, string prefix)
    {
        // NumberStyles.None rejects signs and spaces, so "stone_+3" or "stone_ 3" give 0, the same
        // as a missing prefix.
        if (!text.StartsWith(prefix) || !int.TryParse(text.Substring(prefix.Length), NumberStyles.None,
                CultureInfo.InvariantCulture, out var value)) return 0;
        // Values outside 1 to 8 also give 0, e.g. "stone_9".
        return value is < 1 or > Count ? 0 : value;
    }
}

/// <summary>
/// Moves the glow to its dropped item's position every frame with no rotation, and destroys itself
/// once the item is gone.
/// </summary>
internal sealed class AscensionRuneGlow : MonoBehaviour
{
    internal Transform Target;

    private void LateUpdate()
    {
        if (!Target) {
            Destroy(gameObject);
            return;
        }
        var transform = base.transform;
        transform.SetPositionAndRotation(Target.position, Quaternion.identity);
    }
}

internal static class AscensionRuneGround
{
    private const string GlowName = "VAsc_GroundGlow";

    internal static void Attach(ItemDrop drop)
    {
        // Skips batch mode and drops whose network view is no longer valid.
        if (Application.isBatchMode || !drop || drop.m_itemData == null) return;
        if (drop.m_nview && !drop.m_nview.IsValid()) return;
        var effect = Effect(drop.m_itemData);
        if (effect == null) return;
        var prefab = AscensionAssets.Prefab(effect);
        if (!prefab) return;
        // The instance is not parented to the drop, so the AscensionRuneGlow component makes it
        // follow the drop.
        var instance = UnityEngine.Object.Instantiate(prefab, drop.transform.position, Quaternion.identity);
        instance.name = GlowName;
        instance.AddComponent<AscensionRuneGlow>().Target = drop.transform;
    }

    /// <summary>
    /// Picks one effect by priority: a rune item's own effect, then a stone tier effect, then a
    /// rarity effect, else null for no glow.
    /// </summary>
    private static string Effect(ItemDrop.ItemData item)
    {
        var name = item.m_shared.m_name;
        // Strips the leading $ from the item name before looking up the rune key.
        if (name.StartsWith("$va_rune_") && AscensionRunes.ByPrefab.TryGetValue(name.Substring(1), out var key))
            return "va_rune_fx_" + key;
        var tier = AscensionEvolutionStones.Tier(item);
        if (tier > 0) return AscensionEvolutionStones.Effect(tier);
        var rarity = AscensionRunes.Grade(item);
        return rarity <= 0 ? null : "va_rarity_fx_" + rarity;
    }
}

[HarmonyPatch(typeof(ItemDrop), nameof(ItemDrop.Start))]
internal static class AscensionRuneGroundStart
{
    [HarmonyPostfix]
    private static void Postfix(ItemDrop __instance) => AscensionRuneGround.Attach(__instance);
}
