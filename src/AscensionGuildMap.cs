/*
 * Harmony postfixes on Minimap re-sprite player and ping pins after each refresh, choosing the
 * guild icon when AscensionGuildMap accepts the matching player info or shout, else the stock
 * sprite. A prefix on incoming chat hands the sender id to AscensionGuildMap.ClearPing before the
 * game handles the message. A postfix on EnemyHud puts a guild label above each player's name tag.
 * The label is made once per HUD through AscensionHudLabels, uses a cached title and colour, and
 * is hidden while guilds are inactive or the player has no guild.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using TMPro;
using UnityEngine;

namespace VikingsAscension;

[HarmonyPatch(typeof(Minimap), "UpdatePlayerPins")]
internal static class AscensionGuildMapPlayerPins
{
    [HarmonyPostfix]
    private static void Postfix(Minimap __instance)
    {
        // Non-guild pins are set back to this stock sprite, which undoes a guild icon swapped onto
        // the same index on an earlier update.
        Sprite normal = __instance.GetSprite(Minimap.PinType.Player);
        // Pins are paired with entries by index, and the loop is bounded by both lists so a length
        // mismatch never indexes past either.
        for (int i = 0; i < __instance.m_tempPlayerInfo.Count && i < __instance.m_playerPins.Count; i++)
            AscensionGuildMap.Swap(__instance.m_playerPins[i],
                AscensionGuildMap.IsMember(__instance.m_tempPlayerInfo[i], out _) ?
                    AscensionGuildMap.Icon(__instance, Minimap.PinType.Player) : normal);
    }
}

[HarmonyPatch(typeof(Minimap), "UpdatePingPins")]
internal static class AscensionGuildMapPingPins
{
    [HarmonyPostfix]
    private static void Postfix(Minimap __instance)
    {
        Sprite normal = __instance.GetSprite(Minimap.PinType.Ping);
        for (int i = 0; i < __instance.m_tempShouts.Count && i < __instance.m_pingPins.Count; i++)
            AscensionGuildMap.Swap(__instance.m_pingPins[i],
                AscensionGuildMap.IsGuildPing(__instance.m_tempShouts[i]) ?
                    AscensionGuildMap.Icon(__instance, Minimap.PinType.Ping) : normal);
    }
}

[HarmonyPatch(typeof(Chat), "RPC_ChatMessage")]
internal static class AscensionGuildMapPublicPing
{
    /// <summary>
    /// Runs before the chat handler, so the clear happens whatever the handler then does with the
    /// message.
    /// </summary>
    [HarmonyPrefix]
    private static void Prefix(long sender) => AscensionGuildMap.ClearPing(sender);
}

[HarmonyPatch(typeof(EnemyHud), "UpdateHuds")]
internal static class AscensionGuildNameplates
{
    private const string LabelName = "VAsc_Guild";
    private static readonly AscensionHudLabels Labels = new(LabelName);
    /// <summary>
    /// Keyed by exact string and never evicted. Unparseable hex is stored as null so a failed parse
    /// is not retried each frame.
    /// </summary>
    private static readonly Dictionary<string, Color?> Colors = new(StringComparer.Ordinal);
    private static readonly Dictionary<string, string> Titles = new(StringComparer.Ordinal);

    [HarmonyPostfix]
    private static void Postfix(EnemyHud __instance)
    {
        Labels.Prune(__instance.m_huds.Count);
        foreach (KeyValuePair<Character, EnemyHud.HudData> pair in __instance.m_huds)
        {
            TextMeshProUGUI name = pair.Value.m_name;
            GameObject gui = pair.Value.m_gui;
            // Skips non-player characters and HUDs whose name or gui object Unity reports as
            // destroyed.
            if (pair.Key is not Player player || !name || !gui) continue;
            GuildSummary guild = AscensionPlugin.GuildsActive ?
                AscensionGuilds.ForPlayer(player) : null;
            TMP_Text label = Labels.Find(gui);
            if (guild == null)
            {
                if (label) label.gameObject.SetActive(false);
                continue;
            }
            if (label is null) label = Labels.Remember(gui, Create(gui.transform, name));
            label.gameObject.SetActive(true);
            // For example, guild "Wolves" becomes "<Wolves>". Rich text is off on the label, so
            // the brackets show literally.
            string text = Title(guild.Name ?? "");
            if (label.text != text) label.text = text;
            Color? color = GuildColor(guild.Color ?? "");
            // "ff0000" parses as "#ff0000", which is red. An unparseable value gives null, and the
            // label keeps its previous colour.
            if (color.HasValue) label.color = color.Value;
            // Visual bounds avoid the empty text area above the name rectangle.
            RectTransform rect = name.rectTransform;
            // Takes the higher of the rectangle top and the text's own top. With yMax 10, centre 0
            // and preferred height 30, top is 15.
            float top = Mathf.Max(rect.rect.yMax,
                rect.rect.center.y + name.preferredHeight * 0.5f);
            label.rectTransform.position = rect.TransformPoint(
                new Vector3(rect.rect.center.x, top + 3f, 0f));
        }
    }

    private static string Title(string guild)
    {
        if (!Titles.TryGetValue(guild, out string? value))
            Titles[guild] = value = "<" + guild + ">";
        return value;
    }

    private static Color? GuildColor(string hex)
    {
        if (Colors.TryGetValue(hex, out Color? color)) return color;
        Colors[hex] = ColorUtility.TryParseHtmlString("#" + hex, out var parsed) ?
            parsed : null;
        return Colors[hex];
    }

    private static TMP_Text Create(Transform gui, TextMeshProUGUI name)
    {
        var rect = new GameObject(LabelName,
            typeof(RectTransform)).GetComponent<RectTransform>();
        rect.SetParent(gui, false);
        rect.gameObject.layer = gui.gameObject.layer;
        rect.gameObject.SetActive(false);
        var text = rect.gameObject.AddComponent<TextMeshProUGUI>();
        text.font = name.font;
        rect.gameObject.SetActive(true);
        rect.anchorMax = rect.anchorMin = new Vector2(0.5f, 0.5f);
        // A bottom-centre pivot makes the assigned position the label's bottom edge, so it sits 3
        // units above the name.
        rect.pivot = new Vector2(0.5f, 0f);
        // Names wider than 300 units are cut with an ellipsis because wrapping is off.
        rect.sizeDelta = new Vector2(300f, 18f);
        text.fontSize = 14f;
        text.alignment = TextAlignmentOptions.Center;
        text.overflowMode = TextOverflowModes.Ellipsis;
        text.richText = false;
        text.raycastTarget = false;
        text.textWrappingMode = TextWrappingModes.NoWrap;
        text.outlineWidth = 0.2f;
        text.outlineColor = new Color32(0, 0, 0, 255);
        return text;
    }
}

/// <summary>
/// Decides which map pins get the guild icon: player pins of guildmates and ping pins that came
/// as private guild pings. Guild pings are remembered per sender with their position until a
/// public chat message or ping of that sender arrives (ClearPing).
/// </summary>
internal static class AscensionGuildMap
{
    /// <summary>
    /// Sender user id to the position of its last guild ping.
    /// </summary>
    private static readonly Dictionary<long, Vector3> Pings = new Dictionary<long, Vector3>();

    /// <summary>
    /// Sets the sprite on the pin and on its map image, touching neither when it is already set.
    /// </summary>
    internal static void Swap(Minimap.PinData pin, Sprite sprite)
    {
        if (pin == null || !sprite) return;
        if (pin.m_icon != sprite) pin.m_icon = sprite;
        if (pin.m_iconElement && pin.m_iconElement.sprite != sprite) pin.m_iconElement.sprite = sprite;
    }

    /// <summary>
    /// True when the player's character is listed online in the local player's guild; member is
    /// then that guildmate's view, otherwise null.
    /// </summary>
    internal static bool IsMember(ZNet.PlayerInfo info, out GuildMemberView member)
    {
        member = null;
        GuildView own = AscensionPlugin.GuildsActive ? AscensionGuilds.Own : null;
        if (own == null || info.m_characterID == ZDOID.None ||
            AscensionGuilds.ForCharacter(info.m_characterID)?.Id != own.Id) return false;
        member = own.Members.Find(m => m.CharacterUser == info.m_characterID.UserID &&
                                       m.CharacterId == info.m_characterID.ID);
        return true;
    }

    /// <summary>
    /// The local guild's shield, or the stock sprite of that pin type when the shield is missing.
    /// </summary>
    internal static Sprite Icon(Minimap minimap, Minimap.PinType type)
    {
        string icon = AscensionGuilds.Own?.Icon;
        Sprite sprite = string.IsNullOrEmpty(icon) ? null : AscensionAssets.Optional(icon);
        return sprite ? sprite : minimap.GetSprite(type);
    }

    /// <summary>
    /// A ping text is a guild ping while its sender's last guild ping is still remembered at the
    /// same position.
    /// </summary>
    internal static bool IsGuildPing(Chat.WorldTextInstance shout) =>
        AscensionPlugin.GuildsActive && shout != null && shout.m_type == Talker.Type.Ping &&
        Pings.TryGetValue(shout.m_talkerID, out Vector3 position) && position == shout.m_position;

    internal static void ClearPing(long sender) => Pings.Remove(sender);

    /// <summary>
    /// Called by AscensionGuildHud.Ping before the ping text is added.
    /// </summary>
    internal static void Remember(long sender, Vector3 position) => Pings[sender] = position;
}
