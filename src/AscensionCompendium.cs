/*
 * The compendium window: a reference of the runes and evolution stones, built with AscensionScreen
 * like the other windows. The side column picks a section; the list shows one card per rune (name,
 * what it does, what it is carved into, its value at +1 to +9 and its drop chances) or per stone
 * (the evolution it performs, its refine chance and its drop chances), all read from the current
 * settings. Runes and stones switched off are listed greyed with the off text. The list is drawn
 * again when the section changes or the rune data's revision moves on.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace VikingsAscension;

internal static class AscensionCompendium
{
    private const float SideWidth = 300f;
    private const float MainWidth = 1040f;
    private const float MainHeight = 720f;
    private const float Gap = 24f;
    private const float Offset = -24f;
    private const float IconSize = 46f;

    private static readonly string[] Sections = { "runes", "stones" };

    /// <summary>
    /// Null until Build succeeds and again after Dispose, so the next Open rebuilds the window.
    /// </summary>
    private static AscensionScreen? _screen;
    private static GameObject? _root;
    private static RectTransform _side = null!;
    private static RectTransform _body = null!;
    private static TMP_Text _heading = null!;
    private static ScrollRect _scroll = null!;
    private static string _section = Sections[0];
    private static string _drawnSection = "";
    /// <summary>
    /// Rune revision last drawn; -1 forces a redraw on the next Tick.
    /// </summary>
    private static int _revision = -1;
    private static int _closed = -1;

    /// <summary>
    /// False while the screen plays its close, so a toggle opens it again instead of closing twice.
    /// </summary>
    internal static bool IsOpen => _root && _root!.activeSelf && !(_screen?.Closing ?? false);

    /// <summary>
    /// True only during the frame in which Close ran.
    /// </summary>
    internal static bool ClosedThisFrame => _closed == Time.frameCount;

    private static string L(string key, params string[] words) => AscensionKit.L(key, words);

    /// <summary>
    /// Does nothing while the mod is off or the local player is missing or dead. DeferOpen may
    /// postpone the call until the current window has closed.
    /// </summary>
    internal static void Open()
    {
        Player player = Player.m_localPlayer;
        if (!AscensionPlugin.Enabled.Value || !player || player.IsDead()) return;
        if (AscensionScreen.DeferOpen(Open)) return;
        // Only one of these windows is shown at a time.
        AscensionTree.Close();
        AscensionGuildWindow.Close();
        AscensionRequirementWindow.Close();
        if (!_root) Build();
        // Build leaves _root null when the screen could not be created.
        if (!_root) return;
        if (InventoryGui.IsVisible()) InventoryGui.instance.Hide();
        _root!.transform.SetAsLastSibling();
        _root.SetActive(true);
        _screen!.Show();
        _screen.Fit();
        // Settings may have changed while the window was hidden.
        _revision = -1;
        ZCursor.LockState = CursorLockMode.None;
        ZCursor.Show();
    }

    internal static void Close()
    {
        if (!IsOpen) return;
        // Recorded before hiding so ClosedThisFrame is true for the rest of this frame.
        _closed = Time.frameCount;
        _screen!.Hide();
        AscensionBar.Refresh();
    }

    /// <summary>
    /// Destroys the UI; the selected section survives for the next Open.
    /// </summary>
    internal static void Dispose()
    {
        if (_root) Object.Destroy(_root);
        _root = null;
        _screen = null;
        _revision = -1;
    }

    /// <summary>
    /// Called every frame. Closes the window when the player is gone or dead or the mod is switched
    /// off; otherwise redraws only when the section or the rune data changed.
    /// </summary>
    internal static void Tick()
    {
        if (!IsOpen) return;
        if (!AscensionPlugin.Enabled.Value || !Player.m_localPlayer || Player.m_localPlayer.IsDead())
        {
            Close();
            return;
        }
        if (_revision == AscensionRunes.Revision && _drawnSection == _section) return;
        _revision = AscensionRunes.Revision;
        _drawnSection = _section;
        Draw();
    }

    private static void Build()
    {
        _screen = AscensionScreen.Create("VikingsAscensionCompendium", L("$va_compendium_title"), Close);
        if (_screen == null) return;
        _root = _screen.Root;
        _screen.Decorate();
        _screen.Navigation(AscensionWindow.Compendium);
        (_side, _body, _heading, _scroll) = _screen.Panels(SideWidth, MainWidth, MainHeight, Gap, Offset);
        _screen.Hint(AscensionScreen.Key("$va_key_esc", "$va_ctrl_esc"));
        // Built hidden; only Open shows it.
        _root.SetActive(false);
    }

    private static void Draw()
    {
        Clear(_side);
        Clear(_body);
        foreach (string section in Sections)
        {
            bool current = section == _section;
            AscensionButton button = AscensionButton.Create(_side, L("$va_compendium_" + section), 256f, 40f, () =>
            {
                if (_section != section) AscensionAudio.Play("SkillTree_Tab", 0.08f);
                _section = section;
            }, current ? AscensionArt.Parchment : AscensionArt.Gold);
            button.Label.fontSize = 16f;
            button.Label.characterSpacing = 2f;
            if (current) button.Border.color = AscensionArt.Parchment;
        }
        _heading.text = L("$va_compendium_" + _section).ToUpperInvariant();
        if (_section == "runes")
        {
            foreach (RuneEffect effect in AscensionRunes.Effects) Rune(effect);
        }
        else
        {
            for (int tier = 1; tier <= AscensionEvolutionStones.Count; tier++) Stone(tier);
        }
        // Jumps the list back to the top after every redraw.
        _scroll.verticalNormalizedPosition = 1f;
    }

    private static void Rune(RuneEffect effect)
    {
        string key = effect.Key;
        bool enabled = AscensionRunes.Enabled(key);
        // The values of +1 to +9, e.g. "5 / 10 / 15 / … / 45".
        string values = string.Join(" / ", Enumerable.Range(1, AscensionRunes.MaxLevel)
            .Select(level => AscensionKit.Number(AscensionRunes.Value(key, level))));
        var lines = new List<string>
        {
            L("$va_runeinfo_" + key),
            AscensionArt.Colored(AscensionArt.Grey, L("$va_rune_carved")) + " " + L("$va_runeuse_" + effect.Use),
            L(effect.Token, AscensionArt.Colored(AscensionArt.Gold, values)),
            Drops(key)
        };
        Card(effect.Prefab, L("$va_runename_" + key), lines, enabled);
    }

    private static void Stone(int tier)
    {
        string next = "+" + (tier + 1).ToString(CultureInfo.InvariantCulture);
        var lines = new List<string>
        {
            L("$va_evolution_stone_info", AscensionArt.Colored(AscensionArt.Gold, "+" + tier.ToString(CultureInfo.InvariantCulture)),
                AscensionArt.Colored(AscensionArt.Gold, next)),
            L("$va_compendium_refine", AscensionKit.Number(AscensionEvolutionStones.RefineChance(tier))),
            Drops(AscensionEvolutionStones.Id(tier))
        };
        Card(AscensionEvolutionStones.Prefab(tier), Name(AscensionEvolutionStones.Prefab(tier), AscensionEvolutionStones.Name(tier)),
            lines, AscensionEvolutionStones.Enabled(tier));
    }

    /// <summary>
    /// The drop line of a rune or stone id: regular and boss chances in percent.
    /// </summary>
    private static string Drops(string id)
    {
        float chance = AscensionPlugin.DropChance.TryGetValue(id, out var regular) ? regular.Value : 0f;
        float bossChance = AscensionPlugin.BossDropChance.TryGetValue(id, out var boss) ? boss.Value : 0f;
        return AscensionArt.Colored(AscensionArt.Grey,
            L("$va_compendium_drops", AscensionKit.Number(chance), AscensionKit.Number(bossChance)));
    }

    /// <summary>
    /// The item's localized name from the object database, or the fallback while it is missing.
    /// </summary>
    private static string Name(string prefab, string fallback)
    {
        ItemDrop.ItemData? item = Item(prefab);
        return item != null ? L(item.m_shared.m_name) : fallback;
    }

    private static ItemDrop.ItemData? Item(string prefab)
    {
        GameObject? found = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(prefab) : null;
        return found && found!.TryGetComponent(out ItemDrop drop) ? drop.m_itemData : null;
    }

    /// <summary>
    /// One card: the item's icon when the database has it, the name and the lines below it. A
    /// switched-off entry is greyed and says so after its name.
    /// </summary>
    private static void Card(string prefab, string name, List<string> lines, bool enabled)
    {
        RectTransform card = AscensionKit.Rect(_body, "Entry");
        AscensionKit.Plaque(card, new Color(0.055f, 0.046f, 0.038f, 0.92f), enabled ? AscensionArt.Gold : AscensionArt.GoldDim);
        // The plaque's pieces stay out of the row layout, which arranges only the icon and text.
        foreach (Transform child in card) child.gameObject.AddComponent<LayoutElement>().ignoreLayout = true;
        HorizontalLayoutGroup layout = AscensionKit.Row(card.gameObject, 16f);
        layout.padding = new RectOffset(14, 18, 8, 8);
        layout.childAlignment = TextAnchor.MiddleLeft;

        ItemDrop.ItemData? item = Item(prefab);
        Image icon = AscensionKit.Image(card, "Icon", item?.GetIcon(), enabled ? Color.white : new Color(1f, 1f, 1f, 0.35f),
            new Vector2(IconSize, IconSize), Vector2.zero);
        icon.preserveAspect = true;
        icon.enabled = icon.sprite;
        AscensionKit.Layout(icon, IconSize, IconSize);

        string title = AscensionArt.Colored(enabled ? AscensionArt.Parchment : AscensionArt.Grey, name);
        if (!enabled) title += "  " + AscensionArt.Colored(AscensionArt.Refund, L("$va_rune_off"));
        string text = "<size=18>" + title + "</size>\n<size=14>" + string.Join("\n", lines) + "</size>";
        TMP_Text label = AscensionKit.Body(AscensionKit.Text(card, "Text", text, 18f,
            enabled ? AscensionArt.Parchment : AscensionArt.Grey, TextAlignmentOptions.TopLeft));
        // The text's height at the list width, less the icon and padding, sets the card height.
        float width = Mathf.Max(200f, _body.rect.width - IconSize - 64f);
        float height = Mathf.Max(IconSize, label.GetPreferredValues(text, width, float.PositiveInfinity).y);
        AscensionKit.Layout(label, height, -1f, -1f, 1f);
        AscensionKit.Layout(card, height + 16f);
    }

    /// <summary>
    /// Removes the drawn rows, keeping children whose LayoutElement ignores layout as decoration.
    /// They are deactivated first so they stop showing and taking layout space at once.
    /// </summary>
    private static void Clear(Transform parent)
    {
        foreach (Transform child in parent.Cast<Transform>().ToList())
        {
            if (child.TryGetComponent(out LayoutElement element) && element.ignoreLayout) continue;
            child.gameObject.SetActive(false);
            Object.Destroy(child.gameObject);
        }
    }
}
