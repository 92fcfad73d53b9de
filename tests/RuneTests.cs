/*
 * Tests for the rune and socket features, run against a live engine that is advanced frame by
 * frame. Each test starts with AtStation, which gives a local player with an emptied inventory
 * standing at a shared rune station with the crafting panel open. AtStation also forces socket
 * settings so that results do not depend on chance. xUnit calls Dispose after each test, so no
 * test sees the panel, the station binding or the items of the one before it. Sockets are stored
 * as one comma-separated string on the item, with each entry either "key:rank" or "-" for an empty
 * socket.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace VikingsAscension.Tests;

public class RuneTests : System.IDisposable
{
    /// <summary>
    /// Static, so one station serves every test in the class; AtStation moves it back to the origin
    /// each time.
    /// </summary>
    static CraftingStation _station;

    /// <summary>The player walks away: the inventory closes and the station is left.</summary>
    public void Dispose()
    {
        if (InventoryGui.instance) InventoryGui.instance.Hide();
        // Clearing the current station makes the next test's Interact bind the station again, and
        // clearing the inventory stops items from carrying over between tests.
        if (Player.m_localPlayer) { Player.m_localPlayer.m_currentStation = null; Player.m_localPlayer.GetInventory().m_inventory.Clear(); }
        // One frame lets the engine handle the hidden panel before the next test begins.
        EngineLoop.Step();
    }

    /// <summary>The started plug-in, the rune world, the local player with an empty inventory at the rune station's open panel.</summary>
    internal static (Player, InventoryGui) AtStation()
    {
        Host.Start();
        RuneHost.World();
        // The existing local player is reused unless there is none or it is dead, for example
        // after a test that damaged it; otherwise a new one is spawned.
        var player = Player.m_localPlayer && !Player.m_localPlayer.IsDead() ? Player.m_localPlayer : GameHost.SpawnPlayer();
        player.GetInventory().m_inventory.Clear();
        // Keeps placement and crafting costs on, so the tests that count coins see real spending.
        player.m_noPlacementCost = false;
        player.transform.position = Vector3.zero;
        // Unity's bool conversion is also false for a destroyed object, so a station destroyed
        // elsewhere is built again.
        if (!_station) _station = RuneHost.BuildStation(player);
        _station.transform.position = Vector3.zero;
        // The mod's own windows (left by other tests) close first, since they hide the inventory.
        AscensionTree.Close(); AscensionCompendium.Close(); AscensionGuildWindow.Close(); AscensionRequirementWindow.Close();
        // Waits for the mod's UI to report closed, giving up after 100 frames so a window that
        // never closes cannot hang the run.
        for (int i = 0; i < 100 && AscensionUI.IsOpen; i++) EngineLoop.Step();
        var gui = InventoryGui.instance;
        // The panel is hidden first so that Interact opens it fresh at this station; the assert
        // fails the setup if the station refuses the player.
        gui.Hide();
        Assert.True(_station.Interact(player, false, false));
        gui.m_tabCraft.onClick.Invoke();
        EngineLoop.Step();
        // Opening a socket always succeeds, costs items and never breaks anything on extraction;
        // tests that need another outcome change these values after this call.
        AscensionPlugin.SocketCostMode.Value = AscensionSocketCost.CostsItems;
        foreach (var chance in AscensionPlugin.SocketChances) chance.Value = 100;
        AscensionPlugin.SocketExtractBreakChance.Value = 0f;
        return (player, gui);
    }

    /// <summary>
    /// Returns "" when the item has no socket data at all, which tests can tell apart from "-", a
    /// single empty socket.
    /// </summary>
    static string Raw(ItemDrop.ItemData item) => item.m_customData.TryGetValue(AscensionSockets.DataKey, out var raw) ? raw : "";
    static ItemDrop.ItemData Socketed(Player player, string prefab, string sockets)
    {
        var item = RuneHost.Give(player, prefab);
        // Writes the socket string directly, so a test can start from any socket layout without
        // going through the station.
        item.m_customData[AscensionSockets.DataKey] = sockets;
        return item;
    }
    /// <summary>
    /// Rebuilds the recipe list from the current inventory, then steps a frame so the panel shows
    /// it.
    /// </summary>
    static void Refresh(InventoryGui gui) { gui.UpdateCraftingPanel(); EngineLoop.Step(); }

    [Fact]
    public void StationPanelListsEquipmentAndOpensASocketWithItsCost()
    {
        // With 500 coins, opening the first socket costs 450 coins and leaves one empty socket
        // ("-"). The 50 coins left are not enough for another try.
        var (player, gui) = AtStation();
        var sword = RuneHost.Give(player, "SwordIron");
        RuneHost.Give(player, "Coins", 500);
        Refresh(gui);
        Assert.Equal(new[] { sword }, gui.m_availableRecipes.Select(r => r.ItemData));

        Assert.Equal("Socket opened.", RuneHost.Craft(gui, player, sword));
        Assert.Equal("-", Raw(sword));
        Assert.Equal(50, player.GetInventory().CountItems("$item_coins"));
        Assert.Equal("Missing materials.", RuneHost.Craft(gui, player, sword));
    }

    [Theory]
    [InlineData("SwordIron", "", "Coins:450")]
    [InlineData("SwordIron", "SwordIron:Mountain", "Coins:650")]
    public void SocketCostFollowsRecipeTierOrOverride(string prefab, string overrides, string cost)
    {
        // The first socket of an iron sword costs 450 coins by default. Mapping the prefab to
        // Mountain in the override list raises the cost to 650. The setting is cleared at the end
        // so later tests are not affected.
        var (player, _) = AtStation();
        AscensionPlugin.SocketBiomeOverrides.Value = overrides;
        Assert.Equal(cost, AscensionSocketMaterials.GetCost(RuneHost.Give(player, prefab), 0));
        AscensionPlugin.SocketBiomeOverrides.Value = "";
    }

    [Theory]
    [InlineData("ItemMayBreak", "The socket failed and the item broke.", false, 500)]
    [InlineData("CostsItems", "The socket failed to open.", true, 50)]
    [InlineData("BreakOrCost", "The socket failed and the item broke.", false, 500)]
    public void FailedOpenBreaksOrSpendsByCostMode(string mode, string message, bool kept, int coins)
    {
        // The sword already has one socket, and the chance at index 1 is set to 0, so this open
        // attempt fails. ItemMayBreak and BreakOrCost destroy the sword and leave the 500 coins
        // untouched. CostsItems keeps the sword but still takes 450 coins.
        var (player, gui) = AtStation();
        var sword = Socketed(player, "SwordIron", "durability:3");
        RuneHost.Give(player, "Coins", 500);
        AscensionPlugin.SocketCostMode.Value = System.Enum.Parse<AscensionSocketCost>(mode);
        AscensionPlugin.SocketChances[1].Value = 0;
        Refresh(gui);

        Assert.Equal(message, RuneHost.Craft(gui, player, sword));
        Assert.Equal(kept, player.GetInventory().ContainsItem(sword));
        Assert.Equal(coins, player.GetInventory().CountItems("$item_coins"));
        // A broken item gives its runes back.
        Assert.Equal(kept ? 0 : 3, player.GetInventory().GetAllItems().FirstOrDefault(i => i.m_shared.m_name == "$va_rune_durability")?.m_quality ?? 0);
    }

    [Fact]
    public void SocketWindowInsertsSwapsReordersAndExtracts()
    {
        var (player, gui) = AtStation();
        // Three empty sockets. Each drag below targets a socket cell of the window grid by its x
        // coordinate.
        var sword = Socketed(player, "SwordIron", "-,-,-");
        var durability = RuneHost.Give(player, "va_rune_durability");
        var lightness = RuneHost.Give(player, "va_rune_lightness");
        Refresh(gui);
        RuneHost.Manage(gui);
        EngineLoop.Step();
        var window = RuneHost.SocketGrid();

        RuneHost.DragDrop(gui, gui.m_playerGrid, durability, window, new Vector2i(0, 0));
        Assert.Equal("durability:1,-,-", Raw(sword));
        // Dropping onto a filled socket swaps the runes: lightness goes in and durability returns
        // to the inventory.
        RuneHost.DragDrop(gui, gui.m_playerGrid, lightness, window, new Vector2i(0, 0));
        Assert.Equal("lightness:1,-,-", Raw(sword));
        Assert.Equal("Runes swapped.", player.m_messages.Last());
        // A drag inside the window moves the rune from socket 0 to socket 2.
        RuneHost.DragDrop(gui, window, RuneHost.SocketRune(0), window, new Vector2i(2, 0));
        Assert.Equal("-,-,lightness:1", Raw(sword));
        RuneHost.DragDrop(gui, window, RuneHost.SocketRune(2), gui.m_playerGrid, player.GetInventory().FindEmptySlot(false));
        Assert.Equal("-,-,-", Raw(sword));
        // Both runes are back in the inventory, so no drop lost or duplicated a rune.
        Assert.Equal(2, player.GetInventory().GetAllItems().Count(i => AscensionSockets.TryRune(i, out _)));
    }

    [Fact]
    public void SocketActionsAreRefusedWithoutAFreeSocketOrRoom()
    {
        var (player, gui) = AtStation();
        var helmet = Socketed(player, "HelmetBronze", "blessing:1");
        var rune = RuneHost.Give(player, "va_rune_durability");
        Refresh(gui);
        RuneHost.Manage(gui);
        EngineLoop.Step();

        // The helmet's only socket is already filled, so a move-click on a rune has nowhere to go.
        RuneHost.Click(gui, gui.m_playerGrid, rune, InventoryGrid.Modifier.Move);
        Assert.Equal("No empty socket.", player.m_messages.Last());
        while (player.GetInventory().HaveEmptySlot()) RuneHost.Give(player, "Stone", 50);
        RuneHost.Click(gui, RuneHost.SocketGrid(), RuneHost.SocketRune(0), InventoryGrid.Modifier.Move);
        Assert.Equal("Your inventory is full.", player.m_messages.Last());
        // The refused extraction leaves the socket string unchanged.
        Assert.Equal("blessing:1", Raw(helmet));
    }

    [Fact]
    public void StationUpgradesRuneRankAndRefinesStones()
    {
        var (player, gui) = AtStation();
        // Nine entries of 100, one per rank, so every evolution attempt succeeds.
        AscensionPlugin.RuneSuccessChances["lightness"].Value = "100,100,100,100,100,100,100,100,100";
        AscensionPlugin.StoneRefineChance[1].Value = 100f;
        var rune = RuneHost.Give(player, "va_rune_lightness");
        var stones = RuneHost.Give(player, AscensionEvolutionStones.Prefab(1), 4);
        RuneHost.Give(player, "Coins", 200);
        gui.m_tabUpgrade.onClick.Invoke();
        EngineLoop.Step();
        // Picks the stones as the material the upgrade will use.
        RuneHost.Pick(gui, gui.m_playerGrid, stones, "Rune/Material");

        Assert.Equal("Rune evolved.", RuneHost.Craft(gui, player, rune));
        // Evolving raises the rune from rank 1 to rank 2 and uses one stone, leaving 3 of 4.
        Assert.Equal(2, rune.m_quality);
        Assert.Equal(3, stones.m_stack);

        RuneHost.Tab(gui, "VAsc_RefineTab");
        EngineLoop.Step();
        // After refining, no tier-1 stone and no coin is left, and the inventory holds one tier-2
        // stone.
        Assert.Equal("Stone refined.", RuneHost.Craft(gui, player, stones));
        Assert.Equal(1, player.GetInventory().CountItems("$" + AscensionEvolutionStones.Prefab(2)));
        Assert.Equal(0, player.GetInventory().CountItems("$" + AscensionEvolutionStones.Prefab(1)));
        Assert.Equal(0, player.GetInventory().CountItems("$item_coins"));
        // Restores the default chances so other tests see normal odds.
        AscensionPlugin.RuneSuccessChances["lightness"].Value = AscensionRunes.DefaultSuccess;
    }

    [Fact]
    public void RegistryAddsRunesStonesAndStationToTheWorldDatabase()
    {
        AtStation();
        // Every rune effect's prefab must be registered, as well as the highest stone tier; the
        // station must be among the hammer's pieces.
        Assert.All(AscensionRunes.Effects, effect => Assert.NotNull(ObjectDB.instance.GetItemPrefab(effect.Prefab)));
        Assert.NotNull(ObjectDB.instance.GetItemPrefab(AscensionEvolutionStones.Prefab(8)));
        Assert.Contains(RuneHost.HammerPieces(), piece => piece.name == "va_rune_station");
    }

    [Theory]
    [InlineData("", Heightmap.Biome.Meadows, 100f, true)]
    [InlineData("Meadows", Heightmap.Biome.Swamp, 100f, false)]
    [InlineData("Meadows, Swamp", Heightmap.Biome.Meadows, 0f, false)]
    public void KilledCreatureGetsRuneDropsForItsBiome(string biomes, Heightmap.Biome world, float chance, bool drops)
    {
        // Three cases: an empty biome list allows the drop everywhere (chance 100); a Meadows-only
        // list gives nothing in Swamp; a matching biome with chance 0 gives nothing.
        var (player, gui) = AtStation();
        gui.Hide();
        WorldGenerator.Initialize(world);
        AscensionPlugin.DropBiomes["comfort"].Value = biomes;
        AscensionPlugin.DropChance["comfort"].Value = chance;
        var boar = RuneHost.Creature("Boar", new Vector3(2f, 0f, 0f));
        RuneHost.Kill(boar, player);
        Assert.Equal(drops, boar.GetComponent<CharacterDrop>().m_drops.Any(d => d.m_prefab.name == "va_rune_comfort"));
        AscensionPlugin.DropBiomes["comfort"].Value = "";
        AscensionPlugin.DropChance["comfort"].Value = 0.5f;
        // Resets the world generator and the drop settings so other tests do not inherit the
        // forced biome.
        WorldGenerator.Initialize();
        Object.Destroy(boar.gameObject);
    }

    [Fact]
    public void WorkbenchUpgradeKeepsTheSockets()
    {
        var (player, gui) = AtStation();
        var sword = Socketed(player, "SwordIron", "durability:2,-");
        var bench = RuneHost.Workbench(player);
        bench.Interact(player, false, false);
        player.m_knownRecipes.Add(sword.m_shared.m_name);
        gui.m_tabUpgrade.onClick.Invoke();
        EngineLoop.Step();
        RuneHost.Craft(gui, player, sword);

        // The upgrade puts a new item object in the same grid cell, so the test looks it up by
        // position instead of reusing the old reference.
        var upgraded = player.GetInventory().GetItemAt(sword.m_gridPos.x, sword.m_gridPos.y);
        Assert.NotSame(sword, upgraded);
        Assert.Equal(2, upgraded.m_quality);
        // Quality rises to 2 while the socket string is carried over unchanged.
        Assert.Equal("durability:2,-", Raw(upgraded));
        gui.m_tabCraft.onClick.Invoke();
        Object.Destroy(bench.gameObject);
    }

    [Fact]
    public void SocketTooltipShowsTheRowsAndTheWindowKeepsItsDraggedSpot()
    {
        var (player, gui) = AtStation();
        var sword = Socketed(player, "SwordIron", "durability:2,-");
        var plain = RuneHost.Give(player, "HelmetBronze");
        EngineLoop.Step();
        var tip = RuneHost.Hover(gui, sword);
        Assert.Equal("va_socket_tooltip(Clone)", tip.name);
        // Socket rows follow the string: the filled rune, then an empty socket. The third row is
        // hidden because the sword has only two sockets.
        Assert.Contains("Durability +2", RuneHost.Line(tip, "Sockets/Socket_1/Text"));
        Assert.Equal("Empty socket", RuneHost.Line(tip, "Sockets/Socket_2/Text"));
        Assert.False(tip.transform.Find("Sockets/Socket_3").gameObject.activeSelf);
        Assert.Equal("Press E to manage sockets.", RuneHost.Line(tip, "Sockets/Help"));
        UITooltip.HideTooltip();
        // Socketed gear gets a glow frame in the grid; gear with no socket data gets none.
        Assert.StartsWith("glow", RuneHost.Frame(gui, sword));
        Assert.Equal("none", RuneHost.Frame(gui, plain));

        Refresh(gui);
        RuneHost.Manage(gui);
        EngineLoop.Step();
        // Dragging the window 192 pixels right from (960, 540) stores x as 0.6, which is
        // 1152/1920. Reopening places the window 192 pixels right of centre.
        RuneHost.DragWindow(new Vector2(960f, 540f), new Vector2(1152f, 540f));
        Assert.Equal(0.6f, AscensionPlugin.SocketWindowPosition.Value.x, 3);
        AscensionSocketPanel.Close(gui);
        RuneHost.Manage(gui);
        Assert.Equal(192f, RuneHost.WindowPosition().x, 1);
        // (-1, -1) is written back so later tests do not open the window at the saved spot.
        AscensionPlugin.SocketWindowPosition.Value = new Vector2(-1f, -1f);
    }

    [Fact]
    public void RunePowersActOnWornGear()
    {
        var (player, gui) = AtStation();
        gui.Hide();
        foreach (var (prefab, sockets) in new[] { ("SwordIron", "adrenaline:9"), ("CapeDeerHide", "comfort:9"), ("ArmorIronChest", "firmness:9") })
            player.EquipItem(Socketed(player, prefab, sockets));
        player.m_adrenaline = 0f;
        // With adrenaline:9 worn, a gain of 10 becomes 15.
        player.AddAdrenaline(10f);
        Assert.Equal(15f, player.m_adrenaline, 2);
        Assert.Equal(4, SE_Rested.CalculateComfortLevel(player));
        player.Damage(new HitData { m_dir = Vector3.forward, m_pushForce = 100f, m_point = player.transform.position });
        // The firmness chest rune cuts a push of 100 down to 10.
        Assert.Equal(10f, player.m_pushForce.magnitude, 2);
        player.m_pushForce = Vector3.zero;
        foreach (var item in player.GetInventory().GetEquippedItems().ToList()) player.UnequipItem(item);
        // Off the body, the runes do nothing.
        player.AddAdrenaline(10f);
        // Unequipped, the same gain of 10 adds exactly 10, going from 15 to 25.
        Assert.Equal(25f, player.m_adrenaline, 2);
    }

    [Fact]
    public void ChallengeRuneStarsANearbyCreatureUntilItIsOutOfRange()
    {
        var (player, gui) = AtStation();
        gui.Hide();
        // A value of 100 at every rank makes the challenge apply without chance.
        AscensionPlugin.RuneValues["challenge"].Value = "100,100,100,100,100,100,100,100,100";
        var wolf = RuneHost.Creature("Wolf", new Vector3(10f, 0f, 0f));
        player.EquipItem(Socketed(player, "BeltStrength", "challenge:1"));
        EngineLoop.Run(1.5f);
        // Within range, the wolf goes up one level to 2; moved 200 units away, it drops back to 1.
        Assert.Equal(2, wolf.GetLevel());
        wolf.transform.position = new Vector3(200f, 0f, 0f);
        EngineLoop.Run(1.5f);
        Assert.Equal(1, wolf.GetLevel());

        // Another peer owns the wolf: its star and list arrive well after the claim, then ownership moves here.
        var zdo = wolf.m_nview.GetZDO();
        // The wolf is made to belong to a remote peer. Its level is raised to 2 and the local
        // player's ID is written under the challenge key. Only then does ownership move here, and
        // the wolf, still out of range, must drop back to 1.
        zdo.SetOwner(2002L);
        wolf.m_nview.InvokeRPC(ZNetView.Everybody, "VAsc_Challenge");
        EngineLoop.Run(1.5f);
        wolf.SetLevel(2);
        zdo.Set("VAsc_Challenge", ZNet.GetUID().ToString());
        wolf.m_nview.ClaimOwnership();
        EngineLoop.Run(1.5f);
        Assert.Equal(1, wolf.GetLevel());
        player.UnequipItem(player.m_utilityItem);
        // Restores the challenge values from the rune's defaults.
        AscensionPlugin.RuneValues["challenge"].Value = AscensionRunes.ByKey["challenge"].Values;
        Object.Destroy(wolf.gameObject);
    }

    [Theory]
    [InlineData("soulbound:9", true)]
    [InlineData("durability:9", false)]
    public void SoulboundGearStaysOutOfTheGrave(string sockets, bool kept)
    {
        var (player, gui) = AtStation();
        gui.Hide();
        var belt = Socketed(player, "BeltStrength", sockets);
        // An 8 by 4 grave inventory that receives everything not kept on death.
        var grave = new Inventory("Grave", null, 8, 4);
        grave.MoveInventoryToGrave(player.GetInventory());
        // A belt with soulbound stays with the player; the same belt with durability goes to the
        // grave.
        Assert.Equal(kept, player.GetInventory().ContainsItem(belt));
        Assert.Equal(!kept, grave.ContainsItem(belt));
    }

    [Fact]
    public void EquippedRunedGearAndStandItemsGlowByGrade()
    {
        var (player, gui) = AtStation();
        gui.Hide();
        var looks = player.GetComponent<VisEquipment>() ?? player.gameObject.AddComponent<VisEquipment>();
        looks.m_isPlayer = true;
        // A named model stands in for the sword held in the right hand, so the test can read its
        // materials.
        looks.m_rightItemInstance = RuneHost.Model("model");
        var sword = Socketed(player, "SwordIron", "durability:1");
        string Glow(GameObject model) => string.Join("+", model.GetComponentInChildren<Renderer>(true).sharedMaterials.Select(m => m.name));
        player.EquipItem(sword);
        EngineLoop.Step();
        // While equipped, a glow material is appended after the model's own; unequipping removes
        // it.
        Assert.Equal("iron+va_equipfx_glow_1", Glow(looks.m_rightItemInstance));
        player.UnequipItem(sword);
        EngineLoop.Step();
        Assert.Equal("iron", Glow(looks.m_rightItemInstance));

        var stand = RuneHost.Stand<ItemStand>("itemstand");
        stand.m_visualItem = RuneHost.Model("stand_sword");
        stand.m_visualHash = "SwordIron".GetStableHashCode();
        // An item stand holding a sword with a single empty socket shows glow grade 5.
        RuneHost.Store(stand.m_nview.GetZDO(), "", Socketed(player, "SwordIron", "-"));
        // UpdateVisual is private, so reflection calls it to rebuild the stand's model at once.
        typeof(ItemStand).GetMethod("UpdateVisual", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.Invoke(stand, null);
        Assert.Equal("iron+va_equipfx_glow_5", Glow(stand.m_visualItem));
        Object.Destroy(stand.gameObject);
    }

    [Theory]
    [InlineData("durability:12,-,lightness:0", "durability:9|-|lightness:1")]
    [InlineData("durability:2,durability:3,bogus:1", "durability:2|?durability:3|?bogus:1")]
    public void SocketTextParsesRanksDuplicatesAndUnknownRunes(string raw, string expected)
    {
        var item = new ItemDrop.ItemData();
        item.m_customData[AscensionSockets.DataKey] = raw;
        // Each entry is formatted as "key:rank" when occupied, "?raw" when inactive, and "-" when
        // empty. The cases show rank 12 clamped to 9 and rank 0 raised to 1. They also show that a
        // second durability and the unknown "bogus" rune are both marked inactive.
        Assert.Equal(expected, string.Join("|", AscensionSockets.Read(item).Select(s => s.Occupied ? s.Key + ":" + s.Rank : s.IsInactive ? "?" + s.Raw : "-")));
    }
}
