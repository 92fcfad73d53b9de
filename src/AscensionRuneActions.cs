/*
 * Carries out the player's socket and rune actions on equipment: opening sockets, inserting,
 * swapping, extracting and reordering runes, upgrading rune rank with evolution stones, and
 * refining three stones into the next tier. Each action checks its preconditions first. It then
 * reads the item's socket array through AscensionSockets, changes a copy and writes it back,
 * refreshes the inventory and plays a success or fail sound. It returns a localization key, or an
 * empty string, for Report to show. Chance outcomes go through Roll, and items with no room go
 * through Place and Drop. Parsed socket costs are cached in static fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace VikingsAscension;

internal static class AscensionRuneActions
{
    /// <summary>
    /// Result keys returned by the actions; an empty result means Report shows nothing.
    /// </summary>
    internal const string Inserted = "$va_socket_inserted", Extracted = "$va_socket_extracted";
    internal const string Swapped = "$va_socket_swapped", Opened = "$va_socket_opened";
    internal const string Upgraded = "$va_socket_rune_upgraded", Unavailable = "$va_socket_unavailable";
    internal const string RuneBroken = "$va_socket_rune_broken";
    internal const string Refined = "$va_stone_refined", RefineFailed = "$va_stone_refine_failed";
    /// <summary>
    /// Single-entry cache for Costs: the parsed list is reused only while both the cost text and
    /// the ObjectDB instance match the last call.
    /// </summary>
    static string _costText;
    static ObjectDB _costDatabase;
    static Piece.Requirement[] _costs;

    /// <summary>
    /// Shared gate: plugin enabled, and the local player is alive and holds the item. With
    /// needsStation the player must be at the rune station within its use distance; otherwise the
    /// inventory screen must be open.
    /// </summary>
    static bool Available(Player player, ItemDrop.ItemData item, bool needsStation = true) =>
        AscensionPlugin.Enabled.Value && !player.IsDead() && player == Player.m_localPlayer && player.GetInventory().ContainsItem(item) &&
        (needsStation ? AscensionRuneStation.AtStation(player) && player.GetCurrentCraftingStation().InUseDistance(player) : InventoryGui.IsVisible());

    internal static bool SocketingAllowed(Player player) => player != null && (!AscensionPlugin.SocketRequireStation.Value || AscensionRuneStation.AtStation(player));
    /// <summary>
    /// With station limiting on and a current station, the cap is the lower of config and station
    /// level; for example, a limit of 5 at a level 3 station gives 3.
    /// </summary>
    internal static int Limit(Player player)
    {
        var configured = AscensionPlugin.SocketLimit.Value; var station = player.GetCurrentCraftingStation();
        return AscensionPlugin.SocketLimitByStation.Value && station ? Math.Min(configured, station.GetLevel()) : configured;
    }
    internal static bool CostsMaterials => AscensionPlugin.SocketCostMode.Value != AscensionSocketCost.None;
    /// <summary>
    /// Failure breaks equipment in every cost mode except CostsItems, so also when materials cost
    /// nothing.
    /// </summary>
    internal static bool CanBreakEquipment => AscensionPlugin.SocketCostMode.Value != AscensionSocketCost.CostsItems;
    /// <summary>
    /// Requirements to open socket number slot, counted from zero. An empty array means free and
    /// null means opening is refused: slot outside 0–9, no database, "disabled" text, a parse
    /// result of null or empty, or one item named twice.
    /// </summary>
    internal static Piece.Requirement[] Costs(ItemDrop.ItemData item, int slot)
    {
        if (!CostsMaterials) return Array.Empty<Piece.Requirement>();
        if (!ObjectDB.instance || slot is < 0 or >= AscensionSockets.Limit) return null;
        var text = AscensionSocketMaterials.GetCost(item, slot);
        if (_costText == text && _costDatabase == ObjectDB.instance) return _costs;
        _costDatabase = ObjectDB.instance; _costText = text;
        _costs = text.Equals("disabled", StringComparison.OrdinalIgnoreCase) ? null :
            AscensionCosts.Parse(_costDatabase, text, "Socket material cost");
        if (_costs != null && (_costs.Length == 0 || _costs.Select(cost => cost.m_resItem.m_itemData.m_shared.m_name).Distinct().Count() != _costs.Length)) _costs = null;
        return _costs;
    }
    internal static bool NoCost(Player player) => player.NoCostCheat() || (ZoneSystem.instance && ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoBuildCost));
    internal static bool HasCosts(Player player, Piece.Requirement[] costs) => NoCost(player) ||
        costs.All(cost => player.GetInventory().CountItems(cost.m_resItem.m_itemData.m_shared.m_name) >= cost.m_amount);
    internal static string OpenBlocker(Player player, ItemDrop.ItemData item)
    {
        if (!AscensionRunes.Eligible(item) || item.m_stack != 1) return Unavailable;
        var slots = AscensionSockets.Read(item); if (slots.Count >= Limit(player)) return "$va_socket_limit";
        var costs = Costs(item, slots.Count); return costs == null || !HasCosts(player, costs) ? "$va_socket_missing_materials" : "";
    }

    internal static string Open(Player player, ItemDrop.ItemData item)
    {
        if (!Available(player, item, true)) return Unavailable;
        var blocker = OpenBlocker(player, item); if (blocker.Length > 0) return blocker;
        var slots = AscensionSockets.Read(item); var costs = Costs(item, slots.Count);
        var noCost = NoCost(player);
        // Taken before consumption so that a successful open can pass the spent materials' cheated
        // flag on to the item.
        var cheatedCost = !noCost && CostsMaterials && player.GetInventory().ItemCheated(costs);
        // The chance entry is indexed by the current socket count, so the first socket uses entry
        // 0. The no-cost cheat always succeeds.
        var success = player.NoCostCheat() || Roll(AscensionPlugin.SocketChances[slots.Count].Value);
        // Materials are paid on success. On failure they are paid too, except in BreakOrCost mode,
        // where breaking the item takes the place of the cost.
        if (!noCost && CostsMaterials && (success || AscensionPlugin.SocketCostMode.Value != AscensionSocketCost.BreakOrCost))
            player.ConsumeResources(costs, 1);
        var inventory = player.GetInventory();
        if (success)
        {
            if (!noCost && CostsMaterials) item.m_cheated |= cheatedCost;
            // Appending a default socket adds one empty socket at the end.
            AscensionSockets.Write(item, slots.Append(default).ToArray()); inventory.Changed(); Feedback(player, true); return Opened;
        }
        // The broken item is removed, and its runes and part of its recipe materials go back to
        // the player or to the ground.
        if (CanBreakEquipment)
        {
            player.UnequipItem(item); inventory.RemoveItem(item);
            ReturnRunes(player, item); RecoverMaterials(player, item);
        }
        Feedback(player, false);
        return CanBreakEquipment ? "$va_socket_item_broken" : "$va_socket_open_failed";
    }

    /// <summary>
    /// Checks that a rune may sit in socket index and returns its key. The rune must be enabled,
    /// fit the item, and have durability on the item if it needs it. Its key must not already be in
    /// another socket; the target socket is skipped, so a swap may replace a rune with the same
    /// kind.
    /// </summary>
    static string RuneBlocker(ItemDrop.ItemData item, ItemDrop.ItemData rune, int index, IReadOnlyList<RuneSocket> slots, out string key)
    {
        if (!AscensionSockets.TryRune(rune, out key)) return "$va_socket_pick_rune";
        if (!AscensionRunes.Enabled(key)) return "$va_rune_disabled";
        var effect = AscensionRunes.ByKey[key];
        if (effect.NeedsDurability && !item.m_shared.m_useDurability) return "$va_socket_needs_durability";
        if (!AscensionRunes.Fits(effect, item)) return "$va_socket_incompatible";
        for (var i = 0; i < slots.Count; i++)
            if (i != index && slots[i].Key == key) return "$va_socket_duplicate";
        return "";
    }

    /// <summary>
    /// An occupied target sends the call to Swap. The rune leaves the inventory before the sockets
    /// are written, so a failed removal leaves the item unchanged, and the item takes on the rune's
    /// cheated flag.
    /// </summary>
    internal static string Insert(Player player, ItemDrop.ItemData item, int index, ItemDrop.ItemData rune)
    {
        if (!SocketingAllowed(player)) return "$va_socket_station_required";
        if (!Available(player, item, false) || !Available(player, rune, false) || item.m_stack != 1) return Unavailable;
        var slots = AscensionSockets.Read(item).ToArray();
        // The unsigned cast also rejects negative indexes.
        if ((uint)index >= slots.Length) return Unavailable;
        if (slots[index].Occupied) return Swap(player, item, index, rune);
        var blocked = RuneBlocker(item, rune, index, slots, out var key); if (blocked.Length > 0) return blocked;
        if (!player.GetInventory().RemoveItem(rune, 1)) return Unavailable;
        slots[index] = new RuneSocket(key, AscensionSockets.Rank(rune)); item.m_cheated |= rune.m_cheated;
        AscensionSockets.Write(item, slots); player.GetInventory().Changed(); Feedback(player, true); return Inserted;
    }

    internal static string InsertFirst(Player player, ItemDrop.ItemData item, ItemDrop.ItemData rune)
    {
        var slots = AscensionSockets.Read(item);
        // For example, sockets [occupied, empty, empty] insert into index 1.
        for (var i = 0; i < slots.Count; i++) if (!slots[i].Occupied) return Insert(player, item, i, rune);
        return "$va_socket_no_empty";
    }

    /// <summary>
    /// Reached only from Insert, which already checked the station and availability. The old rune
    /// is rebuilt carrying the item's cheated flag and world level. If the incoming rune was a
    /// single stack, its cell frees up and becomes the old rune's spot; otherwise room must exist
    /// beforehand. The break roll comes after the new rune is written, so a broken old rune is lost
    /// while the swap still stands.
    /// </summary>
    static string Swap(Player player, ItemDrop.ItemData item, int index, ItemDrop.ItemData rune)
    {
        if (!AscensionPlugin.SocketExtraction.Value) return Unavailable;
        var slots = AscensionSockets.Read(item).ToArray();
        var blocked = RuneBlocker(item, rune, index, slots, out var key); if (blocked.Length > 0) return blocked;
        var removed = AscensionSockets.CreateRune(slots[index]); if (removed == null) return Unavailable;
        removed.m_cheated = item.m_cheated;
        removed.m_worldLevel = item.m_worldLevel;
        var inventory = player.GetInventory();
        Vector2i? source = rune.m_stack == 1 ? rune.m_gridPos : null;
        if (source == null && !CanReceive(inventory, removed)) return "$va_socket_inventory_full";
        if (!inventory.RemoveItem(rune, 1)) return Unavailable;
        slots[index] = new RuneSocket(key, AscensionSockets.Rank(rune)); item.m_cheated |= rune.m_cheated;
        AscensionSockets.Write(item, slots);
        var broke = Roll(AscensionPlugin.SocketExtractBreakChance.Value);
        if (!broke) Place(player, removed, source);
        inventory.Changed(); Feedback(player, !broke);
        return broke ? RuneBroken : Swapped;
    }

    internal static string Extract(Player player, ItemDrop.ItemData item, int index, Vector2i? target = default)
    {
        if (!SocketingAllowed(player)) return "$va_socket_station_required";
        if (!Available(player, item, false) || item.m_stack != 1 || !AscensionPlugin.SocketExtraction.Value) return Unavailable;
        var slots = AscensionSockets.Read(item).ToArray();
        if ((uint)index >= slots.Length || !slots[index].Occupied) return Unavailable;
        var removed = AscensionSockets.CreateRune(slots[index]); if (removed == null) return Unavailable;
        removed.m_cheated = item.m_cheated;
        removed.m_worldLevel = item.m_worldLevel;
        var inventory = player.GetInventory();
        // With a chance of 100 the rune always breaks, so free space is needed only below 100.
        var chance = AscensionPlugin.SocketExtractBreakChance.Value;
        var targeted = target.HasValue && Accepts(inventory, removed, target.Value);
        if (chance < 100f && !targeted && !CanReceive(inventory, removed)) return "$va_socket_inventory_full";
        var broke = Roll(chance);
        // If the rune survives but cannot be added, the call returns with the socket left
        // occupied.
        if (!broke && !(targeted ? inventory.AddItem(removed, removed.m_stack, target.Value.x, target.Value.y) : inventory.AddItem(removed)))
            return "$va_socket_inventory_full";
        // The socket is cleared only once the rune is placed or broken.
        slots[index] = default;
        AscensionSockets.Write(item, slots); inventory.Changed(); Feedback(player, !broke); return broke ? RuneBroken : Extracted;
    }

    internal static string Move(Player player, ItemDrop.ItemData item, int from, int to)
    {
        if (!SocketingAllowed(player)) return "$va_socket_station_required";
        if (!Available(player, item, false)) return Unavailable;
        var slots = AscensionSockets.Read(item).ToArray();
        // Invalid or equal indexes do nothing and return an empty result, so Report stays silent;
        // empty sockets can be moved too.
        if (from < 0 || to < 0 || from >= slots.Length || to >= slots.Length || from == to) return "";
        (slots[from], slots[to]) = (slots[to], slots[from]);
        AscensionSockets.Write(item, slots); player.GetInventory().Changed(); return "";
    }

    /// <summary>
    /// A rune of rank n needs a stone of tier n, and the first such stack in inventory order is
    /// used.
    /// </summary>
    internal static ItemDrop.ItemData Material(Player player, ItemDrop.ItemData rune)
    {
        var rank = AscensionSockets.Rank(rune);
        return player.GetInventory().GetAllItems().FirstOrDefault(item => AscensionEvolutionStones.Tier(item) == rank);
    }
    internal static string UpgradeBlocker(Player player, ItemDrop.ItemData rune)
    {
        if (!AscensionSockets.TryRune(rune, out var key)) return Unavailable;
        if (!AscensionRunes.Enabled(key)) return "$va_rune_disabled";
        if (AscensionSockets.Rank(rune) >= AscensionRunes.MaxLevel) return "$va_rune_maxed";
        if (!AscensionEvolutionStones.Enabled(AscensionSockets.Rank(rune))) return "$va_socket_stone_disabled";
        return Material(player, rune) == null ? "$va_socket_missing_materials" : "";
    }
    /// <summary>
    /// Confirms that the chosen stone is still in the inventory, matches the rune's rank and that
    /// its tier is enabled.
    /// </summary>
    internal static bool FitsMaterial(Player player, ItemDrop.ItemData rune, ItemDrop.ItemData material) => material != null &&
        player.GetInventory().ContainsItem(material) && AscensionEvolutionStones.Tier(material) == AscensionSockets.Rank(rune) && AscensionEvolutionStones.Enabled(AscensionEvolutionStones.Tier(material));
    /// <summary>
    /// Upgrading needs the station through Available's default. The stone is spent before the roll
    /// and is lost on failure. A single rune is upgraded in place, while a stack gives off one copy
    /// at the new rank.
    /// </summary>
    internal static string Upgrade(Player player, ItemDrop.ItemData rune, ItemDrop.ItemData material)
    {
        if (!FitsMaterial(player, rune, material)) return "$va_socket_material_invalid";
        if (!Available(player, rune) || material == null || !Available(player, material) || !AscensionSockets.TryRune(rune, out var key) || !AscensionRunes.Enabled(key)) return Unavailable;
        var current = AscensionSockets.Rank(rune); if (current >= AscensionRunes.MaxLevel) return "$va_rune_maxed";
        var inventory = player.GetInventory();
        // For example, a rank 3 rune becomes quality 4 and rolls SuccessChance(key, 4).
        var upgraded = rune.Clone(); upgraded.m_stack = 1; upgraded.m_quality = current + 1; upgraded.m_cheated |= material.m_cheated;
        // Room for the split copy is checked before the stone is spent.
        var split = rune.m_stack > 1; if (split && !CanReceive(inventory, upgraded)) return "$va_socket_inventory_full";
        if (!inventory.RemoveItem(material, 1)) return Unavailable;
        var ok = Roll(AscensionRunes.SuccessChance(key, current + 1));
        if (ok)
        {
            if (!split) { rune.m_quality = upgraded.m_quality; rune.m_cheated = upgraded.m_cheated; }
            else if (!inventory.AddItem(upgraded)) { var returned = material.Clone(); returned.m_stack = 1; inventory.AddItem(returned); return "$va_socket_inventory_full"; }
            else inventory.RemoveItem(rune, 1);
        }
        inventory.Changed(); Feedback(player, ok); return ok ? Upgraded : "$va_socket_upgrade_failed";
    }

    internal static int StonesOwned(Player player, int tier) => player.GetInventory().GetAllItems().Where(item => AscensionEvolutionStones.Tier(item) == tier).Sum(item => item.m_stack);
    /// <summary>
    /// Exactly three non-null stones of the tier, all in the inventory. A stack chosen more than
    /// once must hold at least that many; for example, a stack of 2 chosen three times fails.
    /// </summary>
    internal static bool FitsStones(Player player, IReadOnlyList<ItemDrop.ItemData> stones, int tier)
    {
        if (stones.Count != AscensionEvolutionStones.Refined || stones.Any(stone => stone == null)) return false;
        var inventory = player.GetInventory();
        return stones.All(stone => inventory.ContainsItem(stone) && AscensionEvolutionStones.Tier(stone) == tier) &&
            stones.GroupBy(stone => stone).All(group => group.Key.m_stack >= group.Count());
    }
    internal static string RefineBlocker(Player player, int tier)
    {
        // Only tiers 1 to 7 can refine, each into the next tier.
        if (tier < 1 || tier >= AscensionEvolutionStones.Count) return "$va_stone_maxed";
        if (!AscensionEvolutionStones.Enabled(tier + 1)) return "$va_socket_stone_disabled";
        var cost = AscensionEvolutionStones.RefineCost(tier);
        return cost == null || !HasCosts(player, cost) || StonesOwned(player, tier) < AscensionEvolutionStones.Refined ? "$va_socket_missing_materials" : "";
    }
    /// <summary>
    /// The tier comes from the first stone. The refine cost is paid before the roll. Success
    /// removes one from each of the three stones and places one stone of the next tier. Failure
    /// removes StonesLost() stones, going through the list in order.
    /// </summary>
    internal static string Refine(Player player, IReadOnlyList<ItemDrop.ItemData> stones)
    {
        var tier = stones.Count > 0 ? AscensionEvolutionStones.Tier(stones[0]) : 0;
        if (!FitsStones(player, stones, tier) || stones.Any(stone => !Available(player, stone))) return Unavailable;
        var blocker = RefineBlocker(player, tier); if (blocker.Length > 0) return blocker;
        var costs = AscensionEvolutionStones.RefineCost(tier); var prefab = ObjectDB.instance.GetItemPrefab(AscensionEvolutionStones.Prefab(tier + 1));
        if (!prefab || !prefab.TryGetComponent<ItemDrop>(out var result)) return Unavailable;
        var inventory = player.GetInventory(); var cheated = stones.Any(stone => stone.m_cheated);
        if (!NoCost(player)) { cheated |= inventory.ItemCheated(costs); player.ConsumeResources(costs, 1); }
        var success = player.NoCostCheat() || Roll(AscensionEvolutionStones.RefineChance(tier));
        for (int count = success ? AscensionEvolutionStones.Refined : AscensionEvolutionStones.StonesLost(), i = 0; i < count; i++) inventory.RemoveItem(stones[i], 1);
        if (success)
        {
            // The new stone is cheated if any input stone or cost item was.
            var output = result.m_itemData.Clone(); output.m_dropPrefab = prefab; output.m_stack = 1; output.m_cheated = cheated;
            Place(player, output, null);
        }
        inventory.Changed(); Feedback(player, success); return success ? Refined : RefineFailed;
    }

    /// <summary>
    /// Each socket that CreateRune turns into a rune comes back with the equipment's cheated flag
    /// and world level, into the inventory or onto the ground.
    /// </summary>
    internal static void ReturnRunes(Player player, ItemDrop.ItemData equipment)
    {
        foreach (var slot in AscensionSockets.Read(equipment))
        {
            var rune = AscensionSockets.CreateRune(slot);
            if (rune == null) continue;
            rune.m_cheated = equipment.m_cheated; rune.m_worldLevel = equipment.m_worldLevel;
            Place(player, rune, null);
        }
    }
    static void RecoverMaterials(Player player, ItemDrop.ItemData equipment)
    {
        var recipe = ObjectDB.instance ? ObjectDB.instance.GetRecipe(equipment) : null;
        if (!recipe || recipe.m_requireOnlyOneIngredient) return;
        var baseFraction = AscensionPlugin.SocketBaseRecovery.Value / 100f;
        var upgradeFraction = AscensionPlugin.SocketUpgradeRecovery.Value / 100f;
        foreach (var cost in recipe.m_resources)
        {
            // Entries with no item, upgrade-only resources and non-teleportable resources are
            // skipped.
            if (!cost.m_resItem || cost.m_upgraderResource || !cost.m_resItem.m_itemData.m_shared.m_teleportable) continue;
            // The base craft amount counts at the base percentage, and each upgrade level up to
            // the item's quality, capped at max quality, adds its amount at the upgrade
            // percentage.
            var amount = cost.GetAmount(1) * baseFraction;
            for (var quality = 2; quality <= Math.Min(equipment.m_quality, equipment.m_shared.m_maxQuality); quality++) amount += cost.GetAmount(quality) * upgradeFraction;
            // Adding a random value before flooring turns the fraction into a chance; for example,
            // 2.3 gives 3 about 30% of the time and 2 otherwise.
            var returned = Mathf.FloorToInt(amount + UnityEngine.Random.value);
            if (returned <= 0) continue;
            var item = cost.m_resItem.m_itemData.Clone();
            item.m_dropPrefab = cost.m_resItem.gameObject;
            item.m_cheated = equipment.m_cheated; item.m_worldLevel = equipment.m_worldLevel;
            // The amount is handed out in chunks of at most one stack; for example, 120 with a
            // stack size of 50 gives 50, 50 and 20.
            var stackSize = Math.Max(1, item.m_shared.m_maxStackSize);
            while (returned > 0)
            {
                var stack = item.Clone(); stack.m_stack = Math.Min(returned, stackSize);
                // A chunk goes into the inventory only when an empty slot exists and the add
                // succeeds; otherwise it is dropped.
                if (player.GetInventory().HaveEmptySlot()) { if (!player.GetInventory().AddItem(stack)) Drop(player, stack); }
                else Drop(player, stack);
                returned -= Math.Min(returned, stackSize);
            }
        }
    }
    /// <summary>
    /// Tries the given cell first, then any empty slot or matching stack, and drops the item if
    /// both fail.
    /// </summary>
    static void Place(Player player, ItemDrop.ItemData item, Vector2i? cell)
    {
        var inventory = player.GetInventory();
        if (cell is { } target && Accepts(inventory, item, target) && inventory.AddItem(item, item.m_stack, target.x, target.y)) return;
        if (!CanReceive(inventory, item) || !inventory.AddItem(item)) Drop(player, item);
    }
    static void Drop(Player player, ItemDrop.ItemData item)
    {
        var transform = player.transform;
        // The drop spot is one unit in front of the player and one unit up.
        var dropped = ItemDrop.DropItem(item, item.m_stack, transform.position + transform.forward + Vector3.up, transform.rotation);
        if (dropped) dropped.OnPlayerDrop();
    }
    internal static bool Accepts(Inventory inventory, ItemDrop.ItemData item, Vector2i cell)
    {
        var occupant = inventory.GetItemAt(cell.x, cell.y);
        // A cell accepts the item when it is empty, or when it holds the same type with room for
        // the whole stack.
        return occupant == null || (occupant.IsSameType(item) && occupant.m_stack + item.m_stack <= occupant.m_shared.m_maxStackSize);
    }
    /// <summary>
    /// Room means an empty slot, or a partial stack with the same name, quality and world level.
    /// </summary>
    static bool CanReceive(Inventory inventory, ItemDrop.ItemData item) => inventory.HaveEmptySlot() ||
        inventory.FindFreeStackItem(item.m_shared.m_name, item.m_quality, item.m_worldLevel) != null;
    /// <summary>
    /// Chance is a percentage: 100 or more always succeeds and 0 or less never does; for example,
    /// 25 succeeds when the random value times 100 is below 25.
    /// </summary>
    static bool Roll(float chance) => chance >= 100f || (chance > 0f && UnityEngine.Random.value * 100f < chance);
    internal static void Report(Player player, string result, params string[] words) { if (result.Length > 0) player.Message(MessageHud.MessageType.Center, AscensionKit.L(result, words)); }
    /// <summary>
    /// Plays a sound for the result; the player argument is not used.
    /// </summary>
    static void Feedback(Player player, bool success) => AscensionAudio.Play(success ? "rune_success" : "rune_fail", 0.08f);
}
