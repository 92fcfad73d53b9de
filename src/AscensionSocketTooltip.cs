/*
 * Patches the vanilla tooltip's text update with a postfix that works on a Sockets area found
 * inside the live tooltip. It reads the hovered item's sockets, and only when the tooltip text
 * holds that item's socket description does it show the area. It then swaps that line for the
 * rarity heading, fills the title, rows and hint, and forces a layout rebuild. Prefab loads the
 * bundled column once the vanilla inventory tooltip exists and gives it the vanilla fonts.
 */
using System.Collections.Generic;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace VikingsAscension;

/// <summary>
/// Adds the rune socket column to the vanilla item tooltip.
///
/// There is no second tooltip: the column lives inside the vanilla one. It is shown only while the
/// item has sockets and its description line is in the tooltip text, so every other tooltip comes
/// out exactly as it was.
/// </summary>
[HarmonyPatch(typeof(UITooltip), nameof(UITooltip.UpdateTextElements))]
internal static class AscensionSocketTooltip
{
    private const string PrefabName = "va_socket_tooltip";
    private const string AreaName = "Sockets";

    /// <summary>
    /// Frame tint for inactive sockets; every other socket gets plain white.
    /// </summary>
    private static readonly Color Dim = new(0.55f, 0.55f, 0.55f, 0.8f);

    private static GameObject? _prefab;
    private static bool _loaded;

    internal static GameObject? Prefab()
    {
        if (_loaded) return _prefab;

        var inventory = InventoryGui.instance;
        var cell = inventory ? inventory.m_playerGrid.m_elementPrefab.GetComponent<UITooltip>() : null;
        if (!cell || !cell.m_tooltipPrefab) return null; // not built: retry next time

        // Set before the asset lookup, so a missing asset is warned about once and later calls
        // return null without retrying; only the wait for the inventory grid is retried.
        _loaded = true;
        _prefab = AscensionAssets.Asset<GameObject>(PrefabName);
        if (!_prefab)
        {
            AscensionPlugin.Warn("Socket tooltip prefab missing from the AssetBundle.");
            return null;
        }

        // The vanilla tooltip carries its fonts on itself and nowhere on the bundle, so borrow them:
        // one face for the body text, another for the headings.
        Fonts(_prefab, cell.m_tooltipPrefab);
        return _prefab;
    }

    /// <summary>The bundle's labels keep their own stroke and size; the face comes off the vanilla tooltip.</summary>
    private static void Fonts(GameObject prefab, GameObject vanilla)
    {
        // Labels named Topic or Title take the vanilla Topic face, and every other label takes the
        // Text face; a label whose source face was not found keeps its own.
        var text = Label(vanilla.transform, "Text");
        var topic = Label(vanilla.transform, "Topic");

        foreach (var label in prefab.GetComponentsInChildren<TMP_Text>(true))
        {
            var face = label.name == "Topic" || label.name == "Title" ? topic : text;
            if (!face) continue;
            label.font = face.font;
            label.fontSharedMaterial = face.fontSharedMaterial;
        }
    }

    /// <summary>
    /// Null when the named child is not found or has no TMP_Text.
    /// </summary>
    private static TMP_Text? Label(Transform root, string name) =>
        Utils.FindChild(root, name)?.GetComponent<TMP_Text>();

    [HarmonyPostfix]
    private static void Postfix(UITooltip __instance)
    {
        // The shared tooltip on screen, not the hovered element; without it, or without its
        // Sockets area, nothing is changed.
        var tooltip = UITooltip.m_tooltip;
        if (!tooltip) return;

        var area = Utils.FindChild(tooltip.transform, AreaName);
        if (!area) return;

        var item = AscensionSocketTooltipBinding.Item(__instance);
        var sockets = AscensionSockets.Read(item);
        var label = Label(tooltip.transform, "Text");

        // The column only shows when the item has sockets and the tooltip text carries its
        // socket description line.
        var enchantments = item != null && sockets.Count > 0
            ? AscensionKit.L(AscensionRuneInterface.Describe(item))
            : "";
        var present =
            label != null && enchantments.Length > 0 && label.text.Contains(enchantments);

        // Set on every update, so a column left visible by a socketed item is hidden again for the
        // next tooltip.
        area.gameObject.SetActive(present);
        if (!present) return;

        // The description line gives way to the rarity heading.
        label!.text = label.text.Replace(enchantments, AscensionRuneInterface.RarityHeading(item!));

        Fill(area, item!, sockets, Hint(__instance));

        // Rebuild the layouts right away so the tooltip fits the column it now shows.
        foreach (var layout in tooltip.GetComponentsInChildren<LayoutGroup>())
            LayoutRebuilder.ForceRebuildLayoutImmediate(layout.transform as RectTransform);
    }

    /// <summary>What the Sockets column says on its last line: how to socket into it, or why you cannot.</summary>
    private static string Hint(UITooltip tooltip)
    {
        // Empty outside the player's own inventory, which hides the Help line; without a station
        // the hint says one is required; otherwise it names the Use key.
        if (!AscensionSocketTooltipBinding.InPlayerInventory(tooltip))
            return "";
        if (!AscensionRuneActions.SocketingAllowed(Player.m_localPlayer))
            return AscensionKit.L("$va_socket_station_required");

        return AscensionKit.L("$va_socket_hover_interact", AscensionKit.L("$KEY_Use"));
    }

    private static void Fill(Transform area, ItemDrop.ItemData item, IReadOnlyList<RuneSocket> sockets, string hint)
    {
        var occupied = 0;
        foreach (var socket in sockets) if (socket.Occupied) occupied++;

        var title = Label(area, "Title");
        // Example: three sockets holding two runes fill the title with 2 and 3.
        if (title) title.text = AscensionKit.L("$va_socket_tooltip", occupied.ToString(), sockets.Count.ToString());

        var color = AscensionArt.Hex(AscensionRunes.RarityTextColor(AscensionRunes.Rarity(item)));

        // Walks Socket_1, Socket_2 and on until a name is missing: with two sockets and rows up to
        // Socket_4, rows 1 and 2 are filled, 3 and 4 hidden, and it stops at Socket_5; sockets
        // past the last row go unshown.
        for (var index = 0; ; index++)
        {
            var row = area.Find("Socket_" + (index + 1));
            if (!row) break;

            var used = index < sockets.Count;
            row.gameObject.SetActive(used);
            if (used) Row(row, sockets[index], color);
        }

        var help = area.Find("Help");
        if (!help) return;
        help.gameObject.SetActive(hint.Length > 0);
        if (help.TryGetComponent<TMP_Text>(out var line)) line.text = hint;
    }

    private static void Row(Transform row, RuneSocket socket, string color)
    {
        if (row.Find("Slot") is { } slot && slot.TryGetComponent<Image>(out var frame))
            frame.color = socket.IsInactive ? Dim : Color.white;

        if (row.Find("Slot/Icon") is { } icon && icon.TryGetComponent<Image>(out var image))
        {
            // No rune in it: no picture.
            image.sprite = AscensionSockets.Icon(socket);
            icon.gameObject.SetActive(image.sprite);
        }

        if (row.Find("Slot/Rank") is { } rank)
        {
            // Hidden unless the socket is occupied; rank 2 shows as +2.
            rank.gameObject.SetActive(socket.Occupied);
            if (socket.Occupied && rank.TryGetComponent<TMP_Text>(out var rankText))
                rankText.text = "+" + socket.Rank;
        }

        // Occupied rows get the rune description in the item's rarity colour; other rows say
        // inactive or empty.
        if (row.Find("Text") is { } description && description.TryGetComponent<TMP_Text>(out var line))
            line.text = socket.Occupied
                ? AscensionRuneInterface.SocketDescription(socket.Key, socket.Rank, color)
                : AscensionKit.L(socket.IsInactive ? "$va_socket_inactive" : "$va_socket_empty");
    }
}
