/*
 * Builds the rune, socket and stone lines added to item tooltips, and draws rarity frames behind
 * item icons in the inventory grid and hotbar. Each grid or bar keeps a signature of its
 * inventory, change counter, element count and rune revision, and it repaints only when one of
 * these differs. A repaint takes a fresh paint version, marks the frame of each graded item with
 * it, then hides any cached frame not marked in that pass. Frames and restyled equipped indicators
 * are cached per slot object and pruned of destroyed entries past 256.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace VikingsAscension;

internal static class AscensionRuneInterface
{
    /// <summary>
    /// Frame for each slot object, created once and reused while its root object exists.
    /// </summary>
    private static readonly Dictionary<GameObject, RarityFrame> Frames = [];
    /// <summary>
    /// Equipped indicators already restyled; Add returning false is what skips work on later
    /// paints.
    /// </summary>
    private static readonly HashSet<GameObject> EquippedFrames = [];
    /// <summary>
    /// Change counter per inventory, held in a weak table so it does not keep the inventory alive.
    /// </summary>
    private static readonly ConditionalWeakTable<Inventory, Counter> Changes = new();
    /// <summary>
    /// Last painted state per grid or hotbar, compared by Unchanged.
    /// </summary>
    private static readonly ConditionalWeakTable<object, Signature> Painted = new();
    private const string FrameName = "VAsc_RuneRarity";
    internal const string FrameSprite = "va_rarity_frame";
    private const string EffectColor = "orange";
    private const string CarvedColor = "#FFD27A";
    private const string DisabledColor = "#888888";
    private const float GlowAlpha = .8f;
    private const float RiseAlpha = .85f;
    private const float BackInset = 0;
    /// <summary>
    /// Increases once per actual repaint; a frame whose Seen differs from the current value was not
    /// marked and gets hidden.
    /// </summary>
    private static int _paintVersion;

    /// <summary>
    /// On first use for an inventory, subscribes a counter to its change event; later changes raise
    /// the count, and a null inventory gives -1.
    /// </summary>
    internal static int Version(Inventory inventory) =>
        inventory == null ? -1 : Changes.GetValue(inventory, target =>
        {
            var counter = new Counter();
            target.m_onChanged += () => counter.Value++;
            return counter;
        }).Value;

    /// <summary>
    /// Returns true only if inventory, change count, element count and rune revision all match the
    /// last paint; otherwise stores the new values and returns false, so each change causes one
    /// repaint.
    /// </summary>
    private static bool Unchanged(object owner, Inventory inventory, int elements)
    {
        var version = Version(inventory);
        var signature = Painted.GetValue(owner, _ => new());
        if (ReferenceEquals(signature.Inventory, inventory) && signature.Changes == version &&
            signature.Elements == elements && signature.Revision == AscensionRunes.Revision) return true;
        signature.Inventory = inventory;
        signature.Changes = version;
        signature.Elements = elements;
        signature.Revision = AscensionRunes.Revision;
        return false;
    }

    private sealed class Signature
    {
        internal Inventory Inventory;
        /// <summary>
        /// Starting at -1 makes the first comparison fail, so the first paint always runs.
        /// </summary>
        internal int Changes = -1;
        internal int Elements = -1;
        internal int Revision = -1;
    }

    private sealed class Counter
    {
        internal int Value;
    }

    private static string Orange(string value) => $"<color={EffectColor}>{value}</color>";

    /// <summary>
    /// Returns empty when the item has no sockets, only the socket count line when none are carved,
    /// and otherwise a rarity heading, one line per carved rune in Effects order, then the counts,
    /// e.g. 1 rune in 3 sockets passes "1" and "3".
    /// </summary>
    internal static string Describe(ItemDrop.ItemData item)
    {
        var runes = AscensionRunes.Read(item);
        var sockets = AscensionSockets.Read(item);
        if (sockets.Count == 0) return "";
        var footer = AscensionKit.L("$va_socket_tooltip", runes.Count.ToString(), sockets.Count.ToString());
        if (runes.Count == 0) return "\n\n" + footer;
        var color = AscensionArt.Hex(AscensionRunes.RarityTextColor(AscensionRunes.Rarity(item)));
        var text = new StringBuilder(RarityHeading(item));
        foreach (var effect in AscensionRunes.Effects)
            if (runes.TryGetValue(effect.Key, out var rank))
                text.Append('\n').Append(SocketDescription(effect.Key, rank, color));
        return text.Append('\n').Append(footer).ToString();
    }

    internal static string RarityHeading(ItemDrop.ItemData item)
    {
        var grade = AscensionRunes.Grade(item);
        // Grade 0 means no rarity, so no heading.
        if (grade == 0) return "";
        var color = AscensionArt.Hex(AscensionRunes.RarityTextColor(grade));
        return "\n\n<color=" + color + ">" + AscensionKit.L(AscensionRunes.RarityToken(grade)) + "</color>";
    }

    internal static string SocketDescription(string key, int rank, string color)
    {
        var name = AscensionKit.L("$va_runename_" + key) + " +" + rank;
        // A rune turned off in config is still listed, in grey with the off text, instead of its
        // value.
        if (!AscensionRunes.Enabled(key))
            return "<color=" + DisabledColor + ">" + name + ": " + AscensionKit.L("$va_rune_off") + "</color>";
        // Format "0.#" shows 12.5 as "12.5" and 12 as "12".
        var value = AscensionRunes.Value(key, rank).ToString("0.#", CultureInfo.InvariantCulture);
        return "<color=" + color + ">" + name + "</color>: " +
               AscensionKit.L(AscensionRunes.ByKey[key].Token, Orange(value));
    }

    internal static string RuneInfo(ItemDrop.ItemData item)
    {
        if (item?.m_shared == null) return "";
        // Drops the leading $ so the name matches the rune prefab keys.
        var dropName = item.m_shared.m_name.Length > 1 ? item.m_shared.m_name.Substring(1) : "";
        var tier = AscensionEvolutionStones.Tier(item);
        // Stones are checked first; tier 2 shows +2 and +3.
        if (tier > 0) return "\n\n" +
            AscensionKit.L("$va_evolution_stone_info", Orange("+" + tier), Orange("+" + (tier + 1)));
        if (!AscensionRunes.ByPrefab.TryGetValue(dropName, out var key)) return "";
        var effect = AscensionRunes.ByKey[key];
        var rank = AscensionSockets.Rank(item);
        var value = AscensionKit.Number(AscensionRunes.Value(key, rank));
        return Info(key, effect.Use) + "\n" + Orange("+" + rank) + " " +
               AscensionKit.L(effect.Token, value);
    }

    private static string Info(string effect, string use) =>
        "\n\n" + Orange(AscensionKit.L("$va_runename_" + effect)) + ": " +
        AscensionKit.L("$va_runeinfo_" + effect) + "\n<color=" + CarvedColor + ">" +
        AscensionKit.L("$va_rune_carved") + "</color> " + AscensionKit.L("$va_runeuse_" + use);

    /// <summary>
    /// Marks the slot of every item, found by grid position, then restyles equipped indicators and
    /// hides frames left unmarked in this pass.
    /// </summary>
    internal static void Paint(InventoryGrid grid)
    {
        if (Unchanged(grid, grid.m_inventory, grid.m_elements.Count)) return;
        var version = ++_paintVersion;
        var inventory = grid.m_inventory;
        if (inventory != null)
        {
            var width = inventory.GetWidth();
            foreach (var item in inventory.GetAllItems())
            {
                var element = grid.GetElement(item.m_gridPos.x, item.m_gridPos.y, width);
                if (element)
                    Mark(element.gameObject, element.m_icon, element.m_equiped.gameObject, item, version);
            }
        }

        foreach (var element in grid.m_elements)
        {
            if (!element) continue;
            StyleEquipped(element.m_equiped.gameObject);
            HideUnused(element.gameObject, version);
        }
    }

    /// <summary>
    /// The signature uses the local player's inventory, since the hotbar has no inventory of its
    /// own.
    /// </summary>
    internal static void Paint(HotkeyBar bar)
    {
        var player = Player.m_localPlayer;
        if (Unchanged(bar, player ? player.GetInventory() : null, bar.m_elements.Count)) return;
        var version = ++_paintVersion;
        foreach (var item in bar.m_items)
            if (item.m_gridPos.x >= 0 && item.m_gridPos.x < bar.m_elements.Count)
                Mark(bar.m_elements[item.m_gridPos.x].m_go, bar.m_elements[item.m_gridPos.x].m_icon,
                    bar.m_elements[item.m_gridPos.x].m_equiped, item, version);
        foreach (var element in bar.m_elements)
        {
            StyleEquipped(element.m_equiped);
            HideUnused(element.m_go, version);
        }
    }

    private static void StyleEquipped(GameObject indicator)
    {
        // Styles each indicator once; when the set passes 256, entries for destroyed objects are
        // removed.
        if (!indicator || !EquippedFrames.Add(indicator)) return;
        if (EquippedFrames.Count > 256) EquippedFrames.RemoveWhere(frame => !frame);
        var image = indicator.GetComponent<Image>();
        if (!image) return;
        AscensionArt.Create();
        var sprite = AscensionAssets.Optional(FrameSprite);
        image.sprite = sprite ?? AscensionArt.RoundedBorder;
        image.color = Color.white;
        // A bundled frame sprite draws as is; the fallback rounded border is drawn sliced.
        image.type = sprite ? Image.Type.Simple : Image.Type.Sliced;
        image.raycastTarget = false;
        AscensionKit.Stretch(image.rectTransform, BackInset);
    }

    /// <summary>
    /// Hides a slot's frame only if it was not marked in this paint and is still active.
    /// </summary>
    private static void HideUnused(GameObject slot, int version)
    {
        if (slot && Frames.TryGetValue(slot, out var frame) && frame.Root && frame.Seen != version &&
            frame.Root.activeSelf) frame.Root.SetActive(false);
    }

    private static void Mark(GameObject slot, Image icon, GameObject equipped, ItemDrop.ItemData item, int version)
    {
        var rarity = AscensionRunes.Grade(item);
        // Items with no grade are not marked, so HideUnused hides any frame left on their slot.
        if (rarity == 0 || !slot || !icon) return;
        var frame = Frame(slot, icon, equipped);
        frame.Seen = version;
        // Colors are set only when the grade changes; Rarity starts at 0, so a new frame is
        // colored on first mark.
        if (frame.Rarity != rarity)
        {
            var color = AscensionRunes.RarityColor(rarity);
            frame.Glow.color = color * new Color(1, 1, 1, GlowAlpha);
            frame.Rise.color = color * new Color(1, 1, 1, RiseAlpha);
            frame.Rarity = rarity;
        }

        if (!frame.Root.activeSelf) frame.Root.SetActive(true);
    }

    internal static void Dispose()
    {
        // Destroys the frames and empties the caches, so the next paint builds them again.
        foreach (var frame in Frames.Values) if (frame.Root) UnityEngine.Object.Destroy(frame.Root);
        Painted.Clear();
        Frames.Clear();
        EquippedFrames.Clear();
    }

    private static RarityFrame Frame(GameObject slot, Image icon, GameObject equipped)
    {
        // Reuses a cached frame only while its root still exists; otherwise a new one replaces it.
        if (Frames.TryGetValue(slot, out var cached) && cached.Root) return cached;
        if (Frames.Count > 256)
            foreach (var key in Frames.Keys.Where(key => !key).ToList()) Frames.Remove(key);
        AscensionArt.Create();
        var parent = icon.transform.parent;
        var root = AscensionKit.Stretch(AscensionKit.Rect(parent, FrameName), 0);
        // Places the frame at the icon's index, or the equipped indicator's if lower and it shares
        // the parent, so both draw over the frame.
        var index = icon.transform.GetSiblingIndex();
        if (equipped && equipped.transform.parent == root.parent)
            index = Mathf.Min(index, equipped.transform.GetSiblingIndex());
        root.SetSiblingIndex(index);
        var rise = AscensionKit.Fill(root, "Rise", AscensionArt.Sheen, Color.clear, 0);
        // The negative y scale flips the sheen image upside down.
        rise.rectTransform.localScale = new Vector3(1, -1, 1);
        var glow = AscensionKit.Fill(root, "Glow", AscensionArt.Glow, Color.clear, 0);
        rise.raycastTarget = false;
        glow.raycastTarget = false;
        var frame = new RarityFrame { Root = root.gameObject, Glow = glow, Rise = rise };
        Frames[slot] = frame;
        return frame;
    }

    private sealed class RarityFrame
    {
        /// <summary>
        /// Paint version in which this frame was last marked.
        /// </summary>
        internal int Seen;
        internal int Rarity;
        internal GameObject Root;
        internal Image Glow;
        internal Image Rise;
    }

}

[HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetTooltip),
    [typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool)])]
internal static class AscensionRuneTooltip
{
    [HarmonyPostfix]
    private static void Postfix(ItemDrop.ItemData item, int qualityLevel, ref string __result)
    {
        var name = item?.m_shared?.m_name ?? "";
        if (name.Length > 1 && AscensionRunes.ByPrefab.ContainsKey(name.Substring(1)))
            __result = __result.Replace("\n$item_quality: <color=orange>" + qualityLevel + "</color>", "");
        __result += AscensionRuneInterface.Describe(item) + AscensionRuneInterface.RuneInfo(item);
    }
}

[HarmonyPatch(typeof(InventoryGrid), nameof(InventoryGrid.CreateItemTooltip))]
internal static class AscensionRuneTooltipTitle
{
    [HarmonyPostfix]
    private static void Postfix(ItemDrop.ItemData item, UITooltip tooltip)
    {
        var grade = AscensionRunes.Grade(item);
        if (grade > 0) tooltip.Set("<color=" + AscensionArt.Hex(AscensionRunes.RarityTextColor(grade)) + ">" +
                                   item.m_shared.m_name + "</color>", tooltip.m_text, tooltip.m_anchor,
            tooltip.m_fixedPosition);
    }
}

[HarmonyPatch(typeof(HotkeyBar), nameof(HotkeyBar.UpdateIcons))]
internal static class AscensionRuneHotbar
{
    /// <summary>
    /// Repaints after the game updates the hotbar icons; Paint returns early when nothing changed.
    /// </summary>
    [HarmonyPostfix]
    private static void Postfix(HotkeyBar __instance) => AscensionRuneInterface.Paint(__instance);
}

[HarmonyPatch(typeof(InventoryGrid), nameof(InventoryGrid.UpdateGui))]
internal static class AscensionRuneSlots
{
    /// <summary>
    /// Repaints after each inventory grid update; Paint returns early when nothing changed.
    /// </summary>
    [HarmonyPostfix]
    private static void Postfix(InventoryGrid __instance) => AscensionRuneInterface.Paint(__instance);
}
