/*
 * Builds the page's visuals in code. Most helpers create a child RectTransform on the parent's
 * layer, add one Image, RawImage or TextMeshPro text with raycasts off, and return it so it can be
 * placed further. Larger pieces such as Plaque, Rule and Ornate chain these helpers in creation
 * order, so later siblings draw over earlier ones. LoadFonts copies two faces from the game's
 * inventory screen into shared static fields that later text helpers read. The Harmony patches at
 * the end run each screen's tick after the Hud's update, dispose of the page before the Hud is
 * destroyed, and take over Escape while the page is open.
 */
using System.Globalization;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace VikingsAscension;

internal static class AscensionKit
{
    /// <summary>
    /// Both stay null until LoadFonts finds the inventory screen; until then Text keeps
    /// TextMeshPro's default font and Body leaves the font as it is.
    /// </summary>
    internal static TMP_FontAsset Font, BodyFont;

    // The page's display face for titles, its plainer sibling for body copy.
    internal static void LoadFonts()
    {
        InventoryGui gui = InventoryGui.instance;
        // Without the inventory screen, both fonts keep whatever values they already had.
        if (!gui)
        {
            return;
        }

        Font = gui.m_containerName.font;
        // The take-all button's label supplies the body face; passing true also finds the label
        // while it is inactive.
        TMP_Text labelled = gui.m_takeAllButton
            ? gui.m_takeAllButton.GetComponentInChildren<TMP_Text>(true)
            : null;
        // If the label or its font is missing, body copy falls back to the title face.
        BodyFont = labelled && labelled.font ? labelled.font : Font;
    }

    // Same face and material as the source text, nothing synthesised.
    internal static void Match(TMP_Text text, TMP_Text source)
    {
        // Does nothing when either text is missing or the source has no font, so the target keeps
        // its current face.
        if (!text || !source || !source.font)
        {
            return;
        }
        text.font = source.font;
        // The material is set after the font, because assigning a TMP font brings in that font's
        // default material.
        text.fontSharedMaterial = source.fontSharedMaterial;
    }

    // Prose uses the plainer face; headings keep the carved one.
    internal static TMP_Text Body(TMP_Text text)
    {
        if (BodyFont)
        {
            text.font = BodyFont;
        }
        return text;
    }

    /// <summary>
    /// Returns the key unchanged when no Localization instance exists yet. Otherwise words are
    /// passed to Localize along with the key.
    /// </summary>
    internal static string L(string key, params string[] words) =>
        Localization.instance != null ? Localization.instance.Localize(key, words) : key;

    // The share of the way one frame eases toward its target at the given rate per second.
    internal static float Ease(float rate) =>
        1f - Mathf.Exp(-rate * Mathf.Min(Time.unscaledDeltaTime, 0.1f));

    // Up to two decimal places, in the invariant culture.
    internal static string Number(float value) =>
        value.ToString("0.##", CultureInfo.InvariantCulture);

    // The bonus an effect grants at a level, before any reach cap.
    internal static float Scaled(string effect, float value) =>
        AscensionRules.Scaled(AscensionPlugin.Experience, effect, value, AscensionTree.Kind);

    // A stat's localized read-out at its effective value.
    internal static string Effect(string effect, float value) =>
        EffectValue(effect,
            AscensionRules.Effective(effect, Scaled(effect, value), 0f));

    /// <summary>
    /// The key comes from the lowercased effect name. For example, effect "Speed" at 3.456 looks up
    /// "$va_effect_speed" with "3.46" as its word.
    /// </summary>
    internal static string EffectValue(string effect, float value) =>
        L("$va_effect_" + effect.ToLowerInvariant(), Number(value));

    // A child with the page's stretch sizing; callers set anchors or a layout.
    internal static RectTransform Rect(Transform parent, string name)
    {
        // Creating the GameObject with a RectTransform makes it a UI object from the start.
        RectTransform rect = new GameObject(name, typeof(RectTransform)).GetComponent<RectTransform>();
        // Passing false keeps the new rect's local values rather than adjusting them to hold its
        // world position.
        rect.SetParent(parent, false);
        // A new GameObject starts on the default layer; copying the parent's layer keeps the whole
        // page on one layer.
        rect.gameObject.layer = parent.gameObject.layer;
        return rect;
    }

    // A child pinned to one point, relative to the parent's centre.
    internal static RectTransform Rect(
        Transform parent, string name, Vector2 size, Vector2 position = default)
    {
        RectTransform rect = Rect(parent, name);
        // With both anchors at the centre, sizeDelta is the full size and anchoredPosition is the
        // offset from the parent's centre. Size (100, 40) at (0, -20) spans x -50..50 and y
        // -40..0.
        rect.anchorMax = rect.anchorMin = new Vector2(0.5f, 0.5f);
        rect.sizeDelta = size;
        rect.anchoredPosition = position;
        return rect;
    }

    // Anchors stretched to fill a parent, inset in design pixels.
    internal static RectTransform Stretch(RectTransform rect, float inset = 0f)
    {
        rect.anchorMin = Vector2.zero;
        rect.anchorMax = Vector2.one;
        // With anchors at the parent's corners, the offsets are distances from its edges. Inset 8
        // on a 200×100 parent leaves 184×84, and a negative inset grows past the edges.
        rect.offsetMin = new Vector2(inset, inset);
        rect.offsetMax = new Vector2(-inset, -inset);
        return rect;
    }

    internal static Image Image(
        Transform parent, string name, Sprite sprite, Color color,
        Vector2 size = default, Vector2 position = default)
    {
        Image image = Rect(parent, name, size, position).gameObject.AddComponent<Image>();
        image.sprite = sprite;
        image.color = color;
        // Decorations never catch pointer events.
        image.raycastTarget = false;
        // Sprites with a nine-slice border are drawn Sliced, so their corners keep their size
        // while the centre stretches. Sprites without a border stay Simple.
        if (sprite && sprite.border != Vector4.zero)
        {
            image.type = UnityEngine.UI.Image.Type.Sliced;
        }
        return image;
    }

    internal static Image Fill(Transform parent, string name, Sprite sprite, Color color, float inset = 0f)
    {
        // Size and position are zero here because Stretch replaces the anchors and offsets right
        // after.
        Image image = Image(parent, name, sprite, color, Vector2.zero, Vector2.zero);
        Stretch(image.rectTransform, inset);
        return image;
    }

    // One line of Valheim text. Hidden while AddComponent runs so the font
    // is assigned before the text is first shown.
    internal static TMP_Text Text(
        Transform parent, string name, string content, float size,
        Color color, TextAlignmentOptions align = TextAlignmentOptions.Left)
    {
        GameObject host = Rect(parent, name).gameObject;
        host.SetActive(false);
        TextMeshProUGUI text = host.AddComponent<TextMeshProUGUI>();
        if (Font)
        {
            text.font = Font;
        }
        host.SetActive(true);
        // Content and styling are applied after activation, once the font is in place.
        text.text = content;
        text.fontSize = size;
        text.color = color;
        text.alignment = align;
        // Rich text lets content carry inline tags such as colour or size.
        text.richText = true;
        text.raycastTarget = false;
        text.textWrappingMode = TextWrappingModes.Normal;
        return text;
    }

    // Text that wraps within its own box, placed at a point.
    internal static TMP_Text Text(
        Transform parent, string name, string content, float size,
        Color color, TextAlignmentOptions align, Vector2 boxSize, Vector2 position)
    {
        TMP_Text text = Text(parent, name, content, size, color, align);
        text.rectTransform.anchorMin = text.rectTransform.anchorMax = new Vector2(0.5f, 0.5f);
        text.rectTransform.sizeDelta = boxSize;
        text.rectTransform.anchoredPosition = position;
        return text;
    }

    // A bold, spaced title set over its own drop shadow.
    internal static TMP_Text Title(
        Transform parent, string name, string content, float size, Color color,
        float spacing)
    {
        // The shadow is the outer object and takes the caller's placement. The visible text is its
        // child, stretched over it.
        TMP_Text shadow = Text(parent, name + "Shadow", content, size,
            new Color(0f, 0f, 0f, 0.75f), TextAlignmentOptions.Center);
        TMP_Text text = Text(shadow.transform, name, content, size, color, TextAlignmentOptions.Center);
        // Shifting the face 2 left and 2 up leaves the shadow showing below and to the right.
        Stretch(text.rectTransform, 0f).anchoredPosition = new Vector2(-2f, 2f);

        // Spacing, bold and no-wrap go to both copies so their glyphs stay aligned.
        shadow.characterSpacing = text.characterSpacing = spacing;
        shadow.fontStyle = text.fontStyle = FontStyles.Bold;
        shadow.textWrappingMode = text.textWrappingMode = TextWrappingModes.NoWrap;
        // The returned text is the child. Anchoring, sizing or layout belongs on its parent, the
        // shadow; otherwise only the face moves.
        return text;
    }

    internal static LayoutElement Layout(
        Component target, float height, float width = -1f,
        float flexibleHeight = -1f, float flexibleWidth = -1f)
    {
        // An existing LayoutElement is reused, so calling this again updates the sizes in place.
        LayoutElement layout = target.GetComponent<LayoutElement>()
            ?? target.gameObject.AddComponent<LayoutElement>();
        // A value of -1 means unset for LayoutElement, so any size left at the default takes no
        // part in layout. For example, Divider passes height 14 and gets a fixed 14-pixel row.
        layout.preferredHeight = height;
        layout.preferredWidth = width;
        layout.flexibleHeight = flexibleHeight;
        layout.flexibleWidth = flexibleWidth;
        return layout;
    }

    internal static VerticalLayoutGroup Column(GameObject target, int pad = 0, float spacing = 0f)
    {
        VerticalLayoutGroup group = target.AddComponent<VerticalLayoutGroup>();
        // Padding is equal on all four sides.
        group.padding = new RectOffset(pad, pad, pad, pad);
        group.spacing = spacing;
        group.childControlWidth = group.childControlHeight = true;
        group.childForceExpandWidth = true;
        // Children fill the column's width but keep their preferred heights, because height is
        // controlled but not force-expanded.
        group.childForceExpandHeight = false;
        return group;
    }

    internal static HorizontalLayoutGroup Row(GameObject target, float spacing)
    {
        HorizontalLayoutGroup group = target.AddComponent<HorizontalLayoutGroup>();
        group.spacing = spacing;
        // Children are centred and sized to their preferred sizes. Only children with a flexible
        // size take up extra space.
        group.childAlignment = TextAnchor.MiddleCenter;
        group.childControlWidth = group.childControlHeight = true;
        group.childForceExpandWidth = group.childForceExpandHeight = false;
        return group;
    }

    // A carved separator: engraving, studs, gem.
    internal static void Divider(Transform parent, float width, Color color)
    {
        RectTransform rect = Rect(parent, "Divider");
        // The divider's own rect claims just a 14-pixel row in a layout. Rule draws every piece
        // around that rect's centre.
        Layout(rect, 14f);
        Rule(rect, width, color, Vector2.zero);
    }

    // A line over its engraved shadow, a stud to each side and a centre gem.
    internal static void Rule(Transform parent, float width, Color color, Vector2 position = default)
    {
        // The pieces are created bottom to top: the engraving 1 pixel below the line, then the
        // line, the studs, the gem shadow and the gem.
        Image(parent, "Engrave", AscensionArt.Fade,
            new Color(0f, 0f, 0f, 0.6f), new Vector2(width, 1f),
            position + new Vector2(0f, -1f));
        Image(parent, "Line", AscensionArt.Fade, color,
            new Vector2(width, 1f), position);
        foreach (float side in new[] { -1f, 1f })
        {
            // Each stud sits a fifth of the width from the centre, so width 300 puts them at x -60
            // and 60.
            Image(parent, "Stud", AscensionArt.Diamond,
                new Color(color.r, color.g, color.b, 0.6f), new Vector2(5f, 5f),
                position + new Vector2(side * width * 0.2f, 0f));
        }
        // The 15-pixel dark diamond behind the 10-pixel gem leaves a 2.5-pixel rim on each side.
        Image(parent, "GemShadow", AscensionArt.Diamond,
            new Color(0f, 0f, 0f, 0.7f), new Vector2(15f, 15f), position);
        Image(parent, "Gem", AscensionArt.Diamond, color, new Vector2(10f, 10f), position);
    }

    // The page stone: the base slab, a tiled stone surface, the inner shadow,
    // a light bevel along the top unless sunken, the iron frame and the
    // coloured border on top. Returns the base and the border.
    internal static (Image fill, Image border) Plaque(
        Transform parent, Color fill, Color border, bool sunken = false, float scale = 1f)
    {
        Image fillImage = Fill(parent, "Base", AscensionArt.Panel, fill, 0f);
        // A larger multiplier draws the sliced borders thinner and a smaller one thicker, so scale
        // 2 halves the border width.
        fillImage.pixelsPerUnitMultiplier = scale;
        // The stone takes its alpha from the fill colour, so a translucent plaque stays equally
        // translucent. It is inset 2 and tiled at 320. If the tile is missing, a faint warm grain
        // is drawn instead.
        Surface(parent, "va_tile_stone", new Color(0.42f, 0.4f, 0.38f, fill.a), 2f, 320f,
            new Color(1f, 0.88f, 0.7f, 0.04f));

        // A raised plaque catches a faint light along its top edge.
        Fill(parent, "Inner", AscensionArt.InnerShadow,
            new Color(0f, 0f, 0f, sunken ? 0.85f : 0.5f), 0f).pixelsPerUnitMultiplier = 2f * scale;
        if (!sunken)
        {
            RectTransform bevel = Rect(parent, "Bevel");
            bevel.anchorMin = new Vector2(0f, 1f);
            bevel.anchorMax = Vector2.one;
            bevel.pivot = new Vector2(0.5f, 1f);
            // Anchored to the top edge, this is a strip 1 pixel tall, 3 to 4 pixels below the top
            // and inset 8 from each side.
            bevel.offsetMin = new Vector2(8f, -4f);
            bevel.offsetMax = new Vector2(-8f, -3f);
            Image lip = bevel.gameObject.AddComponent<Image>();
            lip.sprite = AscensionArt.Fade;
            lip.color = new Color(1f, 0.92f, 0.78f, 0.16f);
            lip.raycastTarget = false;
        }

        // The iron draws at the same rect as the border.
        Fill(parent, "Frame", AscensionArt.Frame, AscensionArt.Iron, 0f)
            .pixelsPerUnitMultiplier = scale;

        // The border is created last so it draws over the iron frame. Base and border are returned
        // so callers can change them.
        Image borderImage = Fill(parent, "Border", AscensionArt.FrameInner, border, 0f);
        borderImage.pixelsPerUnitMultiplier = scale;
        return (fillImage, borderImage);
    }

    // A ground tiled at the given size; grain stands in when the tile is missing.
    internal static RawImage Surface(
        Transform parent, string tile, Color color, float inset, float size, Color fallback)
    {
        Sprite sprite = AscensionAssets.Optional(tile);
        if (!sprite)
        {
            // The fallback grain uses only the fallback colour and inset; color and size are
            // ignored.
            return Grain(parent, fallback, inset);
        }

        RectTransform host = Stretch(Rect(parent, "Surface"), inset);
        RawImage surface = host.gameObject.AddComponent<RawImage>();
        surface.texture = sprite.texture;
        surface.color = color;
        surface.raycastTarget = false;
        // The tile size is handed to AscensionTile. Grain adds the same component without setting
        // it.
        host.gameObject.AddComponent<AscensionTile>().Size = size;
        return surface;
    }

    // An ornate frame around a panel: tiled edges, a stud at each edge's
    // centre and mirrored corner plates. Returns false when any of the art
    // is absent.
    internal static bool Ornate(Transform parent, float scale)
    {
        Sprite corner = AscensionAssets.Optional("va_frame_corner");
        Sprite edgeH = AscensionAssets.Optional("va_frame_edge_h");
        Sprite edgeV = AscensionAssets.Optional("va_frame_edge_v");
        Sprite studH = AscensionAssets.Optional("va_frame_stud_h");
        Sprite studV = AscensionAssets.Optional("va_frame_stud_v");
        // All five sprites must load before anything is built, so a partial frame is never
        // created.
        if (!corner || !edgeH || !edgeV || !studH || !studV)
        {
            return false;
        }

        // The edges stop short of the corners, where the corner plates sit.
        float inner = 108f * scale, outer = 242f * scale;
        // Edges are 62 pixels thick at scale 1, centred on the panel's border line.
        float thick = 62f * scale;
        // Pass 1 builds the top and right edges, and pass 0 the bottom and left, each with the
        // stud at its centre.
        foreach (float far in new[] { 1f, 0f })
        {
            Image horizontal = Image(parent, "FrameEdge", edgeH, Color.white, Vector2.zero, Vector2.zero);
            horizontal.type = UnityEngine.UI.Image.Type.Tiled;
            // A multiplier of 1/scale makes tiles follow the frame's scale: scale 0.5 gives
            // multiplier 2 and half-size tiles.
            horizontal.pixelsPerUnitMultiplier = 1f / scale;
            RectTransform h = horizontal.rectTransform;
            h.anchorMin = new Vector2(0f, far);
            h.anchorMax = new Vector2(1f, far);
            // A horizontal edge runs from outer in at each end. On a 1000-wide panel at scale 1,
            // that is x 242..758 and y ±31 around the edge.
            h.offsetMin = new Vector2(outer, -thick / 2f);
            h.offsetMax = new Vector2(-outer, thick / 2f);

            Image vertical = Image(parent, "FrameEdge", edgeV, Color.white, Vector2.zero, Vector2.zero);
            vertical.type = UnityEngine.UI.Image.Type.Tiled;
            vertical.pixelsPerUnitMultiplier = 1f / scale;
            RectTransform v = vertical.rectTransform;
            v.anchorMin = new Vector2(far, 0f);
            v.anchorMax = new Vector2(far, 1f);
            v.offsetMin = new Vector2(-thick / 2f, outer);
            v.offsetMax = new Vector2(thick / 2f, -outer);

            RectTransform studTop = Image(parent, "FrameStud", studH, Color.white,
                new Vector2(86f, 106f) * scale, Vector2.zero).rectTransform;
            // Studs sit at the middle of each edge. They are 86×106 on horizontal edges and 106×86
            // on vertical ones, times scale.
            studTop.anchorMin = studTop.anchorMax = new Vector2(0.5f, far);
            RectTransform studSide = Image(parent, "FrameStud", studV, Color.white,
                new Vector2(106f, 86f) * scale, Vector2.zero).rectTransform;
            studSide.anchorMin = studSide.anchorMax = new Vector2(far, 0.5f);
        }

        foreach (Vector2 anchor in new[] { new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(0f, 0f), new Vector2(1f, 0f) })
        {
            RectTransform plate = Image(parent, "FrameCorner", corner, Color.white,
                Vector2.one * 350f * scale, Vector2.zero).rectTransform;
            plate.anchorMax = plate.anchorMin = anchor;
            // With the top-left pivot and the mirroring below, one sprite serves all four corners.
            plate.pivot = new Vector2(0f, 1f);
            // At the top-left, at scale 1, the pivot sits at (-108, 108) from the corner. The 350
            // plate then spans x -108..242 and y 108..-242, ending where the edges start at 242.
            // The other corners mirror this through localScale.
            plate.anchoredPosition = new Vector2(
                anchor.x == 0f ? -inner : inner, anchor.y == 1f ? inner : -inner);
            plate.localScale = new Vector3(anchor.x == 0f ? 1 : -1, anchor.y == 1f ? 1 : -1, 1f);
        }
        return true;
    }

    // A fine grain tiled over a panel.
    internal static RawImage Grain(Transform parent, Color color, float inset)
    {
        RectTransform host = Stretch(Rect(parent, "Grain"), inset);
        RawImage grain = host.gameObject.AddComponent<RawImage>();
        grain.texture = AscensionArt.Grain;
        grain.color = color;
        grain.raycastTarget = false;
        host.gameObject.AddComponent<AscensionTile>();
        return grain;
    }

    internal static void Corners(Transform parent, Color color, float size, float inset)
    {
        // One sprite is rotated to each corner in turn: bottom-left 0°, top-left -90°, top-right
        // 180° and bottom-right 90°.
        foreach ((Vector2 anchor, float angle) in new[]
        {
            (new Vector2(0f, 0f), 0f), (new Vector2(0f, 1f), -90f),
            (new Vector2(1f, 1f), 180f), (new Vector2(1f, 0f), 90f)
        })
        {
            RectTransform corner = Image(parent, "Corner", AscensionArt.Corner,
                color, new Vector2(size, size), Vector2.zero).rectTransform;
            corner.anchorMin = corner.anchorMax = anchor;
            // The pivot at the sprite's bottom-left is placed inset in from its corner, so each
            // rotation turns the art into the panel.
            corner.pivot = Vector2.zero;
            corner.anchoredPosition = new Vector2(
                anchor.x == 0f ? inset : -inset, anchor.y == 0f ? inset : -inset);
            corner.localRotation = Quaternion.Euler(0f, 0f, angle);
        }
    }
}

// Drives every screen's per-frame update from the Hud.
[HarmonyPatch(typeof(Hud), "Update")]
internal static class AscensionHudTick
{
    /// <summary>
    /// As a postfix, every tick runs after the game's Hud update in each frame, in the order
    /// listed. The bar, experience bar and guild HUD also receive the Hud instance.
    /// </summary>
    [HarmonyPostfix]
    private static void Postfix(Hud __instance)
    {
        AscensionBar.Tick(__instance);
        AscensionArt.TickNight();
        AscensionButton.Tick();
        AscensionScreen.Tick();
        AscensionAudio.TickAmbience();
        AscensionScroll.Tick();
        AscensionTabs.Tick();
        AscensionExperienceBar.Tick(__instance);
        AscensionTree.Tick();
        AscensionGuildWindow.Tick();
        AscensionRequirementWindow.Tick();
        AscensionCompendium.Tick();
        AscensionGuildHud.Tick(__instance);
        AscensionGuildChat.Tick();
    }
}

// The page is torn down together with the Hud.
[HarmonyPatch(typeof(Hud), "OnDestroy")]
internal static class AscensionHudDestroy
{
    /// <summary>
    /// Runs before the Hud's own OnDestroy body.
    /// </summary>
    [HarmonyPrefix]
    private static void Prefix()
    {
        AscensionUI.Dispose();
    }
}

// While the page is open, Escape closes it instead of opening the game menu.
[HarmonyPatch(typeof(Menu), "Update")]
internal static class AscensionMenuEscape
{
    /// <summary>
    /// Returning false skips Menu.Update for that frame.
    /// </summary>
    [HarmonyPrefix]
    private static bool Prefix()
    {
        // Escape or the controller B button, while the page is open, cancels a pending screen
        // switch and closes every window. The menu's own update is then skipped.
        if (AscensionUI.IsOpen && (ZInput.GetKeyDown(KeyCode.Escape)
                || ZInput.GetButtonDown("JoyButtonB")))
        {
            AscensionScreen.CancelSwitch();
            AscensionTree.Close();
            AscensionGuildWindow.Close();
            AscensionCompendium.Close();
            AscensionRequirementWindow.Close();
            return false;
        }
        // Otherwise the menu updates only if the page is closed and no window closed during this
        // frame, so a press that already closed a window is not also handled by the menu.
        return !AscensionUI.IsOpen && !AscensionTree.ClosedThisFrame
            && !AscensionGuildWindow.ClosedThisFrame
            && !AscensionRequirementWindow.ClosedThisFrame
            && !AscensionCompendium.ClosedThisFrame;
    }
}
