/*
 * Keeps rune sockets in an item's custom data as a comma-separated list of key:rank entries,
 * parses them through a bounded cache keyed by the raw string, and writes them back while
 * notifying the rune system. A Harmony patch around workbench crafting remembers a socketed item
 * before an upgrade. If the same prefab then sits at its grid slot, the sockets and last-stand
 * data are copied onto it; otherwise the runes go back to the player. Socket opening costs come
 * from a per-tier semicolon list, with the tier taken from a per-prefab override or else from the
 * recipe's materials.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace VikingsAscension;

internal static class AscensionSockets
{
  internal const int Limit = 10;
  internal const string DataKey = "VAsc_Sockets";
  /// <summary>
  /// Parsed arrays are shared by every item whose raw string matches, so callers must treat them as
  /// read-only.
  /// </summary>
  private static readonly Dictionary<string, RuneSocket[]> Cache = new();
  private static readonly RuneSocket[] Empty = Array.Empty<RuneSocket>();

  internal static IReadOnlyList<RuneSocket> Read(ItemDrop.ItemData? item)
  {
    if (item == null || !item.m_customData.TryGetValue(DataKey, out var raw) || raw.Length == 0) return Empty;
    if (Cache.TryGetValue(raw, out var cached)) return cached;
    var parts = raw.Split(',');
    var sockets = new RuneSocket[parts.Length];
    var seen = new HashSet<string>(StringComparer.Ordinal);
    for (var i = 0; i < parts.Length; ++i)
    {
      var part = parts[i].Trim();
      // A "-" or blank entry leaves that index at its default value, so later sockets keep their
      // positions.
      if (part == "-" || part.Length == 0) continue;
      var pair = part.Split(':');
      // An entry is active only with a known key, an integer rank and the key's first appearance;
      // duplicates and malformed text become inactive and keep their raw text. Ranks are clamped
      // to 1..9, so 12 becomes 9 and 0 becomes 1.
      if (pair.Length == 2 && AscensionRunes.ByKey.ContainsKey(pair[0]) &&
          int.TryParse(pair[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var rank) && seen.Add(pair[0]))
        sockets[i] = new RuneSocket(pair[0], Math.Max(1, Math.Min(rank, AscensionRunes.MaxLevel)));
      else sockets[i] = RuneSocket.Inactive(part);
    }
    // The cache is emptied all at once when it reaches 512 entries rather than evicting single
    // strings.
    if (Cache.Count >= 512) Cache.Clear();
    Cache[raw] = sockets;
    return sockets;
  }

  internal static void Write(ItemDrop.ItemData item, IReadOnlyList<RuneSocket> sockets)
  {
    // Occupied sockets become key:rank, inactive ones get their original text back and the rest
    // get "-", so a Read then Write keeps both positions and unrecognised entries.
    item.m_customData[DataKey] = string.Join(",", sockets.Select(slot => slot.Occupied ? $"{slot.Key}:{slot.Rank.ToString(CultureInfo.InvariantCulture)}" : slot.IsInactive ? slot.Raw : "-"));
    AscensionRunes.EquipmentChanged(item);
  }

  internal static bool TryRune(ItemDrop.ItemData? item, out string key)
  {
    key = "";
    // Items without a drop prefab cannot be matched to a rune.
    if (item == null || !item.m_dropPrefab) return false;
    return AscensionRunes.ByPrefab.TryGetValue(item.m_dropPrefab.name, out key);
  }

  /// <summary>
  /// Uses the same 1..9 clamp as parsed ranks.
  /// </summary>
  internal static int Rank(ItemDrop.ItemData rune) => Math.Max(1, Math.Min(rune.m_quality, AscensionRunes.MaxLevel));

  internal static ItemDrop.ItemData? CreateRune(RuneSocket slot)
  {
    if (!slot.Occupied || !ObjectDB.instance) return null;
    var prefab = ObjectDB.instance.GetItemPrefab(AscensionRunes.ByKey[slot.Key].Prefab); ItemDrop drop;
    if (!prefab || !prefab.TryGetComponent(out drop)) return null;
    // The clone is a single rune whose quality carries the socket's rank.
    var item = drop.m_itemData.Clone(); item.m_dropPrefab = prefab; item.m_stack = 1; item.m_quality = slot.Rank; return item;
  }

  internal static Sprite? Icon(RuneSocket slot)
  {
    if (!slot.Occupied || !ObjectDB.instance || !AscensionRunes.ByKey.TryGetValue(slot.Key, out var rune)) return null;
    var prefab = ObjectDB.instance.GetItemPrefab(rune.Prefab); return prefab && prefab.TryGetComponent<ItemDrop>(out var drop) ? drop.m_itemData.GetIcon() : null;
  }
}

/// <summary>
/// The prefix records the item only if it has sockets and is in the player's inventory. In the
/// postfix, an item still in the inventory means nothing was consumed. Otherwise the item at the
/// old grid position must share the drop prefab to receive the sockets and last-stand value; if
/// not, the runes are returned to the player.
/// </summary>
[HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.DoCrafting))]
internal static class AscensionSocketItemUpgrade { [HarmonyPrefix] private static void Prefix(InventoryGui __instance, Player player, out ItemDrop.ItemData? __state) { var item = __instance.m_craftUpgradeItem; __state = item != null && AscensionSockets.Read(item).Count > 0 && player.GetInventory().ContainsItem(item) ? item : null; } [HarmonyPostfix] private static void Postfix(Player player, ItemDrop.ItemData? __state) { if (__state == null) return; var inventory = player.GetInventory(); if (inventory.ContainsItem(__state)) return; var replacement = inventory.GetItemAt(__state.m_gridPos.x, __state.m_gridPos.y); if (replacement == null || replacement.m_dropPrefab != __state.m_dropPrefab) { AscensionRuneActions.ReturnRunes(player, __state); return; } AscensionSockets.Write(replacement, AscensionSockets.Read(__state)); if (__state.m_customData.TryGetValue(AscensionRunes.LastStandKey, out var lastStand)) replacement.m_customData[AscensionRunes.LastStandKey] = lastStand; inventory.Changed(false, false); } }

internal static class AscensionSocketMaterials
{
  /// <summary>
  /// Each index is a tier, shared with Defaults and Markers.
  /// </summary>
  internal static readonly string[] Biomes = ["Meadows", "BlackForest", "Swamp", "Ocean", "Mountain", "Plains", "Mistlands", "AshLands", "DeepNorth"];
  internal static readonly string[] Defaults =
  [
    "Coins:250;Coins:250;Coins:250;Coins:250;Coins:250;Coins:250;Coins:250;Coins:250;Coins:250;Coins:250",
    "Coins:350;Coins:350;Coins:350;Coins:350;Coins:350;Coins:350;Coins:350;Coins:350;Coins:350;Coins:350",
    "Coins:450;Coins:450;Coins:450;Coins:450;Coins:450;Coins:450;Coins:450;Coins:450;Coins:450;Coins:450",
    "Coins:550;Coins:550;Coins:550;Coins:550;Coins:550;Coins:550;Coins:550;Coins:550;Coins:550;Coins:550",
    "Coins:650;Coins:650;Coins:650;Coins:650;Coins:650;Coins:650;Coins:650;Coins:650;Coins:650;Coins:650",
    "Coins:750;Coins:750;Coins:750;Coins:750;Coins:750;Coins:750;Coins:750;Coins:750;Coins:750;Coins:750",
    "Coins:850;Coins:850;Coins:850;Coins:850;Coins:850;Coins:850;Coins:850;Coins:850;Coins:850;Coins:850",
    "Coins:950;Coins:950;Coins:950;Coins:950;Coins:950;Coins:950;Coins:950;Coins:950;Coins:950;Coins:950",
    "Coins:1000;Coins:1000;Coins:1000;Coins:1000;Coins:1000;Coins:1000;Coins:1000;Coins:1000;Coins:1000;Coins:1000",
  ];
  /// <summary>
  /// Index 0 is empty because tier 0 is the fallback when no marker material matches.
  /// </summary>
  private static readonly string[][] Markers =
  [
    [], ["Bronze", "Copper", "Tin", "CoreWood", "RoundLog", "TrollHide", "BoneFragments", "FineWood"], ["Iron", "AncientBark", "ElderBark", "Root", "Guck"], ["Chitin"], ["Silver", "Obsidian", "WolfPelt", "WolfFang", "Crystal", "FreezeGland", "WolfHairBundle"],
    ["BlackMetal", "LoxPelt", "Needle", "LinenThread", "Tar"], ["Eitr", "Carapace", "Mandible", "ScaleHide", "YggdrasilWood", "Softtissue"],
    ["FlametalNew", "Flametal", "AskHide", "AsksvinHide", "MorgenSinew", "MorgenHeart", "Ashwood", "CharredBone"], ["Gold", "SealHide", "MooseHide", "Frostwood", "GoldOre"]
  ];

  internal static string GetCost(ItemDrop.ItemData item, int socket)
  {
    // ObjectDB.instance is used without a check, so this must run once the object database exists.
    var tier = 0; var recipe = ObjectDB.instance.GetRecipe(item);
    // A per-prefab tier wins. Otherwise tiers are scanned from highest down, so a recipe using
    // both Iron and Bronze gets tier 2.
    if (item.m_dropPrefab && AscensionPlugin.SocketBiomeByPrefab.TryGetValue(item.m_dropPrefab.name, out var itemTier)) tier = itemTier;
    else if (recipe) for (var i = Markers.Length - 1; i > 0; --i) if (recipe.m_resources.Any(resource => resource.m_resItem && Markers[i].Contains(resource.m_resItem.name, StringComparer.OrdinalIgnoreCase))) { tier = i; break; }
    var costs = AscensionPlugin.SocketCosts[tier].Value.Split(';');
    // Walks back from the socket index to the nearest non-blank entry. With ten entries, socket 12
    // starts at index 9. All blanks, or a negative socket, give "disabled".
    for (var i = Math.Min(socket, costs.Length - 1); i >= 0; --i) { var value = costs[i].Trim(); if (value.Length != 0) return value; }
    return "disabled";
  }
}

/// <summary>
/// What opening a socket spends, chosen by the SocketCostMode setting. A failed attempt breaks the
/// item in every mode but CostsItems. Materials are paid in every mode but ItemMayBreak, always
/// except in BreakOrCost, where they are paid only on success because breaking the item takes
/// their place. None is the code's name for ItemMayBreak: no materials are spent.
/// </summary>
internal enum AscensionSocketCost { ItemMayBreak, CostsItems, BreakOrCost, BreakAndCost, None = ItemMayBreak }
