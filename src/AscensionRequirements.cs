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
                label = pair.Key == "explorer"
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
