/*
 * The Ascension bar: a small stone strip on the HUD that opens the progression windows. From left
 * to right it holds a grip, a level badge and one button per window (the combat and exploration
 * trees, requirements, guilds and the compendium); requirements and guilds only while their
 * features are active. The tree buttons carry a dot with the unspent points and the guild button a
 * plus badge with pending applications. It is built lazily on the Hud's tick, placed at
 * BarPosition as a fraction of the HUD and scaled by UIScale. Dragging the left grip moves it, and
 * the drop point is saved back to BarPosition. Refresh rewrites the level, points and badges and
 * is called whenever they may have changed.
 */
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace VikingsAscension;

internal static class AscensionBar
{
    private const float Height = 48f;
    private const float Grip = 22f;
    private const float Badge = 40f;
    private const float ButtonWidth = 132f;
    private const float ButtonHeight = 34f;
    private const float Spacing = 6f;
    private const float Padding = 8f;

    private static RectTransform? _root;
    private static TMP_Text _level = null!;
    private static AscensionButton[] _buttons = null!;
    private static AscensionButton _requirements = null!;
    private static AscensionButton _guilds = null!;
    private static AscensionGuildBadge _combatPoints = null!;
    private static AscensionGuildBadge _explorationPoints = null!;
    private static AscensionGuildBadge _applications = null!;

    /// <summary>
    /// Hidden, not destroyed, while the plugin is off, the player is missing or dead, or the HUD
    /// is not there. A destroyed bar is built again on the next tick.
    /// </summary>
    internal static void Tick(Hud hud)
    {
        Player player = Player.m_localPlayer;
        if (!AscensionPlugin.Enabled.Value || !player || player.IsDead() || !hud.m_rootObject
            || !InventoryGui.instance)
        {
            if (_root) _root!.gameObject.SetActive(false);
            return;
        }
        if (!_root)
        {
            Build(hud);
            Refresh();
        }
        _root!.gameObject.SetActive(true);
        // Switching requirements or guilds on or off calls no Refresh, so the row is laid out
        // again here when a button no longer matches its feature.
        if (_requirements.gameObject.activeSelf != AscensionPlugin.RequirementsActive
            || _guilds.gameObject.activeSelf != AscensionPlugin.GuildsActive)
            Refresh();
        _combatPoints.Tick();
        _explorationPoints.Tick();
        _applications.Tick();
    }

    private static void Build(Hud hud)
    {
        AscensionArt.Create();
        AscensionKit.LoadFonts();
        RectTransform root = AscensionKit.Rect(hud.m_rootObject.transform, "VAsc_Bar");
        root.pivot = new Vector2(0.5f, 0.5f);
        root.sizeDelta = new Vector2(600f, Height);
        root.localScale = Vector3.one * AscensionPlugin.UIScale.Value;
        _root = root;
        ApplyPosition();
        AscensionKit.Plaque(root, new Color(0.08f, 0.065f, 0.05f, 0.92f), AscensionArt.GoldDim, false, 2f);

        // The grip is a transparent strip on the left edge that takes the drag, marked by three
        // studs.
        Image grip = AscensionKit.Image(root, "Grip", AscensionArt.Fade, Color.clear,
            new Vector2(Grip, Height), Vector2.zero);
        RectTransform gripRect = grip.rectTransform;
        gripRect.anchorMin = gripRect.anchorMax = gripRect.pivot = new Vector2(0f, 0.5f);
        gripRect.anchoredPosition = new Vector2(4f, 0f);
        grip.raycastTarget = true;
        for (int i = -1; i <= 1; i++)
        {
            AscensionKit.Image(gripRect, "Stud", AscensionArt.Diamond, AscensionArt.GoldDim,
                new Vector2(6f, 6f), new Vector2(0f, i * 10f));
        }
        grip.gameObject.AddComponent<AscensionBarGrip>().Bar = root;

        RectTransform badge = AscensionKit.Rect(root, "Level", new Vector2(Badge, Badge), Vector2.zero);
        badge.anchorMin = badge.anchorMax = new Vector2(0f, 0.5f);
        badge.anchoredPosition = new Vector2(4f + Grip + Badge / 2f, 0f);
        AscensionKit.Image(badge, "Frame", AscensionArt.Diamond, AscensionArt.Gold, new Vector2(40f, 40f), Vector2.zero);
        AscensionKit.Image(badge, "Body", AscensionArt.Diamond, new Color(0.08f, 0.06f, 0.045f, 1f),
            new Vector2(34f, 34f), Vector2.zero);
        _level = AscensionKit.Text(badge, "Value", "", 15f, AscensionArt.Parchment,
            TextAlignmentOptions.Center, new Vector2(Badge, Badge), new Vector2(0f, 1f));
        _level.fontStyle = FontStyles.Bold;
        _level.textWrappingMode = TextWrappingModes.NoWrap;

        AscensionButton combat = Button(root, "$va_passives", () => AscensionTree.Toggle(TreeKind.Combat));
        AscensionButton exploration = Button(root, "$va_exploration", () => AscensionTree.Toggle(TreeKind.Exploration));
        _requirements = Button(root, "$va_req_title", AscensionRequirementWindow.Toggle);
        _guilds = Button(root, "$va_g_title", AscensionGuildWindow.Toggle);
        AscensionButton compendium = Button(root, "$va_compendium_title", () =>
        {
            if (AscensionCompendium.IsOpen) AscensionCompendium.Close();
            else AscensionCompendium.Open();
        });
        _buttons = new[] { combat, exploration, _requirements, _guilds, compendium };
        _combatPoints = AscensionGuildBadge.Create(combat.transform, new Vector2(6f, 8f), AscensionArt.Pending, false);
        _explorationPoints = AscensionGuildBadge.Create(exploration.transform, new Vector2(6f, 8f), AscensionArt.Pending, false);
        _applications = AscensionGuildBadge.Create(_guilds.transform, new Vector2(8f, 8f));
    }

    private static AscensionButton Button(Transform parent, string title, System.Action open)
    {
        AscensionButton button = AscensionButton.Create(parent, AscensionKit.L(title), ButtonWidth, ButtonHeight, open);
        RectTransform rect = (RectTransform)button.transform;
        rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(0f, 0.5f);
        button.Label.fontSize = 14f;
        button.Label.enableAutoSizing = true;
        button.Label.fontSizeMin = 10f;
        button.Label.fontSizeMax = 14f;
        return button;
    }

    /// <summary>
    /// Rewrites the level, point and application counts, shows the requirement and guild
    /// buttons only while their features are active and lays the visible buttons out in a row,
    /// sizing the bar to fit them. Does nothing before the bar is built.
    /// </summary>
    internal static void Refresh()
    {
        if (!_root) return;
        _level.text = AscensionProgression.Level.ToString();
        _combatPoints.SetCount(AscensionProgression.AvailablePoints(TreeKind.Combat));
        _explorationPoints.SetCount(AscensionProgression.AvailablePoints(TreeKind.Exploration));
        _applications.SetCount(AscensionPlugin.GuildsActive ? AscensionGuilds.PendingApplications : 0);
        _requirements.gameObject.SetActive(AscensionPlugin.RequirementsActive);
        _guilds.gameObject.SetActive(AscensionPlugin.GuildsActive);

        float x = 4f + Grip + Badge + Spacing * 2f;
        foreach (AscensionButton button in _buttons)
        {
            if (!button.gameObject.activeSelf) continue;
            ((RectTransform)button.transform).anchoredPosition = new Vector2(x, 0f);
            x += ButtonWidth + Spacing;
        }
        _root!.sizeDelta = new Vector2(x - Spacing + Padding, Height);
    }

    /// <summary>
    /// Destroys the bar so the next tick builds it again, for example at a new UI scale.
    /// </summary>
    internal static void Rebuild()
    {
        if (_root) Object.Destroy(_root!.gameObject);
        _root = null;
    }

    /// <summary>
    /// Pins the bar's centre at BarPosition, read as a fraction of the HUD on each axis.
    /// </summary>
    internal static void ApplyPosition()
    {
        if (!_root) return;
        Vector2 position = AscensionPlugin.BarPosition.Value;
        _root!.anchorMin = _root.anchorMax = new Vector2(Mathf.Clamp01(position.x), Mathf.Clamp01(position.y));
        _root.anchoredPosition = Vector2.zero;
    }

    /// <summary>
    /// Destroys the bar, since the HUD it belongs to may outlive the plugin.
    /// </summary>
    internal static void Dispose()
    {
        Rebuild();
    }
}

/// <summary>
/// The bar's left grip: the bar follows the pointer, clamped to the screen, and the drop point is
/// saved to BarPosition as a fraction of the HUD.
/// </summary>
internal sealed class AscensionBarGrip : MonoBehaviour, IBeginDragHandler, IDragHandler, IEndDragHandler
{
    internal RectTransform Bar = null!;

    private Vector2 _offset;
    private bool _dragging;

    public void OnBeginDrag(PointerEventData data)
    {
        if (data.button != PointerEventData.InputButton.Left || !TryPosition(data, out Vector2 position)) return;
        // Keeps the grabbed point under the pointer instead of jumping the bar's centre there.
        _offset = (Vector2)Bar.localPosition - position;
        _dragging = true;
    }

    public void OnDrag(PointerEventData data)
    {
        if (!_dragging || !TryPosition(data, out Vector2 position)) return;
        Vector2 target = position + _offset;
        Bar.localPosition = new Vector3(target.x, target.y, Bar.localPosition.z);
        Utils.ClampUIToScreen(Bar);
    }

    public void OnEndDrag(PointerEventData data)
    {
        if (!_dragging) return;
        _dragging = false;
        if (Bar.parent is not RectTransform container) return;
        Rect bounds = container.rect;
        Vector3 local = Bar.localPosition;
        // Saving raises SettingChanged, which pins the bar at the saved fraction.
        AscensionPlugin.BarPosition.Value = new Vector2(
            Mathf.InverseLerp(bounds.xMin, bounds.xMax, local.x),
            Mathf.InverseLerp(bounds.yMin, bounds.yMax, local.y));
    }

    private bool TryPosition(PointerEventData data, out Vector2 position) =>
        RectTransformUtility.ScreenPointToLocalPointInRectangle(
            Bar.parent as RectTransform, data.position, data.pressEventCamera, out position);
}
