/*
 * Builds and drives one floating hover card for the star map, held in static fields. Build creates
 * it once under the window and leaves it hidden. Show fills it for a star and ShowOrigin for the
 * tree origin; both end in Place, which puts it beside the anchor and starts a fade only when the
 * card was hidden. Tick, called from outside each frame, carries the fade and rise on. Hide
 * deactivates the card, and Clear drops the root so nothing works until Build runs again.
 */
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace VikingsAscension;

/// <summary>
/// Hover panel for the constellation, and nothing else. It is a child of the window
/// but NOT of the map: the map pans and zooms, the panel must stay put. It fades in
/// rather than snapping on.
/// </summary>
internal static class AscensionTreeTooltip
{
    /// <summary>
    /// Also used by Place to decide whether the panel fits to the right of its anchor.
    /// </summary>
    private const float Width = 340f;
    private const float FadeTime = 0.14f;
    /// <summary>
    /// Distance in window units below its resting spot at which the panel starts, rising into place
    /// as it fades in.
    /// </summary>
    private const float Drop = 8f;

    private static RectTransform _root;
    private static CanvasGroup _group;
    private static Image _band;              // tint + kind colour along the title band
    private static TMP_Text _name, _spent, _type, _effects, _note, _state, _hint;

    private static float _shown = -1f;       // Time.unscaledTime the current fade began, -1 if settled
    /// <summary>
    /// Resting position in window space; Animate offsets it downward by Drop while fading.
    /// </summary>
    private static Vector2 _target;

    internal static void Build(RectTransform window)
    {
        _root = AscensionKit.Rect(window, "Tooltip", new Vector2(Width, 0f), Vector2.zero);
        // A top pivot makes the panel grow downward from its placed point; Place switches x to 1
        // when it flips left.
        _root.pivot = new Vector2(0f, 1f);
        _group = _root.gameObject.AddComponent<CanvasGroup>();
        // The panel takes no pointer hits, so covering a star never counts as leaving it.
        _group.blocksRaycasts = false;
        AscensionKit.Plaque(_root, new Color(0.035f, 0.028f, 0.022f, 0.97f),
            AscensionArt.Gold, false);
        // A kind colour and tint run the full width under the title.
        RectTransform band = AscensionKit.Rect(_root, "Band");
        band.anchorMin = new Vector2(0f, 1f);
        band.anchorMax = Vector2.one;
        band.pivot = new Vector2(0.5f, 1f);
        band.offsetMin = new Vector2(3f, -54f);
        band.offsetMax = new Vector2(-3f, -3f);
        // Sets the band's draw order among the plaque's children: it draws above any at a lower
        // sibling index.
        band.SetSiblingIndex(3);
        _band = band.gameObject.AddComponent<Image>();
        _band.sprite = AscensionArt.Sheen;
        _band.raycastTarget = false;
        // The plaque's pieces and the band stay out of the column layout.
        foreach (Transform child in _root)
            child.gameObject.AddComponent<LayoutElement>().ignoreLayout = true;

        // The column and size fitter come after that loop, so only the text rows added below take
        // part in layout and set the panel's height.
        AscensionKit.Column(_root.gameObject, 16, 4f);
        _root.gameObject.AddComponent<ContentSizeFitter>().verticalFit =
            ContentSizeFitter.FitMode.PreferredSize;
        // Left-aligned: the name sits near the top, over the band.
        _name = AscensionKit.Text(_root, "Name", "", 22f, AscensionArt.Gold,
            TextAlignmentOptions.Left);
        _name.fontStyle = FontStyles.Bold;
        // Invested points are a child of the name text, so they share the title line instead of
        // taking a layout row.
        _spent = AscensionKit.Body(AscensionKit.Text(_name.transform, "Invested", "", 15f,
            AscensionArt.Grey, TextAlignmentOptions.MidlineRight));
        AscensionKit.Stretch(_spent.rectTransform, 0f);
        _type = AscensionKit.Body(AscensionKit.Text(_root, "Type", "", 14f, AscensionArt.Grey,
            TextAlignmentOptions.Left));
        AscensionKit.Divider(_root, 290f, AscensionArt.GoldDim);
        _effects = AscensionKit.Body(AscensionKit.Text(_root, "Effects", "", 17f,
            AscensionArt.Parchment, TextAlignmentOptions.Left));
        _effects.lineSpacing = 6f;
        // The stipulation of the foil nodes — the same wording the Ascension tab uses,
        // so the two spell a stipulation the same way.
        _note = AscensionKit.Body(AscensionKit.Text(_root, "Note", "", 14f, AscensionArt.Grey,
            TextAlignmentOptions.Left));
        _note.fontStyle = FontStyles.Italic;
        _state = AscensionKit.Body(AscensionKit.Text(_root, "State", "", 15f,
            AscensionArt.Parchment, TextAlignmentOptions.Left));
        _hint = AscensionKit.Body(AscensionKit.Text(_root, "Hint", "", 13f, AscensionArt.Grey,
            TextAlignmentOptions.Left));
        // Starts hidden, so the first Place counts as a fresh appearance.
        _root.gameObject.SetActive(false);
    }

    /// <summary>Shows the panel for a hovered star, anchored beside the screen it sits on.</summary>
    internal static void Show(RectTransform window, PassiveNode node,
        PassiveAllocation allocation, int cost)
    {
        RectTransform anchor = AscensionTreeGraph.RectOf(node);
        // Both are Unity object tests: after Clear, or with a missing or destroyed anchor, Show
        // does nothing.
        if (!_root || !anchor)
            return;
        // ShowOrigin hides the state and hint rows, so every star view must turn them back on.
        _state.gameObject.SetActive(true);
        _hint.gameObject.SetActive(true);
        // An eligible star is an attribute choice: the title, effects, notes and hints describe
        // the chosen attribute, or prompt for one when none is chosen.
        bool choice = PassiveAttributes.Eligible(node);
        PassiveAttribute attribute = allocation.Attribute(node);
        // A chosen attribute colours the title.
        _name.text = choice
            ? (attribute == PassiveAttribute.None
                ? AscensionKit.L("$va_attribute_choose")
                : AscensionArt.Colored(AscensionTree.AttributeColor(attribute),
                    AscensionKit.L("$va_attribute_" + PassiveAttributes.Effect(attribute))))
            : AscensionKit.L(node.Name);
        var effects = PassiveAttributes
            .Effects(node, allocation.ResultAttributes(), AscensionPlugin.Experience).ToList();
        // Only root stars show invested points: the exploration learned cost when
        // AscensionExplorationData.Owns reports this node's id, otherwise the class points of its
        // group with the "$va_group_" prefix removed.
        _spent.text = node.Root
            ? AscensionKit.L("$va_tooltip_invested",
                AscensionKit.L("$va_cost_many", (AscensionExplorationData.Owns(node.Id)
                        ? AscensionProgression.LearnedCost(TreeKind.Exploration)
                        : AscensionProgression.ClassPoints(node.Group.Replace("$va_group_", "")))
                    .ToString()))
            : "";
        // Checked in priority order, so a node flagged both keystone and major reads as keystone.
        string kind = node.Keystone ? "$va_keystone"
            : node.Root ? "$va_entry"
            : node.Major ? "$va_major"
            : node.Travel ? "$va_travel"
            : "$va_minor";
        Color tint = node.Keystone ? AscensionArt.Gold
            : node.Root ? AscensionArt.Parchment
            : node.Major ? AscensionArt.GoldDim : AscensionArt.Iron;
        // Band alpha by kind: keystone 0.32, root 0.14, major 0.30, any other 0.40 over Iron.
        _band.color = new Color(tint.r, tint.g, tint.b,
            node.Keystone ? 0.32f : node.Root ? 0.14f : node.Major ? 0.30f : 0.40f);
        _type.text = AscensionKit.L(node.Group) + "  ·  " + AscensionKit.L(kind) + "  ·  " +
                     AscensionKit.L(node.Cost == 1 ? "$va_cost_one" : "$va_cost_many",
                         node.Cost.ToString());
        // An attribute star with no choice lists its options; otherwise each effect becomes one
        // line with a gold bullet.
        _effects.text = (choice && attribute == PassiveAttribute.None)
            ? AscensionKit.L("$va_attribute_options")
            : string.Join("\n", effects.Select(effect => AscensionArt.Colored(
                AscensionArt.Gold, "•") + " " + AscensionKit.Effect(effect.Key, effect.Value)));
        // Effects already cover a subsystem's own scaling level (see Effects). The Note
        // covers the vanilla interactions that are not modifiers on our half: food Eitr,
        // and a summon's stamina and skeleton-only gating.
        var notes = new List<string>();
        if (!string.IsNullOrEmpty(node.Description)) notes.Add(AscensionKit.L(node.Description));
        if (effects.Any(effect => effect.Key == "maxEitr"))
            notes.Add(AscensionKit.L("$va_note_eitr_food"));
        if (effects.Any(effect => effect.Key == "bloodDamage"))
            notes.Add(AscensionKit.L("$va_note_summons"));
        if (choice) notes.Add(AscensionKit.L("$va_attribute_note"));
        _note.text = string.Join("\n", notes);
        // The note row is hidden when no note applies, so the layout leaves no empty gap.
        _note.gameObject.SetActive(_note.text.Length > 0);
        // Pending and Learned states have fixed text. Any other state reports a blocking reason
        // or, failing the three checks below, just the cost.
        switch (allocation.State(node))
        {
            case PassiveState.Pending:
                _state.text = AscensionArt.Colored(AscensionArt.Pending,
                    AscensionKit.L("$va_state_pending"));
                _hint.text = AscensionKit.L(choice
                    ? "$va_attribute_pending_hint" : "$va_hint_unmark");
                break;
            case PassiveState.Learned:
                _state.text = AscensionArt.Colored(AscensionArt.Gold,
                    AscensionKit.L("$va_state_learned"));
                _hint.text = (choice ? AscensionKit.L("$va_attribute_change_hint") + "\n" : "") +
                    RefundHint(node, allocation);   // explains a refund rather than implying one
                break;
            default:
                // Connection, Class and Points blocks take the warning colour and any other block
                // the pending colour. A Class block below the class limit names the primary class
                // as the affinity needed; at the limit it states the limit number. A Points block
                // shows both the cost and the points remaining.
                PassiveBlock block = allocation.Block(node);
                // Class stars read as a threshold and choices read as local legality,
                // rather than collapsing both into the terse "path".
                _state.text = AscensionArt.Colored(block == PassiveBlock.Connection ||
                    block == PassiveBlock.Class || block == PassiveBlock.Points
                        ? AscensionArt.Refund : AscensionArt.Pending,
                    block == PassiveBlock.Connection ? AscensionKit.L("$va_state_path")
                    : block == PassiveBlock.Class
                        ? AscensionKit.L(allocation.ActiveClasses.Count <
                            AscensionPlugin.Experience.MaxClasses
                                ? "$va_state_affinity" : "$va_state_class",
                            allocation.ActiveClasses.Count <
                                AscensionPlugin.Experience.MaxClasses
                                    ? AscensionKit.L("$va_group_" + AscensionTree.PrimaryClass)
                                    : AscensionPlugin.Experience.MaxClasses.ToString())
                    : block == PassiveBlock.Points
                        ? AscensionKit.L("$va_state_short", cost.ToString(),
                            allocation.Remaining.ToString())
                    : AscensionKit.L("$va_state_cost", cost.ToString()));
                // Every state other than Pending and Learned gets the same learn hint, blocked or
                // not.
                _hint.text = AscensionKit.L("$va_hint_learn");
                break;
        }
        Place(window, anchor);
    }

    /// <summary>Says what refunding this star and the stars that hang on it would cost,
    /// with the item and amount.</summary>
    private static string RefundHint(PassiveNode node, PassiveAllocation allocation)
    {
        // Count - 1 below is reported as the number of further stars, and Count > 1 selects the
        // plural wording.
        System.Collections.Generic.List<string> subtree = allocation.LearnedSubtree(node);
        // When the progression rules forbid the refund, the block message returns before any price
        // is worked out.
        if (!AscensionProgression.CanRefund(AscensionTree.Kind, subtree))
            return AscensionArt.Colored(AscensionArt.Refund,
                AscensionKit.L("$va_primary_refund_block"));
        int cost = allocation.Cost(subtree);
        int price = AscensionRespec.Price(AscensionTree.Kind, cost);
        ItemDrop item = AscensionRespec.Item;
        // A price of 0 reads as free; otherwise it is the amount times the item name, or, when no
        // respec item resolves, the invalid text naming the configured value.
        string priceText = price == 0 ? AscensionKit.L("$va_respec_free")
            : item ? price + " × " + AscensionKit.L(item.m_itemData.m_shared.m_name)
            : AscensionKit.L("$va_respec_invalid", AscensionPlugin.RespecItem.Value);
        // Example: a star with two learned dependents gives Count 3, the plural message and "2" as
        // the count.
        string line = AscensionKit.L(subtree.Count > 1
                ? "$va_hint_refund_many" : "$va_hint_refund",
            priceText, (subtree.Count - 1).ToString());
        RespecBlock block = AscensionRespec.Block(price);
        // A refund the player cannot pay for is shown in the warning colour.
        if (block == RespecBlock.Item || block == RespecBlock.Amount)
            return AscensionArt.Colored(AscensionArt.Refund, line);
        // An affordable refund shows the confirmation wording with its price only once
        // AscensionTree.RefundArmed returns true for this star.
        if (!AscensionTree.RefundArmed(node))
            return line;
        return AscensionArt.Colored(AscensionArt.Refund,
            AscensionKit.L("$va_hint_refund_confirm", priceText));
    }

    /// <summary>Shows the panel for the tree's origin: its story and, on a class tree,
    /// the class limit and the points invested so far.</summary>
    internal static void ShowOrigin(RectTransform window, RectTransform anchor)
    {
        if (!_root || !anchor) return;
        // Exploration and class trees get different origin text; only class trees add limits and
        // point totals.
        bool exploring = AscensionTree.Kind == TreeKind.Exploration;
        _band.color = new Color(AscensionArt.Gold.r, AscensionArt.Gold.g, AscensionArt.Gold.b,
            0.20f);
        _spent.text = "";
        if (exploring)
        {
            _name.text = AscensionKit.L("$va_x_origin_title");
            _type.text = AscensionKit.L("$va_x_origin_subtitle");
            _effects.text = AscensionKit.L("$va_x_origin_story", "2");
            _note.text = AscensionKit.L("$va_x_origin_note");
        }
        else
        {
            _name.text = AscensionKit.L("$va_origin_title");
            _type.text = AscensionKit.L("$va_affinity_limit",
                AscensionPlugin.Experience.MaxClasses.ToString()) + "\n" +
                AscensionKit.L("$va_primary_class", AscensionTree.PrimaryName);
            _effects.text = AscensionKit.L("$va_origin_story");
            // An empty primary class skips its points line; the attribute totals below are listed
            // either way.
            string primary = AscensionProgression.PrimaryClass;
            if (primary.Length > 0)
                _effects.text += "\n\n" + AscensionArt.Colored(AscensionArt.Gold,
                    AscensionRequirements.Name(primary) + ": " +
                    AscensionProgression.ClassPoints(primary) + " " +
                    AscensionKit.L("$va_item_points"));
            // One line per attribute option, in that attribute's colour, with its requirement
            // points.
            foreach (PassiveAttribute option in PassiveAttributes.Options)
            {
                string effect = PassiveAttributes.Effect(option);
                _effects.text += "\n" + AscensionArt.Colored(AscensionTree.AttributeColor(option),
                    AscensionRequirements.Name(effect) + ": " +
                    AscensionKit.Number(AscensionProgression.RequirementPoints(effect)));
            }
            _note.text = AscensionKit.L("$va_affinity_lore");
        }
        // The origin card always shows its note, even on the exploration tree, and never the state
        // or hint rows.
        _note.gameObject.SetActive(true);
        _state.gameObject.SetActive(false);
        _hint.gameObject.SetActive(false);
        Place(window, anchor);
    }

    private static void Place(RectTransform window, RectTransform anchor)
    {
        // Anchored to the seat, so it never covers what it refers to — and so a panned or
        // zoomed map pulls it along. Flips to the left when there is no room on the right.
        bool fresh = !_root.gameObject.activeSelf;
        _root.gameObject.SetActive(true);
        _root.SetAsLastSibling();
        // Forces layout now, so the height read below reflects the new text in this frame.
        LayoutRebuilder.ForceRebuildLayoutImmediate(_root);
        Vector3 local = window.InverseTransformPoint(anchor.position);
        // Half the anchor's width, converted into window units, plus 16. Example: a 40-unit seal
        // at lossy scale 2 in a window at scale 1 gives 20 × 2 / 1 + 16 = 56.
        float gap = anchor.rect.width / 2f * anchor.lossyScale.x /
                    Mathf.Max(0.0001f, window.lossyScale.x) + 16f;
        float height = _root.rect.height;
        // Flips left when the panel's right edge would come within 20 units of the window's right
        // edge.
        bool left = local.x + gap + Width > window.rect.xMax - 20f;
        _root.pivot = new Vector2(left ? 1f : 0f, 1f);
        // The top edge sits 40 above the anchor, clamped 20 units inside the window's top and
        // bottom; with the pivot at the top, the lower bound adds the panel height.
        float y = Mathf.Clamp(local.y + 40f, window.rect.yMin + 20f + height,
            window.rect.yMax - 20f);
        _target = new Vector2(left ? local.x - gap : local.x + gap, y);
        // Only a fresh appearance restarts the fade — sliding between seals keeps it shown.
        if (fresh) _shown = Time.unscaledTime;
        Animate();
    }

    private static void Animate()
    {
        if (!_root) return;
        // t runs from 0 to 1 over FadeTime in unscaled time, so the fade also runs while game time
        // is slowed or paused; a settled panel is drawn fully shown.
        float t = _shown < 0f ? 1f : Mathf.Clamp01((Time.unscaledTime - _shown) / FadeTime);
        // Ease-out curve: at t = 0.5, alpha is 0.75 and the panel sits 8 × 0.25 = 2 units below
        // its spot.
        float ease = 1f - (1f - t) * (1f - t);
        if (_group) _group.alpha = ease;
        _root.anchoredPosition = _target + new Vector2(0f, -Drop * (1f - ease));
        // Once marked settled, Tick stops calling Animate until the next fresh appearance.
        if (t >= 1f) _shown = -1f;
    }

    /// <summary>Called by the apply pass, which already owns a frame on the map — the
    /// tooltip has no Update of its own.</summary>
    internal static void Tick()
    {
        // Runs only while a fade is in progress and the panel is visible.
        if (_shown >= 0f && _root && _root.gameObject.activeSelf)
            Animate();
    }

    internal static void Hide()
    {
        // _shown is left as it is; the next Place sees the panel inactive and restarts the fade
        // anyway.
        if (_root) _root.gameObject.SetActive(false);
    }

    /// <summary>Clears static references to Unity objects that are destroyed with the window.</summary>
    internal static void Clear()
    {
        // With _root null, Show, ShowOrigin, Tick and Hide all return early until Build runs
        // again.
        _root = null;
        _group = null;
        _shown = -1f;
    }
}
