/*
 * A small panel on the game HUD that lists the other online members of the local player's guild
 * with their health, built with AscensionKit under the Hud root. It shows only while guilds are
 * active, the player has a guild and the leader turned the guild's HUD on. The rows are rebuilt
 * when the listed members change and only updated in place otherwise. Ping puts a guildmate's
 * private ping on the map and in the world, marked for AscensionGuildMap.
 */
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace VikingsAscension;

internal static class AscensionGuildHud
{
    private const float Width = 230f;
    private const float RowHeight = 30f;
    private const float BarHeight = 6f;
    /// <summary>
    /// At most this many members are listed; the rest are left out.
    /// </summary>
    private const int MaxRows = 10;

    private static RectTransform _root;
    private static TMP_Text _title;
    private static readonly List<Row> Rows = new List<Row>();
    /// <summary>
    /// The member ids, names and language the rows were built for; a different key rebuilds them.
    /// </summary>
    private static string _key = "";

    private sealed class Row
    {
        internal TMP_Text Label;
        internal TMP_Text Health;
        internal RectTransform Fill;
        internal Image FillImage;
        internal float Shown = -1f;
    }

    internal static void Tick(Hud hud)
    {
        GuildView own = AscensionPlugin.GuildsActive ? AscensionGuilds.Own : null;
        Player player = Player.m_localPlayer;
        List<GuildMemberView> members = own == null || !own.ShowHud || !player || !hud ||
            !hud.m_rootObject ? null : Listed(own);
        // Hidden, not destroyed, while there is nothing to show; an empty list hides it as well.
        if (members == null || members.Count == 0)
        {
            if (_root) _root.gameObject.SetActive(false);
            return;
        }
        // Unity's null check also catches a root destroyed with the Hud, which is then rebuilt.
        if (!_root) Build(hud);
        _root.gameObject.SetActive(true);
        string title = own.Name ?? "";
        if (_title.text != title) _title.text = title;
        if (ColorUtility.TryParseHtmlString("#" + own.Color, out Color color)) _title.color = color;
        string key = string.Join("|", members.Select(m => m.Id + ":" + m.Name)) + "|" +
                     Localization.instance.GetSelectedLanguage();
        if (key != _key)
        {
            _key = key;
            Fill(members);
        }
        for (int i = 0; i < Rows.Count && i < members.Count; i++) Update(Rows[i], members[i]);
    }

    /// <summary>
    /// A guildmate's private ping: shown in the world and on the map as a ping from that member's
    /// user, marked so the map gives it the guild icon.
    /// </summary>
    internal static void Ping(string member, string name, Vector3 position)
    {
        long talker = AscensionGuilds.Own?.Members.Find(m => m.Id == member)?.CharacterUser ?? 0L;
        if (talker == 0L || !Chat.instance) return;
        AscensionGuildMap.Remember(talker, position);
        Chat.instance.AddInworldText(null, talker, position, Talker.Type.Ping, name, "");
    }

    internal static void Dispose()
    {
        if (_root) Object.Destroy(_root.gameObject);
        _root = null;
        _title = null;
        Rows.Clear();
        _key = "";
    }

    /// <summary>
    /// Online members other than the local player, leader first and then by rank and name.
    /// </summary>
    private static List<GuildMemberView> Listed(GuildView own) =>
        own.Members.Where(m => m.Online && m.Id != AscensionGuilds.Snapshot.Self)
            .OrderBy(m => m.Rank).ThenBy(m => m.Name, System.StringComparer.OrdinalIgnoreCase)
            .Take(MaxRows).ToList();

    private static void Build(Hud hud)
    {
        AscensionArt.Create();
        AscensionKit.LoadFonts();
        _root = AscensionKit.Rect(hud.m_rootObject.transform, "VAsc_GuildHud");
        // Pinned to the left edge above the middle, growing downwards from its top-left corner.
        _root.anchorMin = _root.anchorMax = new Vector2(0f, 0.5f);
        _root.pivot = new Vector2(0f, 1f);
        _root.anchoredPosition = new Vector2(16f, 220f);
        _root.sizeDelta = new Vector2(Width, 0f);
        Image back = AscensionKit.Fill(_root, "Back", AscensionArt.Panel,
            new Color(0.04f, 0.035f, 0.03f, 0.6f), -6f);
        back.pixelsPerUnitMultiplier = 2f;
        // The backdrop stays stretched behind the column instead of becoming one of its rows.
        back.gameObject.AddComponent<LayoutElement>().ignoreLayout = true;
        AscensionKit.Column(_root.gameObject, 6, 2f);
        _root.gameObject.AddComponent<ContentSizeFitter>().verticalFit =
            ContentSizeFitter.FitMode.PreferredSize;
        _title = AscensionKit.Text(_root, "Title", "", 15f, AscensionArt.Gold);
        _title.fontStyle = FontStyles.Bold;
        _title.textWrappingMode = TextWrappingModes.NoWrap;
        _title.overflowMode = TextOverflowModes.Ellipsis;
        AscensionKit.Layout(_title, 20f);
        _key = "";
    }

    private static void Fill(List<GuildMemberView> members)
    {
        foreach (Row row in Rows)
            if (row.Label) Object.Destroy(row.Label.transform.parent.gameObject);
        Rows.Clear();
        foreach (GuildMemberView member in members)
        {
            RectTransform line = AscensionKit.Rect(_root, "Member");
            AscensionKit.Layout(line, RowHeight);
            TMP_Text label = AscensionKit.Body(AscensionKit.Text(line, "Name", member.Name, 13f,
                AscensionArt.Parchment));
            label.textWrappingMode = TextWrappingModes.NoWrap;
            label.overflowMode = TextOverflowModes.Ellipsis;
            Place(label.rectTransform, 0f, 0.62f, 1f, 1f);
            TMP_Text health = AscensionKit.Body(AscensionKit.Text(line, "Health", "", 11f,
                AscensionArt.Grey, TextAlignmentOptions.Right));
            health.textWrappingMode = TextWrappingModes.NoWrap;
            Place(health.rectTransform, 0.62f, 1f, 0.35f, 1f);
            RectTransform track = AscensionKit.Rect(line, "Track");
            Place(track, 0f, 1f, 0f, 0f);
            track.sizeDelta = new Vector2(0f, BarHeight);
            track.pivot = new Vector2(0.5f, 0f);
            track.anchoredPosition = new Vector2(0f, 3f);
            AscensionKit.Fill(track, "Back", AscensionArt.Rounded, new Color(0f, 0f, 0f, 0.7f));
            Image fill = AscensionKit.Fill(track, "Fill", AscensionArt.Rounded, AscensionArt.Refund);
            // The fill's right anchor is the shown health fraction.
            fill.rectTransform.anchorMax = new Vector2(0f, 1f);
            Rows.Add(new Row { Label = label, Health = health, Fill = fill.rectTransform, FillImage = fill });
        }
    }

    private static void Place(RectTransform rect, float left, float right, float bottom, float top)
    {
        rect.anchorMin = new Vector2(left, bottom);
        rect.anchorMax = new Vector2(right, top);
        rect.offsetMin = rect.offsetMax = Vector2.zero;
    }

    private static void Update(Row row, GuildMemberView member)
    {
        if (!row.Label) return;
        float fraction = member.Dead || member.MaxHealth <= 0f ? 0f :
            Mathf.Clamp01(member.Health / member.MaxHealth);
        // Eases toward the target, except on the first update, which starts at the value.
        row.Shown = row.Shown < 0f ? fraction : Mathf.Lerp(row.Shown, fraction, AscensionKit.Ease(8f));
        row.Fill.anchorMax = new Vector2(row.Shown, 1f);
        row.FillImage.color = member.Dead ? AscensionArt.Locked :
            Color.Lerp(AscensionArt.Refund, AscensionArt.Pending, fraction);
        string health = member.MaxHealth <= 0f ? "" : member.Dead ? AscensionKit.L("$va_g_dead") :
            Mathf.CeilToInt(member.Health) + " / " + Mathf.CeilToInt(member.MaxHealth);
        if (row.Health.text != health) row.Health.text = health;
    }
}
