/*
 * Runs a single, static skill-tree window. Open builds the UI once for the requested tree kind
 * through Build and its Build* helpers. It then creates a PassiveAllocation that holds the pending
 * picks on top of the learned set. Node clicks, hovers and button callbacks change that allocation
 * or call the progression and respec helpers. Most of those paths end in Refresh, which rewrites
 * the labels, the graph paint and the tooltip from the allocation. Tick, while the window is open,
 * expires armed confirmations, animates the graph and flashes the points counter. An attribute
 * overlay sits above everything and blocks hovers and clicks while it is shown; Close dismisses it
 * first, and Dispose clears all state so the next Open builds again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using BepInEx.Configuration;
using UnityEngine.EventSystems;

namespace VikingsAscension;

internal static class AscensionTree
{
    /// <summary>
    /// The tree currently shown. Open sets it before Build runs. Build copies it into _built, so a
    /// later Open for the other kind disposes and rebuilds the UI.
    /// </summary>
    internal static TreeKind Kind { get; private set; } = TreeKind.Combat;
    internal const int CanvasOrder = 605;
    private const float CardWidth = 400f;
    /// <summary>
    /// Cap on the text area that BonusHeight allows for the bonus list. Longer lists scroll inside
    /// the card's masked viewport instead of making the card taller.
    /// </summary>
    private const float MaxBonusContent = 420f;
    /// <summary>
    /// Fixed expanded height of the respec card. BuildRespec passes it to Collapsible as a constant
    /// height function.
    /// </summary>
    private const float RespecHeight = 284f;
    /// <summary>
    /// Height of a collapsible card's header strip. It is also the height of a folded card and the
    /// top inset of the card's body.
    /// </summary>
    private const float CollapsedHeight = 54f;

    static GameObject? _root;
    static RectTransform? _window;
    static RectTransform? _xpFill;
    static Image? _xpRing;
    static TMP_Text? _level, _levelLine, _xpText, _points, _changes, _totals, _learned;
    static AscensionButton? _confirm, _cancel, _respec;
    static RectTransform? _bonusCard;
    static RectTransform? _bonusBody;
    static Image? _respecIcon;
    static TMP_Text? _respecCost, _respecOwned;
    /// <summary>
    /// Pending picks for the open tree. Open creates a fresh one each time and Dispose nulls it, so
    /// most handlers return early when it is null.
    /// </summary>
    static PassiveAllocation? _allocation;
    /// <summary>
    /// Node under the pointer. It decides the preview path, and Refresh shows the tooltip again for
    /// it.
    /// </summary>
    static PassiveNode? _hover;
    /// <summary>
    /// Kind the current UI was built for, compared in Open to decide whether the window must be
    /// rebuilt.
    /// </summary>
    static TreeKind _built;

    /// <summary>
    /// Unscaled time until which a second press of the reset button executes; 0 means not armed.
    /// For example, a press at t=10 arms until 14, a press at 12 executes, and a press at 15 would
    /// arm again.
    /// </summary>
    static float _respecArmed;

    /// <summary>
    /// Tint for an attribute's choice button. Every attribute other than Resistance and Strength,
    /// None included, falls through to the blue default.
    /// </summary>
    internal static Color AttributeColor(PassiveAttribute attribute) => attribute switch
    {
        PassiveAttribute.Resistance => new Color(.40f, .85f, .50f),
        PassiveAttribute.Strength => new Color(.90f, .40f, .35f),
        _ => new Color(.40f, .65f, 1f)
    };

    static RectTransform? _attributeOverlay;
    static RectTransform? _attributeCard;
    static TMP_Text? _attributeInfo, _attributePrice;
    static AscensionButton? _attributeConfirm;
    /// <summary>
    /// One button per entry of PassiveAttributes.Options, keyed by attribute. BuildAttributes fills
    /// it, RefreshAttributes relabels the buttons, and Dispose empties it.
    /// </summary>
    static readonly Dictionary<PassiveAttribute, AscensionButton> _attributeButtons = new();
    /// <summary>
    /// Node ids still waiting for an attribute while the overlay is open. SelectAttribute removes
    /// each id once it is assigned or no longer applies.
    /// </summary>
    static readonly List<string> _attributeTargets = new();
    /// <summary>
    /// Non-null only when the overlay edits an already learned node. This respec mode shows a
    /// price, underlines the selection and needs the confirm button. Null means attributes are
    /// being assigned to pending nodes.
    /// </summary>
    static PassiveNode? _attributeNode;
    static PassiveAttribute _attributeSelected = PassiveAttribute.None;

    /// <summary>
    /// Builds the hidden attribute overlay as a child of _window, so it can only run after Build
    /// has set the window. Build calls it last, after the tooltip.
    /// </summary>
    static void BuildAttributes()
    {
        _attributeOverlay = AscensionKit.Stretch(AscensionKit.Rect(_window, "AttributeChoice"));
        // The backdrop is a raycast target, so it catches pointer events meant for the tree and
        // cards underneath while the overlay is shown.
        AscensionKit.Fill(_attributeOverlay, "Backdrop", null, new(0f, 0f, 0f, .80f)).raycastTarget = true;
        var card = AscensionKit.Rect(_attributeOverlay, "Choices", new(500f, 264f));
        _attributeCard = card;
        AscensionKit.Plaque(card, new(.035f, .028f, .022f, 1f), AscensionArt.Gold);
        var content = AscensionKit.Stretch(AscensionKit.Rect(card, "Content"), 22f);
        AscensionKit.Column(content.gameObject, spacing: 12f);
        AscensionKit.Layout(AscensionKit.Text(content, "Title", L("$va_attribute_choose"), 22, AscensionArt.Gold, TextAlignmentOptions.Center), 28f);
        var row = AscensionKit.Rect(content, "Attributes");
        AscensionKit.Layout(row, 42f);
        AscensionKit.Row(row.gameObject, 10f);
        foreach (var attribute in PassiveAttributes.Options)
        {
            // Created with an empty label. RefreshAttributes writes the localized name each time
            // the overlay is shown.
            var button = AscensionButton.Create(row, "", 144f, 40f, () => SelectAttribute(attribute), AttributeColor(attribute));
            button.Label.fontSize = 16f;
            button.Label.characterSpacing = 1f;
            _attributeButtons[attribute] = button;
        }
        _attributeInfo = AscensionKit.Body(AscensionKit.Text(content, "Info", "", 15, AscensionArt.Parchment, TextAlignmentOptions.Center));
        AscensionKit.Layout(_attributeInfo, 66f);
        _attributePrice = AscensionKit.Body(AscensionKit.Text(content, "Price", "", 15, AscensionArt.Parchment, TextAlignmentOptions.Center));
        AscensionKit.Layout(_attributePrice, 22f);
        var buttons = AscensionKit.Rect(content, "Buttons");
        AscensionKit.Layout(buttons, 36f);
        AscensionKit.Row(buttons.gameObject, 12f);
        // The confirm button is only made visible in respec mode. The cancel button calls
        // HideAttributes, which discards the targets and leaves the allocation as it is.
        _attributeConfirm = AscensionButton.Create(buttons, L("$va_confirm"), 170f, 36f, ConfirmAttribute);
        AscensionButton.Create(buttons, L("$va_cancel"), 170f, 36f, HideAttributes, AscensionArt.GoldDim);
        _attributeOverlay.gameObject.SetActive(false);
    }

    /// <summary>
    /// Opens the overlay for the given ids. A learned node puts it into respec mode for that node;
    /// null means the ids are pending nodes awaiting their first attribute. The ids are copied, and
    /// SetAsLastSibling draws the overlay above every sibling.
    /// </summary>
    static void ShowAttributes(IEnumerable<string> ids, PassiveNode? learned)
    {
        _attributeTargets.Clear();
        _attributeTargets.AddRange(ids);
        _attributeNode = learned;
        _attributeSelected = PassiveAttribute.None;
        _attributeOverlay!.transform.SetAsLastSibling();
        _attributeOverlay.gameObject.SetActive(true);
        // Enter ignores hovers while the overlay is open, so a tooltip left visible would not
        // update.
        AscensionTreeTooltip.Hide();
        RefreshAttributes();
    }

    /// <summary>
    /// Works even when the overlay is missing or destroyed. Unity's implicit bool test skips
    /// SetActive in that case, and the target list, node and selection are reset either way.
    /// </summary>
    static void HideAttributes()
    {
        if (_attributeOverlay) _attributeOverlay.gameObject.SetActive(false);
        _attributeTargets.Clear();
        _attributeNode = null;
        _attributeSelected = PassiveAttribute.None;
    }

    /// <summary>
    /// Unity's bool conversion treats a destroyed overlay as false, and Dispose nulls the field, so
    /// this reads false once the UI is gone.
    /// </summary>
    static bool AttributesOpen => _attributeOverlay && _attributeOverlay!.gameObject.activeSelf;

    /// <summary>
    /// Rewrites every overlay element from the current state. If there is no allocation or nothing
    /// left to assign, it closes the overlay instead.
    /// </summary>
    static void RefreshAttributes()
    {
        if (_allocation == null || _attributeTargets.Count == 0) { HideAttributes(); return; }
        bool respec = _attributeNode != null;
        // The respec card is taller, 296 instead of 264, to make room for the price line.
        _attributeCard!.sizeDelta = new(500f, respec ? 296f : 264f);
        // One line per option, each filled with that attribute's value computed from the
        // experience settings.
        _attributeInfo!.text = string.Join("\n", PassiveAttributes.Options.Select(a =>
            L("$va_attribute_description_" + PassiveAttributes.Effect(a), AscensionKit.Number(PassiveAttributes.Value(AscensionPlugin.Experience, a)))));
        foreach (var entry in _attributeButtons)
        {
            var labelKey = PassiveAttributes.Effect(entry.Key);
            entry.Value.SetText(L("$va_attribute_" + labelKey));
            // The underline marks the pending choice only in respec mode. In assignment mode a
            // click applies the attribute at once, so no selection is kept.
            entry.Value.Label.fontStyle = FontStyles.Bold | (respec && _attributeSelected == entry.Key ? FontStyles.Underline : FontStyles.Normal);
            // In assignment mode every button is enabled. In respec mode progression decides, for
            // each attribute, whether the learned node may change to it.
            entry.Value.Interactable = !respec || AscensionProgression.CanChangeAttribute(_attributeNode!.Id, entry.Key);
        }
        // Priced only in respec mode. A price of 0 shows the free text instead of an item count.
        int price = respec ? AscensionRespec.Price(TreeKind.Combat, _attributeNode!.Cost) : 0;
        var item = AscensionRespec.Item;
        _attributePrice!.gameObject.SetActive(respec);
        // Three cases for the price text: free, "count × item name", or the invalid-item message
        // quoting the configured item value.
        _attributePrice.text = !respec ? "" : price == 0 ? L("$va_respec_free")
            : item ? price + " × " + L(item!.m_itemData.m_shared.m_name)
            : L("$va_respec_invalid", AscensionPlugin.RespecItem.Value);
        _attributeConfirm!.gameObject.SetActive(respec);
        // Stays disabled until a button is clicked, because _attributeSelected starts as None. It
        // also needs progression to allow the change and Block to report None for the price.
        _attributeConfirm.Interactable = respec && AscensionProgression.CanChangeAttribute(_attributeNode!.Id, _attributeSelected) && AscensionRespec.Block(price) == RespecBlock.None;
    }

    /// <summary>
    /// In respec mode the click only stores the choice for ConfirmAttribute. In assignment mode the
    /// attribute goes to each target in order. Ids that are missing from the tree or no longer
    /// pending are dropped, and the first refused ChooseAttribute stops the loop. For example, with
    /// targets [a, b, c] and a refusal on b, a is removed while b and c stay open in the overlay.
    /// </summary>
    static void SelectAttribute(PassiveAttribute attribute)
    {
        if (_allocation == null) return;
        if (_attributeNode != null)
        {
            _attributeSelected = attribute;
            RefreshAttributes();
            return;
        }
        // Iterates over a copy, because the loop removes entries from _attributeTargets.
        foreach (var id in _attributeTargets.ToList())
        {
            var candidate = AscensionPlugin.Tree.Nodes.Find(node => node.Id == id);
            if (candidate == null || !_allocation.Pending.Contains(id)) { _attributeTargets.Remove(id); continue; }
            if (!_allocation.ChooseAttribute(candidate, attribute)) break;
            _attributeTargets.Remove(id);
        }
        AscensionAudio.Play("SkillNode_Select");
        // The window refreshes before the overlay decides whether to close or redraw for the ids
        // that remain.
        Refresh();
        if (_attributeTargets.Count == 0) HideAttributes();
        else RefreshAttributes();
    }

    static void ConfirmAttribute()
    {
        // On failure, or when no learned node is set, it flashes the points counter and keeps the
        // overlay open with refreshed state. On success it closes the overlay and redraws the
        // window.
        if (_attributeNode == null || !AscensionRespec.ChangeAttribute(_attributeNode, _attributeSelected)) { Flash(); RefreshAttributes(); return; }
        HideAttributes();
        Refresh();
    }

    /// <summary>
    /// A stored primary class always wins. Otherwise, on the Combat tree with pending picks, it
    /// previews the class of the first pending node's group. In every other case it is empty.
    /// Example: no stored class and pending [n1, n2] gives ClassKey of n1's group.
    /// </summary>
    internal static string PrimaryClass => AscensionProgression.PrimaryClass.Length > 0 ? AscensionProgression.PrimaryClass :
        Kind == TreeKind.Combat && _allocation is { Pending.Count: > 0 }
        ? AscensionRules.ClassKey(AscensionPlugin.Tree.Nodes.Find(node => node.Id == _allocation.Pending[0]).Group)
        : "";
    /// <summary>
    /// Three texts: none, the stored class name, or the pending format wrapped around the previewed
    /// name. The pending format is used only when the class came from a pending pick.
    /// </summary>
    internal static string PrimaryName => PrimaryClass.Length == 0 ? L("$va_primary_none")
        : AscensionProgression.PrimaryClass.Length > 0 ? L("$va_group_" + PrimaryClass)
        : L("$va_primary_pending", L("$va_group_" + PrimaryClass));

    /// <summary>
    /// Passes PrimaryClass, so a class previewed from the first pending pick is taken into account
    /// as well as a stored one.
    /// </summary>
    internal static bool AllowsClasses(ICollection<string> classes)
        => AscensionRules.AllowsClasses(AscensionPlugin.Experience, classes, PrimaryClass);
    /// <summary>
    /// The window counts as open only when its root is active and the screen is not closing. A null
    /// _screen does not block it, because null compared with true is false.
    /// </summary>
    internal static bool IsOpen => _root is { activeSelf: true } && _screen?.Closing != true;
    /// <summary>
    /// True only during the frame in which Close got past its early returns and recorded
    /// Time.frameCount.
    /// </summary>
    internal static bool ClosedThisFrame => _closedFrame == Time.frameCount;

    private static string L(string key, params string[] words) => AscensionKit.L(key, words);
    private static Color Alpha(Color color, float alpha) => new Color(color.r, color.g, color.b, alpha);

    // ---- respec -------------------------------------------------------------

    static void Respec()
    {
        // A press outside the armed window checks Block first: a blocked reset flashes and does
        // not arm. Otherwise it arms for 4 unscaled seconds and redraws so the button shows its
        // confirm text.
        if (Time.unscaledTime > _respecArmed)
        {
            if (AscensionRespec.Block(Kind) != RespecBlock.None) { Flash(); return; }
            _respecArmed = Time.unscaledTime + 4f;
            Refresh();
            return;
        }
        // Disarming happens before Execute, so a failed reset needs two fresh presses. Pending
        // picks are dropped whether or not Execute succeeds.
        _respecArmed = 0f;
        _allocation?.Clear();
        if (!AscensionRespec.Execute(Kind)) Flash();
        Refresh();
    }

    /// <summary>
    /// The price text picks the first matching case: free reset, nothing to reset (full price 0), a
    /// configured item that cannot be found (shown in the Refund colour), or "count × item name".
    /// </summary>
    static void RefreshRespec()
    {
        var item = AscensionRespec.Item;
        int full = AscensionRespec.FullPrice(Kind);
        _respecIcon!.sprite = item ? item!.m_itemData.GetIcon() : null;
        // The icon is opaque when an item exists or the price is 0. In any other case it is fully
        // transparent, so only the empty socket shows.
        _respecIcon.color = item || full == 0 ? Color.white : new(0, 0, 0, 0);
        if (AscensionRespec.IsFree(Kind))
            _respecCost!.text = L("$va_respec_free");
        else if (full == 0)
            _respecCost!.text = L("$va_respec_nothing");
        else if (!item)
            _respecCost!.text = "<color=" + AscensionArt.Hex(AscensionArt.Refund) + ">" + L("$va_respec_invalid", AscensionPlugin.RespecItem.Value) + "</color>";
        else
            _respecCost!.text = full + " × " + L(item!.m_itemData.m_shared.m_name);
        int owned = item ? AscensionRespec.Owned(item) : 0;
        // The owned line is blank when there is nothing to pay or no item. Otherwise it uses the
        // Pending colour when the player holds enough and the Refund colour when not. Example:
        // full 3 and owned 2 gives a Refund-coloured line.
        _respecOwned!.text = full == 0 || !item ? ""
            : "<color=" + AscensionArt.Hex(owned >= full ? AscensionArt.Pending : AscensionArt.Refund) + ">"
              + L("$va_respec_owned", owned.ToString()) + "</color>";
        var block = AscensionRespec.Block(Kind);
        // The confirm text shows only while armed and not blocked. Any block disables the button,
        // and a Nothing block replaces the label.
        bool confirm = Time.unscaledTime <= _respecArmed && block == RespecBlock.None;
        _respec!.Interactable = block == RespecBlock.None;
        _respec.SetText(confirm ? L("$va_respec_confirm") : block == RespecBlock.Nothing ? L("$va_respec_nothing") : L("$va_respec_button"));
    }

    // ---- lifecycle ----------------------------------------------------------

    internal static void Toggle(TreeKind kind)
    {
        // Toggling the kind that is already open closes it. Toggling the other kind switches to
        // that tree.
        if (IsOpen && Kind == kind) Close(); else Open(kind);
    }

    internal static void Open() => Open(Kind);
    internal static void Open(TreeKind kind)
    {
        var player = Player.m_localPlayer;
        // Refuses to open while the mod is disabled, without a local player, or while the player
        // is dead.
        if (!AscensionPlugin.Enabled.Value || !player || player.IsDead()) return;
        // When DeferOpen returns true, it takes a callback that repeats Open with the same kind,
        // and this call stops.
        if (AscensionScreen.DeferOpen(() => Open(kind))) return;
        AscensionCompendium.Close();
        AscensionGuildWindow.Close();
        AscensionRequirementWindow.Close();
        // The built UI is tied to one kind (graph, titles, respec texts), so a kind switch
        // disposes it before Build.
        if (_root != null && _built != kind) Dispose();
        Kind = kind;
        if (_root == null) Build();
        // Build leaves _root null when AscensionScreen.Create returns null.
        if (_root == null) return;
        if (InventoryGui.IsVisible()) InventoryGui.instance.Hide();
        var nodes = AscensionPlugin.Trees(Kind).Nodes;
        var learned = AscensionProgression.Learned(Kind);
        Func<int> available = () => AscensionProgression.AvailablePoints(Kind);
        // The Exploration tree ignores class rules. The Combat tree checks them through
        // AllowsClasses, which includes a previewed primary class.
        Func<ICollection<string>, bool> allowed = classes => Kind == TreeKind.Exploration || AllowsClasses(classes);
        Func<string> primary = () => AscensionProgression.PrimaryClass;
        // Stored attributes are passed only for the Combat tree; Exploration gets null.
        _allocation = new(nodes, learned, available, allowed, primary, Kind == TreeKind.Combat ? AscensionProgression.Attributes : null);
        _hover = null;
        Preview.Clear();
        _root.transform.SetAsLastSibling();
        _root.SetActive(true);
        _screen!.Show();
        // Fit and ForceUpdateCanvases run before Recenter, so the viewport layout is already
        // computed when the view centres.
        Fit();
        Canvas.ForceUpdateCanvases();
        _view!.Recenter();
        Refresh();
        // Frees and shows the cursor so the tree can be clicked and dragged.
        ZCursor.LockState = CursorLockMode.None;
        ZCursor.Show();
    }

    internal static void Close()
    {
        // Closing with the overlay open only dismisses the overlay and leaves the window open.
        if (AttributesOpen) { HideAttributes(); return; }
        if (!IsOpen) return;
        // Recorded for ClosedThisFrame.
        _closedFrame = Time.frameCount;
        _allocation?.Clear(); // drop unspent pending points
        _hover = null;
        Preview.Clear();
        AscensionTreeTooltip.Hide();
        _screen!.Hide();
        AscensionBar.Refresh();
    }

    static void Confirm()
    {
        // Commits the pending picks for the current kind. A failure or a missing allocation
        // flashes the points counter; success plays the invest sound. It redraws in either case.
        bool ok = _allocation != null && AscensionProgression.Commit(Kind, _allocation);
        if (!ok) Flash();
        else AscensionAudio.Play("SkillNode_Invest");
        Refresh();
    }

    static void Cancel()
    {
        // Dismisses any open overlay and drops every pending pick, leaving learned nodes as they
        // are.
        HideAttributes();
        _allocation?.Clear();
        Refresh();
    }

    static float _flashUntil;

    /// <summary>
    /// Tick makes the points counter blink between its colour and the Refund colour for 0.7
    /// unscaled seconds.
    /// </summary>
    static void Flash() => _flashUntil = Time.unscaledTime + 0.7f;

    // ---- interaction --------------------------------------------------------

    internal static void Enter(PassiveNode node)
    {
        // Hovers are ignored while the overlay is open.
        if (AttributesOpen) return;
        _hover = node;
        UpdatePreview();
        AscensionTreeGraph.Paint(_allocation!, Preview, _hover);
        // The tooltip is given the cost of the preview path, which is the points needed to reach
        // the hovered node.
        AscensionTreeTooltip.Show(_window!, node, _allocation!, _allocation!.Cost(Preview));
    }

    internal static void Exit(PassiveNode node)
    {
        // Clears state only when leaving the node that is currently hovered. An Exit from an old
        // node that arrives after a new node's Enter leaves the new hover intact.
        if (!ReferenceEquals(_hover, node)) return;
        _hover = null;
        Preview.Clear();
        AscensionTreeGraph.Paint(_allocation!, Preview, null);
        AscensionTreeTooltip.Hide();
    }

    internal static void EnterOrigin(RectTransform anchor)
    {
        // The origin tooltip shows only while no node is hovered, so it never replaces a node
        // tooltip.
        if (_hover == null) AscensionTreeTooltip.ShowOrigin(_window!, anchor);
    }

    internal static void ExitOrigin()
    {
        if (_hover == null) AscensionTreeTooltip.Hide();
    }

    internal static void Click(PassiveNode node, bool right)
    {
        // Left click on an eligible node that is already active opens the overlay: respec mode for
        // a learned node, assignment mode for a pending one. Right click on a learned node refunds
        // it. Right click, or a left click on a pending node, removes the node. Any other left
        // click allocates the node.
        if (_allocation == null || AttributesOpen) return;
        if (!right && PassiveAttributes.Eligible(node) && _allocation.Active(node.Id))
        {
            ShowAttributes(new[] { node.Id }, _allocation.State(node) == PassiveState.Learned ? node : null);
            return;
        }
        if (right && _allocation.State(node) == PassiveState.Learned) { Refund(node); return; }
        bool changed;
        if (right || _allocation.State(node) == PassiveState.Pending)
            changed = _allocation.Remove(node);
        else
        {
            changed = _allocation.Allocate(node);
            // A refused allocation flashes only when the node was not already active.
            if (!changed && !_allocation.Active(node.Id)) Flash();
        }
        if (!changed) return;
        AscensionAudio.Play("SkillNode_Select");
        Refresh();
        // After a left-click change, every eligible pending node still lacking an attribute is
        // gathered across the whole tree, so one overlay covers them all. A right-click removal
        // never opens the overlay.
        var pending = AscensionPlugin.Trees(Kind).Nodes
            .Where(candidate => PassiveAttributes.Eligible(candidate) && _allocation.Pending.Contains(candidate.Id) && _allocation.Attribute(candidate) == PassiveAttribute.None)
            .Select(candidate => candidate.Id).ToList();
        if (!right && pending.Count > 0) ShowAttributes(pending, null);
    }

    // First right-click on a learned node arms the refund, the second confirms it.
    static string _refundNode = "";
    static float _refundArmed;
    /// <summary>
    /// True only for the same node within its 4-second window. A right click on another learned
    /// node re-arms the refund for that node.
    /// </summary>
    internal static bool RefundArmed(PassiveNode node) => _refundNode == node.Id && Time.unscaledTime <= _refundArmed;

    static void Refund(PassiveNode node)
    {
        // The refund covers the learned subtree below the node, priced by its point cost. For
        // example, a subtree costing 5 points is priced with Price(Kind, 5).
        var subtree = _allocation!.LearnedSubtree(node);
        int spent = _allocation.Cost(subtree);
        if (!AscensionProgression.CanRefund(Kind, subtree)) { Flash(); return; }
        // An empty subtree or a blocked price flashes and does not arm, so the second click is
        // only reachable when the refund can proceed.
        if (subtree.Count == 0 || AscensionRespec.Block(AscensionRespec.Price(Kind, spent)) != RespecBlock.None) { Flash(); return; }
        if (!RefundArmed(node))
        {
            _refundNode = node.Id;
            _refundArmed = Time.unscaledTime + 4f;
            Refresh();
            return;
        }
        // Disarming happens before the refund runs, so a failed refund needs a fresh pair of
        // clicks.
        _refundNode = "";
        if (!AscensionRespec.Refund(Kind, subtree, spent)) Flash();
        Refresh();
    }

    private static void UpdatePreview()
    {
        // The preview holds the path to the hovered node only when that node is not already
        // active. Otherwise it stays empty and previews no cost.
        Preview.Clear();
        if (_hover != null && _allocation != null && !_allocation.Active(_hover.Id))
            Preview.UnionWith(_allocation.Path(_hover));
    }

    internal static void Refresh()
    {
        // Without a built root or an allocation there is nothing to draw. Prune runs before any
        // count or total below is read, so all of them see the pruned allocation.
        if (!_root || _allocation == null) return;
        _allocation.Prune();

        bool maxed = AscensionProgression.NeededExperience == 0L;
        // A needed experience of 0 means max level and a full bar. Otherwise the bar is the
        // clamped ratio: 250 of 1000 gives 0.25 for both the ring and the bar.
        float fraction = maxed ? 1f : Mathf.Clamp01((float)AscensionProgression.CurrentExperience / AscensionProgression.NeededExperience);
        _level!.text = AscensionProgression.Level.ToString();
        _levelLine!.text = L("$va_level").ToUpperInvariant() + " " + AscensionProgression.Level;
        _xpRing!.fillAmount = fraction;
        _xpFill!.anchorMax = new(fraction, 1f);
        _xpText!.text = maxed ? L("$va_max") : L("$va_xp", AscensionProgression.CurrentExperience.ToString("N0"), AscensionProgression.NeededExperience.ToString("N0"));
        _points!.text = _allocation!.Remaining.ToString();

        var changes = new List<string>();
        if (_allocation.Pending.Count > 0) changes.Add("<color=" + AscensionArt.Hex(AscensionArt.Pending) + ">" + L("$va_marked", _allocation.Pending.Count.ToString()) + "</color>");
        _changes!.text = changes.Count == 0 ? L("$va_no_changes") : string.Join("   ", changes);

        var nodes = AscensionPlugin.Trees(Kind).Nodes;
        // Two totals: the learned state with stored attributes, and the allocation's result with
        // its attributes. The difference between them is the preview of the pending picks.
        var active = PassiveAllocation.Totals(nodes, AscensionProgression.Learned(Kind), AscensionKit.Scaled, AscensionProgression.Attributes, AscensionPlugin.Experience);
        var selected = PassiveAllocation.Totals(nodes, _allocation.Result(), AscensionKit.Scaled, _allocation.ResultAttributes(), AscensionPlugin.Experience);
        var lines = new List<string>();
        foreach (var effect in AscensionRules.Effects)
        {
            active.TryGetValue(effect, out var before);
            selected.TryGetValue(effect, out var after);
            // Each effect is adjusted through Effective with the attackCost total of the same
            // state. The before value uses the learned attackCost, and the after value uses the
            // selected one.
            selected.TryGetValue("attackCost", out var cost);
            before = AscensionRules.Effective(effect, before, active.TryGetValue("attackCost", out var activeCost) ? activeCost : 0f);
            after = AscensionRules.Effective(effect, after, cost);
            if (before == 0f && after == 0f) continue; // do not list effects the tree cannot grant
            string line = "<color=" + AscensionArt.Hex(AscensionArt.Gold) + ">•</color> " + AscensionKit.EffectValue(effect, after);
            // The delta shows the change the pending picks make. For example, a value that goes
            // from 5 to 8 gets "(+3)" in the Pending colour; a loss gets a Refund-coloured minus.
            float delta = after - before;
            if (delta > 0) line += "  <color=" + AscensionArt.Hex(AscensionArt.Pending) + ">(+" + AscensionKit.Number(delta) + ")</color>";
            if (delta < 0) line += "  <color=" + AscensionArt.Hex(AscensionArt.Refund) + ">(-" + AscensionKit.Number(-delta) + ")</color>";
            lines.Add(line);
        }
        _totals!.text = lines.Count == 0 ? "<color=" + AscensionArt.Hex(AscensionArt.Grey) + ">" + L("$va_no_bonuses") + "</color>" : string.Join("\n", lines);
        // Learned count out of all nodes. Exploration adds the number of active root branches;
        // Combat adds classes used against the maximum, plus the primary class name.
        _learned!.text = L("$va_learned_count", _allocation.Result().Count.ToString(), nodes.Count.ToString())
            + "\n" + (Kind == TreeKind.Exploration
                ? L("$va_x_branches_count", nodes.FindAll(node => node.Root && _allocation.Active(node.Id)).Count.ToString())
                : L("$va_classes_count", _allocation.ActiveClasses.Count.ToString(), AscensionPlugin.Experience.MaxClasses.ToString()) + "\n" + L("$va_primary_class", PrimaryName));
        _cancel!.Interactable = _allocation.HasChanges;
        // Confirm needs pending changes and every required attribute to be chosen, and it pulses
        // exactly when it can be pressed.
        _confirm!.Interactable = _allocation.HasChanges && _allocation.AttributesComplete;
        _confirm!.Pulse = _confirm.Interactable;
        // Appended after _changes was set above, so the warning follows the marked-count text.
        if (!_allocation.AttributesComplete) _changes.text += "  " + L("$va_attribute_missing");
        _confirm!.SetText(_allocation.HasChanges ? L("$va_confirm") + " (" + _allocation.Pending.Count + ")" : L("$va_confirm"));

        // Resized only while expanded, so a folded card keeps its header height.
        if (_bonusBody!.gameObject.activeSelf) _bonusCard!.sizeDelta = new(CardWidth, BonusHeight());
        RefreshRespec();
        UpdatePreview();
        AscensionTreeGraph.Paint(_allocation, Preview, _hover);
        // Shows the tooltip again so its cost and state match the redrawn allocation.
        if (_hover != null && !AttributesOpen) AscensionTreeTooltip.Show(_window!, _hover, _allocation, _allocation.Cost(Preview));
    }

    static AscensionTreeView? _view;

    internal static void Tick()
    {
        // Returns at once while closed. It closes the window when the player is missing, dead, or
        // the mod is disabled; Home recentres the view.
        if (!IsOpen) return;
        var player = Player.m_localPlayer;
        if (!player || player.IsDead() || !AscensionPlugin.Enabled.Value) { Close(); return; }
        if (ZInput.GetKeyDown(KeyCode.Home)) _view!.Recenter();
        // An expired reset arm is cleared here, so the button falls back from its confirm text
        // without a click.
        if (_respecArmed > 0f && Time.unscaledTime > _respecArmed) { _respecArmed = 0f; RefreshRespec(); }

        float now = Time.unscaledTime;
        _view!.Tick();
        // The pulse value swings between 0.05 and 0.55, with a period of about 1.8 seconds (2π /
        // 3.5).
        AscensionTreeGraph.Pulse(0.30f + 0.25f * Mathf.Sin(now * 3.5f));
        AscensionTreeGraph.Tick(now);
        AscensionTreeTooltip.Tick();

        bool flash = now < _flashUntil;
        var colour = _allocation != null && _allocation.Remaining > 0 ? AscensionArt.Gold : AscensionArt.Grey;
        // PingPong(now * 8, 1) completes one colour cycle every 0.25 seconds, so a 0.7-second
        // flash blinks about 2.8 times. Outside a flash the counter is gold while points remain
        // and grey otherwise.
        _points!.color = flash
            ? Color.Lerp(colour, AscensionArt.Refund, Mathf.PingPong(now * 8f, 1f))
            : colour;
    }

    private static readonly HashSet<string> Preview = new();
    private static AscensionScreen? _screen;
    private static int _closedFrame = -1;

    internal static void Fit() => _screen?.Fit();

    internal static void Rebuild()
    {
        // Read before Dispose, because destroying the root makes IsOpen false. The reopen uses the
        // current Kind.
        bool open = IsOpen;
        Dispose();
        if (open) Open();
    }

    internal static void Dispose()
    {
        // Deactivated before Destroy, which Unity only carries out at the end of the frame, so the
        // window disappears at once.
        if (_root) { _root.SetActive(false); UnityEngine.Object.Destroy(_root); }
        _root = null;
        _allocation = null;
        // Nulled so AttributesOpen reads false until BuildAttributes runs again.
        _attributeOverlay = null;
        _attributeButtons.Clear();
        _attributeTargets.Clear();
        _attributeNode = null;
        _hover = null;
        Preview.Clear();
        AscensionTreeGraph.Clear();
        AscensionTreeTooltip.Clear();
    }

    // ---- building -----------------------------------------------------------

    static void Build()
    {
        // The screen gets Close as its close callback. A null screen leaves _root unset, and Open
        // then stops.
        var screen = AscensionScreen.Create("VikingsAscensionTree", L(Kind == TreeKind.Exploration ? "$va_exploration" : "$va_passives"), Close);
        if (screen == null) return;
        _screen = screen;
        _window = screen.Window;
        _root = screen.Root;

        var view = AscensionKit.Fill(_window, "Viewport", null, new(0f, 0f, 0f, 0f));
        view.raycastTarget = true; // open canvas for drag and zoom
        var content = AscensionKit.Rect(view.transform, "Tree", Vector2.zero, Vector2.zero);
        _view = view.gameObject.AddComponent<AscensionTreeView>();
        _view.Content = content;
        // The graph build returns the radius that the view uses for its drag and zoom bounds.
        _view.Radius = AscensionTreeGraph.Build(content, Kind);
        _built = Kind;
        screen.Decorate();
        screen.Navigation(Kind == TreeKind.Exploration ? AscensionWindow.Exploration : AscensionWindow.Passives);

        BuildStats();
        BuildBonuses();
        BuildRespec();
        screen.Hint(string.Join("   ·   ", AscensionScreen.Key("$va_key_click", "$va_ctrl_click"), AscensionScreen.Key("$va_key_right", "$va_ctrl_right"), AscensionScreen.Key("$va_key_wheel", "$va_ctrl_wheel"), AscensionScreen.Key("$va_key_drag", "$va_ctrl_drag"), AscensionScreen.Key("$va_key_home", "$va_ctrl_home"), AscensionScreen.Key("$va_key_esc", "$va_ctrl_esc")));
        AscensionTreeTooltip.Build(_window);
        // Built last so the overlay sits above the cards and the tooltip built before it.
        BuildAttributes();
        // Stays hidden until Open activates the root.
        _root.SetActive(false);
    }

    // A content card over the map.
    static RectTransform Card(string name, Vector2 anchor, Vector2 size, Vector2 position) =>
        _screen!.Card(name, anchor, size, position);

    static void BuildStats()
    {
        // Anchored top-left. Refresh fills the fields it assigns, such as the level, experience,
        // points, changes and learned counts.
        var card = Card("Stats", new(0f, 1f), new(CardWidth, 320f), new(24f, -24f));
        AscensionKit.Column(card.gameObject, pad: 18, spacing: 6f);

        var level = AscensionKit.Rect(card, "Level");
        AscensionKit.Layout(level, 62f);
        AscensionKit.Row(level.gameObject, 14f);

        var ring = AscensionKit.Rect(level, "Crest");
        AscensionKit.Layout(ring, 60f, 60f);
        AscensionKit.Image(ring, "Glow", AscensionArt.Glow, Alpha(AscensionArt.Gold, .25f), new(116f, 116f));
        AscensionKit.Image(ring, "Base", AscensionAssets.Circle, new(.07f, .055f, .04f, 1f), new(56f, 56f));
        AscensionKit.Image(ring, "Track", AscensionAssets.Ring, new(0f, 0f, 0f, .7f), new(60f, 60f));
        _xpRing = AscensionKit.Image(ring, "Experience", AscensionAssets.Ring, AscensionArt.Gold, new(60f, 60f));
        // Radial fill from the top. Refresh sets fillAmount to the experience fraction.
        _xpRing.type = Image.Type.Filled;
        _xpRing.fillMethod = Image.FillMethod.Radial360;
        _xpRing.fillOrigin = (int)Image.Origin360.Top;
        AscensionKit.Image(ring, "Frame", AscensionArt.ThinRing, AscensionArt.GoldDim, new(68f, 68f));
        _level = AscensionKit.Text(ring, "Value", "", 24, AscensionArt.Parchment, TextAlignmentOptions.Center, new(56f, 40f), new(0f, 1f));
        _level.fontStyle = FontStyles.Bold;

        var info = AscensionKit.Rect(level, "Info");
        AscensionKit.Layout(info, 60f, flexibleWidth: 1f);
        AscensionKit.Column(info.gameObject, pad: 0, spacing: 4f).padding = new RectOffset(0, 0, 4, 0);
        _levelLine = AscensionKit.Text(info, "LevelLine", "", 19, AscensionArt.Gold, TextAlignmentOptions.Left);
        _levelLine.characterSpacing = 4f;
        _levelLine.fontStyle = FontStyles.Bold;
        AscensionKit.Layout(_levelLine, 22f);

        var track = AscensionKit.Rect(info, "Track");
        AscensionKit.Layout(track, 9f);
        AscensionKit.Fill(track, "Back", AscensionArt.Rounded, new(0f, 0f, 0f, .6f)).pixelsPerUnitMultiplier = 5f;
        var progress = AscensionKit.Fill(track, "Fill", AscensionArt.Rounded, AscensionArt.Gold);
        progress.pixelsPerUnitMultiplier = 5f;
        _xpFill = progress.rectTransform;
        // Starts empty. Refresh widens the bar by setting anchorMax.x to the experience fraction.
        _xpFill.anchorMax = new(0f, 1f);
        AscensionKit.Fill(progress.transform, "Shine", AscensionArt.Sheen, new(1f, 1f, 1f, .35f));

        _xpText = AscensionKit.Body(AscensionKit.Text(info, "Experience", "", 14, AscensionArt.Grey, TextAlignmentOptions.Left));
        AscensionKit.Layout(_xpText, 18f);

        AscensionKit.Divider(card, CardWidth - 60f, AscensionArt.GoldDim);

        var points = AscensionKit.Rect(card, "Points");
        AscensionKit.Layout(points, 56f);
        AscensionKit.Row(points.gameObject, 12f);
        _points = AscensionKit.Body(AscensionKit.Text(points, "Value", "0", 46, AscensionArt.Gold, TextAlignmentOptions.Center));
        _points.fontStyle = FontStyles.Bold;
        AscensionKit.Layout(_points, 56f, 86f);
        // Moved to first sibling so the glow draws behind the number.
        AscensionKit.Image(_points.transform, "Glow", AscensionArt.Glow, Alpha(AscensionArt.Gold, .18f), new(140f, 100f)).transform.SetAsFirstSibling();
        var labels = AscensionKit.Rect(points, "Labels");
        AscensionKit.Layout(labels, 56f, flexibleWidth: 1f);
        AscensionKit.Column(labels.gameObject, pad: 0, spacing: 2f).padding = new RectOffset(0, 0, 6, 0);
        var label = AscensionKit.Text(labels, "Label", L("$va_points").ToUpperInvariant(), 14, AscensionArt.Gold, TextAlignmentOptions.Left);
        label.characterSpacing = 6f; label.fontStyle = FontStyles.Bold;
        AscensionKit.Layout(label, 20f);
        AscensionKit.Layout(AscensionKit.Body(AscensionKit.Text(labels, "Available", L("$va_points_available"), 14, AscensionArt.Grey, TextAlignmentOptions.Left)), 20f);

        _changes = AscensionKit.Body(AscensionKit.Text(card, "Changes", "", 15, AscensionArt.Grey, TextAlignmentOptions.Left));
        AscensionKit.Layout(_changes, 22f);
        _learned = AscensionKit.Body(AscensionKit.Text(card, "Learned", "", 14, AscensionArt.Grey, TextAlignmentOptions.Left));
        AscensionKit.Layout(_learned, 58f);

        var buttons = AscensionKit.Rect(card, "Buttons");
        AscensionKit.Layout(buttons, 42f);
        AscensionKit.Row(buttons.gameObject, 12f);
        _confirm = AscensionButton.Create(buttons, L("$va_confirm"), 176f, 40f, Confirm);
        _cancel = AscensionButton.Create(buttons, L("$va_cancel"), 176f, 40f, Cancel, AscensionArt.GoldDim);
    }

    // A card that folds to its header strip.
    static (RectTransform card, RectTransform body) Collapsible(string name, string title, Vector2 anchor, Vector2 position, Func<float> height)
    {
        // The height function is called here and again on every expand, so the bonus card matches
        // its current text.
        var card = Card(name, anchor, new(CardWidth, height()), position);

        var header = AscensionKit.Rect(card, "Header");
        header.anchorMin = new(0f, 1f);
        header.anchorMax = new(1f, 1f);
        header.pivot = new(.5f, 1f);
        header.sizeDelta = new(0f, CollapsedHeight);
        // A fully transparent image gives the header a raycast target for the pointer events.
        header.gameObject.AddComponent<Image>().color = new(0f, 0f, 0f, 0f);
        var label = AscensionKit.Text(header, "Title", title.ToUpperInvariant(), 15, AscensionArt.Gold, TextAlignmentOptions.Left);
        AscensionKit.Stretch(label.rectTransform, 0f).offsetMin = new(20f, 0f);
        label.characterSpacing = 6f;
        label.fontStyle = FontStyles.Bold;
        var toggle = AscensionKit.Text(header, "Toggle", "–", 24, AscensionArt.Gold, TextAlignmentOptions.Right);
        AscensionKit.Stretch(toggle.rectTransform, 0f).offsetMax = new(-20f, 0f);

        var body = AscensionKit.Rect(card, "Content");
        AscensionKit.Stretch(body);
        body.offsetMin = new(20f, 16f);
        // The body starts below the header and keeps 20 units of side padding and 16 units at the
        // bottom.
        body.offsetMax = new(-20f, -CollapsedHeight);
        var pointer = header.gameObject.AddComponent<AscensionPointer>();
        pointer.Enter = () => label.color = AscensionArt.Parchment;
        pointer.Exit = () => label.color = AscensionArt.Gold;
        pointer.Click = () =>
        {
            // The click toggles the body, swaps the – and + glyphs, and sets the card to the full
            // height or the header height.
            bool expanded = !body.gameObject.activeSelf;
            body.gameObject.SetActive(expanded);
            toggle.text = expanded ? "–" : "+";
            card.sizeDelta = new(CardWidth, expanded ? height() : CollapsedHeight);
        };
        return (card, body);
    }

    static float BonusHeight()
    {
        // Before _totals exists, a fixed 150 is used.
        if (!_totals) return 150f;
        // The measuring width of 352 is CardWidth 400 minus the body's 40 of side padding and the
        // totals' 8 of inset.
        float text = _totals!.GetPreferredValues(_totals.text, 352f, 0f).y;
        // The text area is clamped between 60 and 420. For example, text of 100 gives 70 + 112 =
        // 182; empty text gives 130; text of 600 caps at 490.
        return 70f + Mathf.Clamp(text + 12f, 60f, MaxBonusContent);
    }

    static void BuildBonuses()
    {
        // Anchored bottom-left, with its height taken from BonusHeight.
        var parts = Collapsible("Bonuses", L("$va_bonuses"), new(0f, 0f), new(24f, 24f), BonusHeight);
        _bonusCard = parts.card;
        _bonusBody = parts.body;
        var viewport = AscensionKit.Stretch(AscensionKit.Rect(parts.body, "Viewport"));
        // Clips the bonus list to the viewport while it scrolls.
        viewport.gameObject.AddComponent<RectMask2D>();
        viewport.gameObject.AddComponent<Image>().color = new(0f, 0f, 0f, 0f); // gives the wheel a target
        _totals = AscensionKit.Body(AscensionKit.Text(viewport, "Totals", "", 16, AscensionArt.Parchment, TextAlignmentOptions.TopLeft));
        _totals.lineSpacing = 8f;
        var totals = _totals.rectTransform;
        totals.anchorMin = new(0f, 1f);
        totals.anchorMax = new(1f, 1f);
        totals.pivot = new(.5f, 1f);
        totals.sizeDelta = new(-8f, 0f);
        totals.anchoredPosition = Vector2.zero;
        // The totals text grows to its preferred height, and that height becomes the scroll range.
        _totals.gameObject.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;

        var scroll = parts.body.gameObject.AddComponent<AscensionScroll>();
        scroll.viewport = viewport;
        scroll.content = totals;
        scroll.horizontal = false;
        // Clamped movement keeps the list from scrolling past its ends.
        scroll.movementType = ScrollRect.MovementType.Clamped;
        scroll.scrollSensitivity = 60f;
    }

    static void BuildRespec()
    {
        // Anchored bottom-right with the fixed RespecHeight. Only the body is kept, because
        // RefreshRespec never resizes this card.
        var card = Collapsible("Respec", L(Kind == TreeKind.Exploration ? "$va_x_respec" : "$va_respec"), new(1f, 0f), new(-24f, 24f), () => RespecHeight).body;
        AscensionKit.Column(card.gameObject, spacing: 8f);

        var cost = AscensionKit.Rect(card, "Cost");
        AscensionKit.Layout(cost, 48f);
        AscensionKit.Row(cost.gameObject, 12f).childAlignment = TextAnchor.MiddleLeft;
        var slot = AscensionKit.Rect(cost, "Slot");
        AscensionKit.Layout(slot, 48f, 48f);
        // A recessed socket holding the price token.
        AscensionKit.Fill(slot, "Back", AscensionArt.Rounded, new(0f, 0f, 0f, .5f)).pixelsPerUnitMultiplier = 3f;
        AscensionKit.Fill(slot, "Border", AscensionArt.RoundedBorder, AscensionArt.GoldDim).pixelsPerUnitMultiplier = 3f;
        // The icon is inset by 5 inside the socket. RefreshRespec sets its sprite and colour.
        _respecIcon = AscensionKit.Fill(slot, "Icon", null, Color.white, 5f);
        _respecIcon.preserveAspect = true;
        var texts = AscensionKit.Rect(cost, "Texts");
        AscensionKit.Layout(texts, 48f, flexibleWidth: 1f);
        AscensionKit.Column(texts.gameObject, pad: 0, spacing: 2f);
        _respecCost = AscensionKit.Body(AscensionKit.Text(texts, "Price", "", 17, AscensionArt.Parchment, TextAlignmentOptions.Left));
        AscensionKit.Layout(_respecCost, 24f);
        _respecOwned = AscensionKit.Body(AscensionKit.Text(texts, "Owned", "", 14, AscensionArt.Grey, TextAlignmentOptions.Left));
        AscensionKit.Layout(_respecOwned, 20f);

        AscensionKit.Layout(AscensionKit.Body(AscensionKit.Text(card, "Info", L(Kind == TreeKind.Exploration ? "$va_x_respec_info" : "$va_respec_info"), 14, AscensionArt.Grey, TextAlignmentOptions.Left)), 64f);

        var buttons = AscensionKit.Rect(card, "Buttons");
        AscensionKit.Layout(buttons, 42f);
        AscensionKit.Row(buttons.gameObject, 0f);
        // Calls Respec, which needs two presses within 4 seconds to reset the tree.
        _respec = AscensionButton.Create(buttons, L("$va_respec_button"), 360f, 40f, Respec, AscensionArt.Refund);
    }
}

/*
 * Turns pointer input on the star map into calls on AscensionTree, and moves and scales the map
 * content under its viewport. Each star's input component forwards enter, exit and left or right
 * clicks with its Node. The origin's component forwards only hover, passing its own RectTransform
 * as the anchor. In the view, a drag shifts Content at once, while a wheel turn only records a
 * target zoom and the map point under the cursor. Tick, called each frame from outside, eases
 * toward that target, Recenter resets zoom and position, and every move ends in Clamp.
 */
/// <summary>Lower seal: places one point in the shared constellation.</summary>
internal sealed class AscensionNodeInput : MonoBehaviour, IPointerEnterHandler,
    IPointerExitHandler, IPointerClickHandler
{
    /// <summary>
    /// Each forwarded event passes this exact node to AscensionTree.
    /// </summary>
    internal PassiveNode Node;

    public void OnPointerEnter(PointerEventData data) => AscensionTree.Enter(Node);
    public void OnPointerExit(PointerEventData data) => AscensionTree.Exit(Node);

    public void OnPointerClick(PointerEventData data)
    {
        // Left maps to false and right to true; middle and other buttons are ignored.
        if (data.button == PointerEventData.InputButton.Left) AscensionTree.Click(Node, false);
        else if (data.button == PointerEventData.InputButton.Right)
            AscensionTree.Click(Node, true);
    }
}

/// <summary>Hover only — no click, so the seat's origin seal can never be stood up.</summary>
internal sealed class AscensionOriginInput : MonoBehaviour, IPointerEnterHandler,
    IPointerExitHandler
{
    public void OnPointerEnter(PointerEventData data) =>
        AscensionTree.EnterOrigin((RectTransform)transform);

    public void OnPointerExit(PointerEventData data) => AscensionTree.ExitOrigin();
}

/// <summary>
/// Pan and zoom: drag to move, scroll the wheel to zoom toward the cursor.
/// </summary>
internal sealed class AscensionTreeView : MonoBehaviour, IDragHandler, IScrollHandler
{
    internal RectTransform Content;
    /// <summary>
    /// Half-extent of the map in content units: Recenter fits twice this into the viewport's
    /// shorter side, and Clamp bounds panning by it.
    /// </summary>
    internal float Radius = 400f;
    /// <summary>
    /// _zoom is the scale applied now and _target the scale it eases toward. _pointer is the cursor
    /// in viewport space, and _anchor is the map point under it at scale 1.
    /// </summary>
    private float _zoom = 1f, _minZoom = 0.5f, _target = 1f;
    private Vector2 _pointer, _anchor;
    private bool _zooming;

    // Deliberately close to the fit zoom: this grid is meant to be read at a glance.
    private const float MaxZoom = 2.2f;

    private RectTransform Viewport => (RectTransform)transform;

    public void OnDrag(PointerEventData data)
    {
        Camera cam = data.pressEventCamera;
        // Both the current and the previous cursor positions are converted into viewport space, so
        // the move is in viewport units; if either conversion fails, the drag is dropped.
        if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(Viewport, data.position, cam,
                out Vector2 now) ||
            !RectTransformUtility.ScreenPointToLocalPointInRectangle(Viewport, data.position -
                data.delta, cam, out Vector2 then))
            return;
        Content.anchoredPosition += now - then;
        Clamp();
        // A drag during a zoom ease must refresh the anchor from the new position, or the next
        // Tick would rebuild the position from the old anchor and undo the drag.
        if (_zooming) _anchor = (_pointer - Content.anchoredPosition) / _zoom;
    }

    public void OnScroll(PointerEventData data)
    {
        if (Mathf.Approximately(data.scrollDelta.y, 0f)) return;
        if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(Viewport, data.position,
                data.enterEventCamera, out Vector2 at)) return;
        // Zoom toward point under the cursor: the map point beneath it stays beneath it.
        _pointer = at;
        // Example: cursor at (100, 0), content at (20, 0) and zoom 2 give anchor (40, 0); at zoom
        // 4, Tick puts content at 100 - 160 = -60 before Clamp, so map point 40 stays at 100.
        _anchor = (at - Content.anchoredPosition) / _zoom;
        float before = _target;
        // Mid-ease steps multiply the pending target, so quick wheel turns compound; from rest
        // they start from the current zoom. Each step is ×1.15 or ÷1.15.
        _target = Mathf.Clamp((_zooming ? _target : _zoom) *
            (data.scrollDelta.y > 0f ? 1.15f : 1f / 1.15f), _minZoom, MaxZoom);
        // Only a click when the wheel actually turned — stops at either end are silent.
        if (!Mathf.Approximately(before, _target))
            AscensionAudio.Play("SkillTree_Zoom", 0.20f);
        _zooming = true;
    }

    /// <summary>Eases content toward its target. Driven by the apply pass, not Update:
    /// UpdateWindow is the one caller that already owns a frame on the map.</summary>
    internal void Tick()
    {
        if (!_zooming) return;
        // Each call closes the gap by AscensionKit.Ease(8f). Within 0.2% of the target it snaps
        // there and clears _zooming, so Tick stops working.
        _zoom = Mathf.Lerp(_zoom, _target, AscensionKit.Ease(8f));
        if (Mathf.Abs(_zoom - _target) < _target * 0.002f) { _zoom = _target; _zooming = false; }
        Content.localScale = Vector3.one * _zoom;
        Content.anchoredPosition = _pointer - _anchor * _zoom;
        Clamp();
    }

    /// <summary>Fit the whole tree, centred — what every open starts from.</summary>
    internal void Recenter()
    {
        _zooming = false;
        Vector2 area = Viewport.rect.size;
        // Example: a 600×800 viewport with Radius 400 gives fit 0.75 and minimum zoom 0.6; a
        // zero-sized viewport falls back to 1.
        float fit = area.x > 0f && area.y > 0f ? Mathf.Min(area.x, area.y) / (Radius * 2f) : 1f;
        _minZoom = fit * 0.8f;
        _zoom = _target = Mathf.Clamp(fit, _minZoom, MaxZoom);
        Content.localScale = Vector3.one * _zoom;
        Content.anchoredPosition = Vector2.zero;
    }

    private void Clamp()
    {
        // Bounded by the star map itself, so it can never be panned off out of sight.
        float limit = Radius * _zoom * 0.85f;
        Vector2 p = Content.anchoredPosition;
        Content.anchoredPosition = new Vector2(Mathf.Clamp(p.x, -limit, limit),
            Mathf.Clamp(p.y, -limit, limit));
    }
}
