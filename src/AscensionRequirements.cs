/*
 * Holds the live item requirement table and answers, for the local player, whether an item, ammo
 * stack or build piece may be used, and what text to show for it. Apply stores parsed rules.
 * Refresh narrows them through the current feature toggles into _items, bumps Version, then
 * unequips anything that is no longer usable. CanUse, Check, BuildDenial and the ammo helpers all
 * read _items. Details builds coloured tooltip lines, while Denial and Conditions build the
 * centre-screen refusal text, which Check throttles to one message per second.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using System.Runtime.CompilerServices;
using BepInEx.Bootstrap;
using TMPro;
using UnityEngine.UI;
using Vikings_Archer;
using Object = UnityEngine.Object;

namespace VikingsAscension
{
    internal static class AscensionRequirements
    {
        /// <summary>
        /// Unfiltered rules from the last Apply, kept so Refresh can re-filter them after a toggle
        /// change without parsing the files again.
        /// </summary>
        private static Dictionary<string, ItemRequirement> _rules =
            new(StringComparer.Ordinal);
        /// <summary>
        /// Filtered rules that every check reads; Refresh swaps in a new dictionary instead of
        /// editing this one, so anyone already holding the Items view keeps the old table.
        /// </summary>
        private static Dictionary<string, ItemRequirement> _items =
            new(StringComparer.Ordinal);
        /// <summary>
        /// Goes up by one on every Refresh, so a caller that stored an earlier value can tell the
        /// filtered table was rebuilt.
        /// </summary>
        internal static int Version { get; private set; }
        /// <summary>
        /// Unscaled-time moment before which Check shows no further denial message.
        /// </summary>
        private static float _nextMessage;
        /// <summary>
        /// Usage checks need both the master toggle and ready progression; Blocked and Text depend
        /// on the master toggle alone.
        /// </summary>
        private static bool Active => AscensionPlugin.RequirementsActive &&
            AscensionProgression.Ready;

        /// <summary>
        /// Grants a bypass only when the admin option is on and ZNet exists and reports the local
        /// player as admin or host.
        /// </summary>
        internal static bool Bypass => AscensionPlugin.AdminBypass.Value &&
            ZNet.instance && ZNet.instance.LocalPlayerIsAdminOrHost();
        internal static IReadOnlyDictionary<string, ItemRequirement>
            Items => _items;

        /// <summary>
        /// The dictionary is stored by reference and filtered straight away, so the new rules take
        /// effect on this call.
        /// </summary>
        internal static void Apply(Dictionary<string, ItemRequirement> items)
        {
            _rules = items;
            Refresh();
        }

        internal static void Refresh()
        {
            var active = new Dictionary<string, ItemRequirement>(
                StringComparer.Ordinal);
            foreach (var pair in _rules)
            {
                // Filter returns null when the toggles strip every condition, and such prefabs are
                // left out, so TryFind reports them as unrestricted.
                var rule = AscensionRequirementRules.Filter(
                    pair.Value,
                    AscensionPlugin.ClassRestrictions.Value,
                    AscensionPlugin.ClassPointRequirements.Value,
                    AscensionPlugin.ExplorationPointRequirements.Value,
                    AscensionPlugin.AttributePointRequirements.Value,
                    AscensionPlugin.BlockedItems.Value);
                if (rule != null) active.Add(pair.Key, rule);
            }
            _items = active;
            Version++;
            // Returning here also avoids touching Player.m_localPlayer while progression is not
            // ready or requirements are off.
            if (!Active) return;
            var player = Player.m_localPlayer;
            // Works on a copied array and also treats the hidden left and right items as equipped,
            // so gear stowed out of hand is removed as well.
            foreach (var item in player.GetInventory().GetAllItems().ToArray())
                if ((item.m_equipped || player.IsItemEquiped(item) ||
                        player.m_hiddenLeftItem == item ||
                        player.m_hiddenRightItem == item) && !CanUse(item))
                    player.UnequipItem(item, false);
            AscensionArcherCompatibility.ClearInvalidAmmo();
        }

        /// <summary>
        /// The lookup key is prefabName when one is given, otherwise the drop prefab's name passed
        /// through Utils.GetPrefabName; an item with neither yields false.
        /// </summary>
        internal static bool TryFind(
            ItemDrop.ItemData item, out ItemRequirement rule,
            string prefabName = null)
        {
            rule = null;
            if (item == null) return false;
            string key = prefabName ?? (item.m_dropPrefab
                ? Utils.GetPrefabName(item.m_dropPrefab.name) : null);
            return key != null && _items.TryGetValue(key, out rule);
        }

        /// <summary>
        /// Checks only the master toggle, not Active or Bypass, so blocked recipes stay hidden even
        /// for admins and before progression is ready.
        /// </summary>
        internal static bool Blocked(string prefab) =>
            AscensionPlugin.RequirementsActive &&
            _items.TryGetValue(prefab, out ItemRequirement rule) &&
            rule.Blocked;

        /// <summary>
        /// Attribute effects are localized under the attribute prefix and all other keys under the
        /// group prefix, for example "explorer" becomes "$va_group_explorer".
        /// </summary>
        internal static string Name(string key) => AscensionKit.L(
            (PassiveAttributes.IsEffect(key)
                ? "$va_attribute_"
                : "$va_group_") + key);
        /// <summary>
        /// Returns an empty string when there is no class restriction; otherwise the class names
        /// are joined with the localized "or".
        /// </summary>
        internal static string ClassText(ItemRequirement rule) =>
            rule.Classes == null ? ""
            : AscensionKit.L("$va_item_classes",
                string.Join(" " + AscensionKit.L("$va_item_or") + " ",
                    rule.Classes.Select(Name)));

        /// <summary>
        /// Produces plain text for denial messages, for example Classes [a] with AnyOf {x: 10, y:
        /// 5} becomes the class text, then "and", then "(x 10 or y 5)".
        /// </summary>
        private static string Conditions(ItemRequirement rule)
        {
            string conditions = string.Join(" " + AscensionKit.L(
                    rule.RequireAll ? "$va_item_and" : "$va_item_or") + " ",
                rule.Options.Select(pair =>
                    $"{Name(pair.Key)} {pair.Value}"));
            string classText = ClassText(rule);
            if (classText.Length == 0) return conditions;
            return conditions.Length > 0
                ? $"{classText} {AscensionKit.L("$va_item_and")} ({conditions})"
                : classText;
        }

        /// <summary>
        /// Passes when requirements are inactive, bypassed or the item has no rule; otherwise the
        /// rule is tested against the progression totals and primary class.
        /// </summary>
        internal static bool CanUse(ItemDrop.ItemData item) =>
            !Active || Bypass || !TryFind(item, out var rule) ||
            rule.Allows(AscensionProgression.RequirementTotals,
                AscensionProgression.PrimaryClass);

        internal static string Text(
            ItemDrop.ItemData item, string prefabName = null)
        {
            // Only the master toggle is checked, so tooltips show requirements even before
            // progression is ready.
            if (!AscensionPlugin.RequirementsActive) return "";
            return !TryFind(item, out var rule, prefabName)
                ? ""
                : Details(rule);
        }

        internal static string Details(ItemRequirement rule)
        {
            // A blocked rule shows only the blocked notice, because it carries no class or points
            // to list.
            if (rule.Blocked) return
                "\n\n<color=#EF9A9A>" + AscensionKit.L("$va_item_blocked") +
                "</color>";
            // separators stay uncoloured so each class-or-point limit tint is
            // self-contained and cannot bleed into the whole requirement line
            string text = "\n\n" + AscensionKit.L("$va_item_requires");
            if (rule.Classes != null)
            {
                // Green when the player's primary class is in the list, red otherwise.
                string color = rule.AllowsClass(
                        AscensionProgression.PrimaryClass)
                    ? "#81C784" : "#EF9A9A";
                text += $"\n<color={color}>" + ClassText(rule) + "</color>";
                if (rule.Options.Count > 0) text += " " +
                    AscensionKit.L("$va_item_and");
            }
            int shown = 0;
            foreach (var pair in rule.Options)
            {
                // Each option is coloured by its own threshold, so under AnyOf some rows can be
                // red while the item is still usable.
                string color = AscensionProgression.RequirementPoints(pair.Key) >= pair.Value ? "#81C784" : "#EF9A9A";
                string label = Name(pair.Key);
                // the explorer row carries its own sector colour
                label = pair.Key == AscensionExplorationData.RequirementKey
                    ? "<color=" + AscensionArt.Hex(
                        AscensionArt.Sectors[AscensionArt.Sectors.Length - 1]) +
                      ">" + label + "</color>"
                    : $"<color={color}>{label}</color>";
                // The colon, value and points label share the threshold colour, even on the
                // explorer row whose name keeps its sector colour.
                text += $"\n{label}<color={color}>: {pair.Value} " +
                    AscensionKit.L("$va_item_points") + "</color>";
                // Counting the rows places a separator only between entries, never after the last
                // one.
                if (++shown < rule.Options.Count) text += " " +
                    AscensionKit.L(rule.RequireAll
                        ? "$va_item_and" : "$va_item_or");
            }
            return text;
        }

        private static string Denial(ItemRequirement rule) => rule.Blocked
            ? AscensionKit.L("$va_item_blocked_denied")
            : AscensionKit.L("$va_item_denied", Conditions(rule));

        internal static bool CanBuild(Piece piece) =>
            BuildDenial(piece) == null;

        /// <summary>
        /// Returns null when building is allowed. A blocked piece skips Allows and is always denied
        /// while active and not bypassed; the rule is looked up by the piece's GameObject name.
        /// </summary>
        internal static string BuildDenial(Piece piece)
        {
            if (!Active || Bypass || !piece ||
                !_items.TryGetValue(Utils.GetPrefabName(piece.gameObject.name),
                    out var rule) ||
                !rule.Blocked && rule.Allows(
                    AscensionProgression.RequirementTotals,
                    AscensionProgression.PrimaryClass)) return null;
            return Denial(rule);
        }

        /// <summary>
        /// Returns false even while the message is throttled; the message is shown at most once per
        /// second of unscaled time.
        /// </summary>
        internal static bool Check(ItemDrop.ItemData item, bool message = true)
        {
            if (CanUse(item)) return true;
            // TryFind supplies the rule for the message; when CanUse has failed, the rule is
            // already known to exist.
            if (message && Time.unscaledTime >= _nextMessage &&
                    TryFind(item, out var rule))
            {
                _nextMessage = Time.unscaledTime + 1f;
                Player.m_localPlayer.Message(MessageHud.MessageType.Center,
                    Denial(rule));
            }
            return false;
        }

        /// <summary>
        /// Picks the first usable, non-empty stack of the ammo type in reading order, optionally
        /// limited to one prefab; the sort key is row times width plus column, so on a width-8 grid
        /// position (3, 1) gives 11.
        /// </summary>
        internal static ItemDrop.ItemData InventoryAmmo(
            Inventory inventory, string type, string prefab = null) =>
            inventory.GetAllItems()
                .Where(item => item.m_stack > 0 &&
                    item.m_shared.m_ammoType == type &&
                    (item.m_shared.m_itemType ==
                        ItemDrop.ItemData.ItemType.Ammo ||
                    item.m_shared.m_itemType ==
                        ItemDrop.ItemData.ItemType.AmmoNonEquipable ||
                    item.m_shared.m_itemType ==
                        ItemDrop.ItemData.ItemType.Consumable) &&
                    (prefab == null || item.m_dropPrefab &&
                        item.m_dropPrefab.name == prefab) && CanUse(item))
                .OrderBy(item => item.m_gridPos.y * inventory.GetWidth() +
                    item.m_gridPos.x).FirstOrDefault();

        // Prefer the selected ammo when it matches the weapon and is usable;
        // otherwise fall back to the inventory's own ammo lookup.
        internal static ItemDrop.ItemData ResolveAmmo(
            Humanoid character, ItemDrop.ItemData weapon)
        {
            var selected = character.GetAmmoItem();
            string type = weapon.m_shared.m_ammoType;
            if (selected != null && selected.m_shared.m_ammoType == type &&
                character.GetInventory().ContainsItem(selected) &&
                CanUse(selected)) return selected;
            // Falls back to Inventory.GetAmmoItem, whose postfix below swaps an unusable result
            // for a usable stack or null.
            return character.GetInventory().GetAmmoItem(type, null);
        }

        /// <summary>
        /// Returns true to let the attack go ahead. Only the local player, while active, using a
        /// weapon that takes ammo is checked.
        /// </summary>
        internal static bool CheckAmmo(
            Humanoid character, ItemDrop.ItemData weapon)
        {
            if (character != Player.m_localPlayer || !Active ||
                string.IsNullOrWhiteSpace(weapon.m_shared.m_ammoType)) return true;
            // The weapon itself is checked first, so its denial message wins over any ammo
            // message.
            if (!Check(weapon)) return false;
            if (ResolveAmmo(character, weapon) != null) return true;
            // With no usable ammo, this looks for an unusable stack to explain the refusal. If
            // there is none, it returns true and leaves the no-ammo case to the game; otherwise
            // Check refuses and shows that stack's requirement.
            var raw = character.GetInventory().GetAllItems().FirstOrDefault(item =>
                item.m_stack > 0 && item.m_shared.m_ammoType ==
                    weapon.m_shared.m_ammoType && !CanUse(item))
                ?? AscensionArcherCompatibility.RawAmmo(character,
                    weapon.m_shared.m_ammoType);
            return raw == null || Check(raw);
        }
    }
}

/*
 * Gates gear and buildable pieces behind class and attribute requirements, shows them in a window,
 * and connects ammo checks to the quiver add-on. A Harmony prefix swaps the game's generic
 * missing-requirement message for a specific denial while a piece is being placed. The window is
 * built once and then kept in static state. Tick compares the requirement version, the bypass flag
 * and the selected type and group against what was last drawn, and redraws only when one of them
 * differs. Button callbacks set _version to -1 to force that redraw. Quiver calls sit in separate
 * non-inlined methods, so the quiver API is only resolved once those methods run.
 */
namespace VikingsAscension
{
/// <summary>
/// Runs before every player message, but changes only the local player's missing-requirement
/// message, and only while a piece placement is in progress.
/// </summary>
[HarmonyPatch(typeof(Player), nameof(Player.Message))]
internal static class AscensionPieceDenial
{
    /// <summary>
    /// Must equal the message key exactly; any other text passes through untouched.
    /// </summary>
    private const string MissingRequirement = "$msg_missingrequirement";

    [HarmonyPrefix]
    private static void Prefix(Player __instance, ref string msg)
    {
        if (!AscensionPlacementScope.Placing
            || msg != MissingRequirement
            || __instance != Player.m_localPlayer)
        {
            return;
        }

        // When BuildDenial returns null for this piece, the original message is kept.
        msg = AscensionRequirements.BuildDenial(__instance.GetSelectedPiece()) ?? msg;
    }
}

/// <summary>
/// Requirements window. It has a side column of item types, a scrolling strip of sub-group tabs,
/// and a scrolling list of item cards.
/// </summary>
internal static class AscensionRequirementWindow
{
    /// <summary>
    /// Layout sizes passed to the screen's Panels call. IconSize also sets the minimum card height,
    /// and TabsHeight is the space taken from the top of the list for the tab strip.
    /// </summary>
    private const float SideWidth = 300f;
    private const float MainWidth = 1040f;
    private const float MainHeight = 720f;
    private const float Gap = 24f;
    private const float Offset = -24f;
    private const float IconSize = 46f;
    private const float TabsHeight = 46f;

    /// <summary>
    /// Order of the side buttons. It also decides which type is picked by default when nothing is
    /// selected.
    /// </summary>
    private static readonly string[] Types =
    [
        "weapons",
        "shields",
        "armor",
        "ammo",
        "tools",
        "boats",
        "accessories",
        "other",
    ];

    /// <summary>
    /// Null until Build succeeds, and null again after Dispose, which makes the next Open rebuild
    /// the UI.
    /// </summary>
    private static AscensionScreen? _screen;
    private static GameObject? _root;
    private static GameObject? _tooltip;
    private static RectTransform _side = null!;
    private static RectTransform _body = null!;
    private static RectTransform _tabs = null!;
    private static TMP_Text _heading = null!;
    private static ScrollRect _scroll = null!;
    private static ScrollRect _tabScroll = null!;
    /// <summary>
    /// _type and _group are the current selection, with an empty group meaning "all". The _drawn*
    /// fields hold what was last drawn, _version -1 means "redraw on next Tick", and _closed is the
    /// frame on which Close last ran.
    /// </summary>
    private static string _type = "";
    private static string _group = "";
    private static string _drawnType = "";
    private static string _drawnGroup = "";
    private static int _version = -1;
    private static int _closed = -1;
    private static bool _drawnBypass;

    /// <summary>
    /// Reports false while the screen is playing its closing state, so Toggle opens again instead
    /// of closing twice.
    /// </summary>
    internal static bool IsOpen =>
        _root && _root!.activeSelf && !(_screen?.Closing ?? false);

    /// <summary>
    /// True only during the frame in which Close ran.
    /// </summary>
    internal static bool ClosedThisFrame => _closed == Time.frameCount;

    private static string L(string key, params string[] words) =>
        AscensionKit.L(key, words);

    internal static void Toggle()
    {
        if (IsOpen)
        {
            Close();
            return;
        }

        Open();
    }

    /// <summary>
    /// Does nothing when requirements are inactive or the local player is missing or dead.
    /// DeferOpen may postpone the call by handing Open back to the screen.
    /// </summary>
    internal static void Open()
    {
        var player = Player.m_localPlayer;
        if (!AscensionPlugin.RequirementsActive || !player || player.IsDead())
        {
            return;
        }

        if (AscensionScreen.DeferOpen(Open))
        {
            return;
        }

        // Only one of these windows is shown at a time.
        AscensionCompendium.Close();
        AscensionTree.Close();
        AscensionGuildWindow.Close();
        if (!_root)
        {
            Build();
        }

        // Checked a second time because Build leaves _root null when the screen could not be
        // created.
        if (!_root)
        {
            return;
        }

        if (InventoryGui.IsVisible())
        {
            InventoryGui.instance.Hide();
        }

        _root!.transform.SetAsLastSibling();
        _root.SetActive(true);
        _screen!.Show();
        _screen.Fit();
        // Forces the next Tick to redraw, since items may have changed while the window was
        // hidden.
        _version = -1;
        ZCursor.LockState = CursorLockMode.None;
        ZCursor.Show();
    }

    internal static void Close()
    {
        if (!IsOpen)
        {
            return;
        }

        // Recorded before hiding so ClosedThisFrame is true for the rest of this frame.
        _closed = Time.frameCount;
        UITooltip.HideTooltip();
        _screen!.Hide();
        AscensionBar.Refresh();
    }

    /// <summary>
    /// Destroys the UI. _tooltip and the selection survive, so a later Open rebuilds the window
    /// with the same type and group.
    /// </summary>
    internal static void Dispose()
    {
        if (_root)
        {
            Object.Destroy(_root);
        }

        _root = null;
        _screen = null;
        _version = -1;
    }

    /// <summary>
    /// Called every frame. It closes the window when the player is gone or dead or requirements are
    /// switched off. Otherwise it redraws only when the data version, bypass flag, type or group
    /// differ from the last drawn values.
    /// </summary>
    internal static void Tick()
    {
        if (!IsOpen)
        {
            return;
        }

        if (!Player.m_localPlayer || Player.m_localPlayer.IsDead())
        {
            Close();
            return;
        }

        if (!AscensionPlugin.RequirementsActive)
        {
            Close();
            return;
        }

        var version = AscensionRequirements.Version;
        var bypass = AscensionRequirements.Bypass;
        if (version == _version
            && _type == _drawnType
            && _group == _drawnGroup
            && bypass == _drawnBypass)
        {
            return;
        }

        _drawnBypass = bypass;
        _version = version;
        _drawnGroup = _group;
        _drawnType = _type;
        Draw();
    }

    /// <summary>
    /// Creates the screen and its panels once. The list area is then shrunk from the top so a
    /// horizontally scrolling tab strip fits above it.
    /// </summary>
    private static void Build()
    {
        _screen = AscensionScreen.Create(
            "VikingsAscensionRequirements",
            L("$va_req_title"),
            Close);
        if (_screen == null)
        {
            return;
        }

        _root = _screen.Root!;
        _screen.Decorate();
        _screen.Navigation(AscensionWindow.Requirements);
        (_side, _body, _heading, _scroll) = _screen.Panels(
            SideWidth,
            MainWidth,
            MainHeight,
            Gap,
            Offset);
        var contentRect = (RectTransform)_scroll.transform;
        // Lowers the list's top edge by 58 units (46 for the tabs plus 12 spacing).
        contentRect.offsetMax = new(
            contentRect.offsetMax.x,
            contentRect.offsetMax.y - TabsHeight - 12f);
        // The clip rect hides tabs that overflow. Its transparent Image gives it a graphic so it
        // can take pointer input for scrolling.
        var clipRect = AscensionKit.Rect(contentRect.parent, "Tabs");
        var clip = clipRect.gameObject;
        clipRect.anchorMin = new(0f, 1f);
        clipRect.anchorMax = Vector2.one;
        clipRect.pivot = new(0.5f, 1f);
        clipRect.offsetMin = new(28f, -132f);
        clipRect.offsetMax = new(-28f, -78f);
        clip.AddComponent<RectMask2D>();
        clip.AddComponent<Image>().color = Color.clear;
        _tabs = AscensionKit.Rect(clipRect.transform, "Content");
        _tabs.anchorMin = _tabs.anchorMax = _tabs.pivot = new(0f, 1f);
        _tabs.sizeDelta = new(0f, TabsHeight + 8f);
        AscensionKit.Row(_tabs.gameObject, 10f).childAlignment = TextAnchor.UpperLeft;
        // Widens the tab content to the preferred width of all tabs, so the clamped ScrollRect has
        // something to scroll once the tabs are wider than the clip.
        _tabs.gameObject.AddComponent<ContentSizeFitter>().horizontalFit =
            ContentSizeFitter.FitMode.PreferredSize;
        _tabScroll = clip.AddComponent<ScrollRect>();
        _tabScroll.viewport = clipRect;
        _tabScroll.content = _tabs;
        _tabScroll.horizontal = true;
        _tabScroll.vertical = false;
        _tabScroll.movementType = ScrollRect.MovementType.Clamped;
        _tabScroll.scrollSensitivity = 180f;
        _screen.Hint(AscensionScreen.Key("$va_key_esc", "$va_ctrl_esc"));

        // Borrows the tooltip prefab from the inventory grid's element. If any part is missing,
        // _tooltip stays null and cards get no tooltips.
        var grid = InventoryGui.instance ? InventoryGui.instance.m_playerGrid : null;
        _tooltip = grid
            && grid!.m_elementPrefab
            && grid.m_elementPrefab.TryGetComponent(out UITooltip tooltip)
                ? tooltip.m_tooltipPrefab
                : null;
        // Built hidden; only Open shows it.
        _root.SetActive(false);
    }

    /// <summary>
    /// Collects every requirement entry not marked Blocked. The key is first looked up as an item.
    /// If that fails, it is looked up as a buildable piece, and keys that are neither are dropped.
    /// Pieces are always Known, have no Item and no group, and are typed "boats" when they carry a
    /// Ship, otherwise "other".
    /// </summary>
    private static List<Entry> Entries()
    {
        var result = new List<Entry>();
        var player = Player.m_localPlayer;
        if (!ObjectDB.instance || !player)
        {
            return result;
        }

        foreach (var pair in AscensionRequirements.Items)
        {
            if (pair.Value.Blocked)
            {
                continue;
            }

            var prefab = ObjectDB.instance.GetItemPrefab(pair.Key);
            if (!prefab || !prefab.TryGetComponent(out ItemDrop drop))
            {
                var buildPrefab = ZNetScene.instance
                    ? ZNetScene.instance.GetPrefab(pair.Key)
                    : null;
                if (buildPrefab && buildPrefab!.TryGetComponent(out Piece piece))
                {
                    result.Add(
                        new()
                        {
                            Icon = piece.m_icon,
                            Name = piece.m_name,
                            Rule = pair.Value,
                            Type = buildPrefab.TryGetComponent(out Ship _) ? "boats" : "other",
                            Known = true,
                        });
                }

                continue;
            }

            var data = drop.m_itemData;
            var shared = data.m_shared;
            // An item counts as known when bypass is on or the player knows its recipe or its
            // material; unknown items are drawn as silhouettes.
            var known = AscensionRequirements.Bypass
                || player.IsRecipeKnown(shared.m_name)
                || player.IsMaterialKnown(shared.m_name);
            var entry = new Entry
            {
                Item = data,
                Icon = data.GetIcon(),
                Name = shared.m_name,
                Rule = pair.Value,
                Known = known,
            };
            Classify(entry);
            result.Add(entry);
        }

        return result;
    }

    /// <summary>
    /// Sets Type and Group for an item entry. The tool test comes first, so a two-handed weapon
    /// that deals pickaxe damage (m_pickaxe 5, for example) is listed under "tools" and grouped by
    /// its skill, not under "weapons".
    /// </summary>
    private static void Classify(Entry entry)
    {
        var shared = entry.Item!.m_shared;
        if (shared.m_itemType == ItemDrop.ItemData.ItemType.Tool
            || shared.m_skillType == Skills.SkillType.Pickaxes
            || shared.m_skillType == Skills.SkillType.WoodCutting
            || shared.m_skillType == Skills.SkillType.Fishing
            || shared.m_damages.m_pickaxe > 0f)
        {
            entry.Type = "tools";
            entry.Group = SkillName(shared.m_skillType);
            return;
        }

        switch (shared.m_itemType)
        {
            case ItemDrop.ItemData.ItemType.OneHandedWeapon:
            case ItemDrop.ItemData.ItemType.Bow:
            case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
            case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
                entry.Type = "weapons";
                entry.Group = SkillName(shared.m_skillType);
                break;
            case ItemDrop.ItemData.ItemType.Shield:
                entry.Type = "shields";
                break;
            case ItemDrop.ItemData.ItemType.Helmet:
            case ItemDrop.ItemData.ItemType.Chest:
            case ItemDrop.ItemData.ItemType.Legs:
            case ItemDrop.ItemData.ItemType.Hands:
            case ItemDrop.ItemData.ItemType.Shoulder:
                entry.Type = "armor";
                // Builds the group name from the slot, e.g. Helmet becomes "$va_req_slot_helmet".
                entry.Group = L("$va_req_slot_" + shared.m_itemType.ToString().ToLowerInvariant());
                break;
            case ItemDrop.ItemData.ItemType.Ammo:
            case ItemDrop.ItemData.ItemType.AmmoNonEquipable:
                entry.Type = "ammo";
                // Ammo without an ammo type stays ungrouped.
                entry.Group = string.IsNullOrEmpty(shared.m_ammoType)
                    ? ""
                    : L(shared.m_ammoType);
                break;
            case ItemDrop.ItemData.ItemType.Utility:
            case ItemDrop.ItemData.ItemType.Trinket:
                entry.Type = "accessories";
                break;
            default:
                entry.Type = "other";
                break;
        }
    }

    /// <summary>
    /// Returns "" for no skill, and also when the lookup result starts with "[" or "$", treating
    /// that as an untranslated key. An empty group shows the entry under "all" with no section
    /// heading.
    /// </summary>
    private static string SkillName(Skills.SkillType skill)
    {
        if (skill == Skills.SkillType.None)
        {
            return "";
        }

        var text = L("$skill_" + skill.ToString().ToLowerInvariant());
        return text.StartsWith("[") || text.StartsWith("$") ? "" : text;
    }

    /// <summary>
    /// Children whose LayoutElement ignores layout are kept as panel decoration. The rest are
    /// deactivated before Destroy, because Unity destroys objects only at the end of the frame and
    /// they would otherwise still show and take layout space in the redraw.
    /// </summary>
    private static void Clear(Transform parent)
    {
        foreach (Transform child in parent)
        {
            if (child.TryGetComponent(out LayoutElement element) && element.ignoreLayout)
            {
                continue;
            }

            child.gameObject.SetActive(false);
            Object.Destroy(child.gameObject);
        }
    }

    /// <summary>
    /// The selected button takes the parchment accent and border; labels shrink from 16 down to 12
    /// to fit.
    /// </summary>
    private static AscensionButton Button(
        Transform parent,
        string text,
        Action action,
        float width,
        Color accent,
        bool current)
    {
        var button = AscensionButton.Create(
            parent,
            text,
            width,
            40f,
            () => action(),
            current ? AscensionArt.Parchment : accent);
        button.Label.fontSize = 16f;
        button.Label.characterSpacing = 2f;
        button.Label.enableAutoSizing = true;
        button.Label.fontSizeMin = 12f;
        button.Label.fontSizeMax = 16f;
        if (current)
        {
            button.Border.color = AscensionArt.Parchment;
        }

        return button;
    }

    /// <summary>
    /// Rebuilds the side buttons, heading, tabs and cards from a fresh Entries() list. The clicks
    /// only change selection fields and reset _version, and the redraw happens on the next Tick.
    /// </summary>
    private static void Draw()
    {
        UITooltip.HideTooltip();
        var entries = Entries();
        if (!Types.Contains(_type))
        {
            // On first draw _type is "", so the first type in Types order that has any entry is
            // chosen. If there are no entries at all, "weapons" is used.
            _type = Types.FirstOrDefault(type => entries.Any(entry => entry.Type == type)) ?? Types[0];
        }

        Clear(_side);
        var category = AscensionKit.Text(
            _side,
            "Section",
            L("$va_req_types").ToUpperInvariant(),
            15f,
            AscensionArt.Gold,
            TextAlignmentOptions.BottomLeft);
        category.characterSpacing = 5f;
        category.fontStyle = FontStyles.Bold;
        AscensionKit.Layout(category, 34f);
        foreach (var type in Types)
        {
            Button(
                _side,
                L("$va_req_type_" + type),
                () =>
                {
                    if (_type != type)
                    {
                        AscensionAudio.Play("SkillTree_Tab", 0.08f);
                    }

                    _type = type;
                    // Switching type clears the group and scrolls the tab strip back to its start.
                    _group = "";
                    _version = -1;
                    _tabScroll.horizontalNormalizedPosition = 0f;
                },
                256f,
                AscensionArt.GoldDim,
                type == _type);
        }

        _heading.text = L("$va_req_type_" + _type).ToUpperInvariant()
            + "\n<size=14>" + Summary() + "</size>";
        _heading.richText = true;
        _heading.characterSpacing = 0f;
        _heading.color = AscensionArt.Gold;
        Clear(_body);
        Clear(_tabs);
        var filtered = entries.Where(entry => entry.Type == _type).ToList();
        // Includes "" when some entries are ungrouped; the tab loop below skips it, and those
        // entries only appear under "all".
        var groups = filtered.Select(entry => entry.Group).Distinct().OrderBy(group => group).ToList();
        // A group that no longer exists for this type, after data changes or a type switch, falls
        // back to "all".
        if (_group.Length > 0 && !groups.Contains(_group))
        {
            _group = "";
        }

        Transform? selectedTab = null;
        var all = Button(
            _tabs,
            L("$va_req_all") + " (" + filtered.Count + ")",
            () =>
            {
                if (_group.Length > 0)
                {
                    AscensionAudio.Play("SkillTree_Tab", 0.08f);
                }

                _group = "";
                _version = -1;
            },
            140f,
            AscensionArt.GoldDim,
            _group.Length == 0);
        if (_group.Length == 0)
        {
            selectedTab = all.transform;
        }

        foreach (var group in groups.Where(group => group.Length > 0))
        {
            var tab = Button(
                _tabs,
                group + " (" + filtered.Count(entry => entry.Group == group) + ")",
                () =>
                {
                    if (_group != group)
                    {
                        AscensionAudio.Play("SkillTree_Tab", 0.08f);
                    }

                    _group = group;
                    _version = -1;
                },
                170f,
                AscensionArt.GoldDim,
                group == _group);
            if (group == _group)
            {
                selectedTab = tab.transform;
            }
        }

        if (selectedTab)
        {
            AscensionTabs.Point("requirements", _tabs, selectedTab!);
        }

        if (_group.Length > 0)
        {
            filtered = filtered.Where(entry => entry.Group == _group).ToList();
        }

        if (filtered.Count == 0)
        {
            Label(L("$va_req_empty"), 17f, 60f, AscensionArt.Grey);
        }

        // Ordered by group name, so the ungrouped section ("") comes first and gets no heading.
        foreach (var section in filtered.GroupBy(entry => entry.Group).OrderBy(group => group.Key))
        {
            if (section.Key.Length > 0)
            {
                Section(section.Key);
            }

            foreach (var entry in section
                .OrderBy(entry => entry.Rule.Options.Count == 0
                    ? 0
                    : entry.Rule.Options.Values.Max())
                .ThenBy(entry => entry.Known ? L(entry.Name) : "\uFFFF"))
            {
                Card(entry);
            }
        }

        // Jumps the list back to the top after every redraw.
        _scroll.verticalNormalizedPosition = 1f;
    }

    /// <summary>
    /// Builds the heading line: the primary class with its points (only when a primary class is
    /// set), then each passive attribute with its requirement points, joined by a middle dot.
    /// </summary>
    private static string Summary()
    {
        var entries = new List<string>();
        var primary = AscensionProgression.PrimaryClass;
        if (primary.Length > 0)
        {
            entries.Add(AscensionArt.Colored(
                AscensionArt.Gold,
                AscensionRequirements.Name(primary)
                    + ": " + AscensionProgression.ClassPoints(primary)));
        }

        foreach (var attribute in PassiveAttributes.Options)
        {
            var name = PassiveAttributes.Effect(attribute);
            entries.Add(AscensionArt.Colored(
                AscensionTree.AttributeColor(attribute),
                AscensionRequirements.Name(name)
                    + ": " + AscensionKit.Number(AscensionProgression.RequirementPoints(name))));
        }

        return string.Join("  ·  ", entries);
    }

    private static void Label(string text, float size, float height, Color color)
    {
        var label = AscensionKit.Text(_body, "Text", text, size, color);
        AscensionKit.Layout(AscensionKit.Body(label), height);
    }

    private static void Section(string text)
    {
        var label = AscensionKit.Text(
            _body,
            "Section",
            text.ToUpperInvariant(),
            15f,
            AscensionArt.Gold,
            TextAlignmentOptions.BottomLeft);
        label.characterSpacing = 5f;
        label.fontStyle = FontStyles.Bold;
        AscensionKit.Layout(label, 34f);
    }

    /// <summary>
    /// One card: icon, name and rule details, and an allowed or locked label. Bypass marks every
    /// card as allowed.
    /// </summary>
    private static void Card(Entry entry)
    {
        var met = AscensionRequirements.Bypass
            || entry.Rule.Allows(AscensionProgression.RequirementTotals, AscensionProgression.PrimaryClass);
        var card = AscensionKit.Rect(_body, "Item");
        var (fill, _) = AscensionKit.Plaque(
            card,
            new(0.055f, 0.046f, 0.038f, 0.92f),
            met ? AscensionArt.Gold : AscensionArt.GoldDim);
        fill.raycastTarget = true;
        // Marks the plaque's pieces to be ignored by the row layout, so the row arranges only the
        // icon, text and state label.
        foreach (Transform child in card)
        {
            child.gameObject.AddComponent<LayoutElement>().ignoreLayout = true;
        }

        var layout = AscensionKit.Row(card.gameObject, 16f);
        layout.padding = new(14, 18, 8, 8);
        layout.childAlignment = TextAnchor.MiddleLeft;
        var icon = AscensionKit.Image(
            card,
            "Icon",
            entry.Icon,
            entry.Known ? Color.white : new(0f, 0f, 0f, 0.92f),
            new(IconSize, IconSize),
            Vector2.zero);
        icon.preserveAspect = true;
        AscensionKit.Layout(icon, IconSize, IconSize);
        var name = entry.Known ? L(entry.Name) : "???";
        var details = AscensionRequirements.Details(entry.Rule).Trim();
        var text = "<size=18>" + AscensionArt.Colored(entry.Known ? AscensionArt.Parchment : AscensionArt.Grey, name)
            + "</size>\n<size=14>" + details + "</size>";
        var label = AscensionKit.Body(AscensionKit.Text(card, "Name", text, 18f, AscensionArt.Parchment));
        label.richText = true;
        // Estimates the text width as the body width minus 246 units for the icon, state column
        // and padding, with 200 as the floor. The text's height then sets the card height.
        var width = Mathf.Max(200f, _body.rect.width - 246f);
        var height = Mathf.Max(IconSize, label.GetPreferredValues(text, width, float.PositiveInfinity).y);
        AscensionKit.Layout(label, height, flexibleWidth: 1f);
        var state = AscensionKit.Text(
            card,
            "State",
            L(met ? "$va_req_allowed" : "$va_req_locked"),
            17f,
            met ? AscensionArt.Pending : AscensionArt.Refund,
            TextAlignmentOptions.MidlineRight);
        AscensionKit.Layout(AscensionKit.Body(state), IconSize, 136f);
        // Adds 16 for the row's 8 top and 8 bottom padding; e.g. a 60-unit text block gives a
        // 76-unit card.
        AscensionKit.Layout(card, height + 16f);

        if (!_tooltip)
        {
            return;
        }

        var help = card.gameObject.AddComponent<UITooltip>();
        help.m_tooltipPrefab = _tooltip;
        if (entry.Known)
        {
            // Piece entries have no Item, so their tooltip body falls back to the localized name.
            help.Set(entry.Name, entry.Item != null ? entry.Item.GetTooltip(-1) : L(entry.Name));
            return;
        }

        help.Set("???", L("$va_req_unknown"));
    }

    /// <summary>
    /// Per-row data. Item is null for buildable pieces; Type and Group are filled by Entries or
    /// Classify.
    /// </summary>
    private sealed class Entry
    {
        internal ItemDrop.ItemData? Item;
        internal Sprite? Icon;
        internal ItemRequirement Rule = null!;
        internal bool Known;
        internal string Name = "";
        internal string Type = "";
        internal string Group = "";
    }
}

/// <summary>
/// Registers requirement checks as an ammo validator with the quiver add-on, but only when that
/// add-on is loaded. Any exception is logged and treated as not registered, after which the other
/// calls here do nothing or return null.
/// </summary>
internal static class AscensionArcherCompatibility
{
    internal const string Guid = "caldebex.Vikings_Archer";
    private static bool _registered;

    internal static void Register()
    {
        if (!Chainloader.PluginInfos.ContainsKey(Guid))
        {
            return;
        }

        try
        {
            _registered = Bridge.Register();
        }
        catch (Exception error)
        {
            _registered = false;
            AscensionPlugin.Warn(
                "Vikings_Archer quiver support unavailable: " + error.Message);
        }
    }

    internal static void Shutdown()
    {
        if (_registered)
        {
            try
            {
                Bridge.Unregister();
            }
            catch (Exception error)
            {
                AscensionPlugin.Warn(
                    "Vikings_Archer quiver support could not be removed: " + error.Message);
            }
        }

        // Reset even when unregistering threw, so a later Register starts clean.
        _registered = false;
    }

    internal static void ClearInvalidAmmo()
    {
        if (_registered)
        {
            Bridge.Clear();
        }
    }

    /// <summary>
    /// Returns null when not registered or when no equipped quiver ammo of this type is found.
    /// </summary>
    internal static ItemDrop.ItemData? RawAmmo(Humanoid player, string type)
    {
        return !_registered ? null : Bridge.RawAmmo(player, type);
    }

    /// <summary>
    /// Every reference to the quiver API sits in these non-inlined methods. The outer methods call
    /// them only after checking that the add-on is loaded or registered.
    /// </summary>
    private static class Bridge
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static bool Register() =>
            VikingsArcherQuiverAPI.RegisterAmmoValidator(
                AscensionPlugin.ModGuid,
                AscensionRequirements.CanUse);

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void Unregister() =>
            VikingsArcherQuiverAPI.UnregisterAmmoValidator(
                AscensionPlugin.ModGuid);

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void Clear() =>
            VikingsArcherQuiverAPI.ClearInvalidEquippedArrow(Player.m_localPlayer);

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static ItemDrop.ItemData? RawAmmo(Humanoid player, string type)
        {
            return VikingsArcherQuiverAPI.TryFindRawEquippedQuiverAmmo(player, type, out var item)
                ? item
                : null;
        }
    }
}
}
