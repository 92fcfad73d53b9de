// The host's part for one area of the mod: the game events it hooks, driven with input made here.
// Runes and sockets: the bundle's rune items and rune station, the game's gear and workbench, the
// station's crafting panel, the socket window, the rune powers, drops, visuals and upgrades.
using System;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using VikingsAscension;

internal static class RuneJobs
{
    internal static void Run(Player player)
    {
        System.Console.WriteLine("== Runes and sockets ==");
        RuneHost.World();
        var db = ObjectDB.instance;
        System.Console.WriteLine($"Registry: {db.m_items.Count(go => go.name.StartsWith("va_rune_") || go.name.StartsWith("va_evolution_stone_"))} rune/stone items in ObjectDB, rune station on the hammer: {RuneHost.HammerPieces().Any(p => p.name == "va_rune_station")}.");

        // The player gets two items, coins and runes, then builds the rune station and opens it.
        var inventory = player.GetInventory();
        inventory.m_inventory.Clear();
        var sword = RuneHost.Give(player, "SwordIron");
        var helmet = RuneHost.Give(player, "HelmetBronze");
        RuneHost.Give(player, "Coins", 2000);
        var station = RuneHost.BuildStation(player);
        var gui = InventoryGui.instance;
        station.Interact(player, false, false);
        EngineLoop.Step();
        System.Console.WriteLine($"Station built and used: {station.m_name}, player at station: {AscensionRuneStation.AtStation(player)}, inventory open: {InventoryGui.IsVisible()}.");
        System.Console.WriteLine($"Panel: tabs '{RuneHost.Caption(gui.m_tabCraft)}' / '{RuneHost.Caption(gui.m_tabUpgrade)}', rows: {string.Join(", ", gui.m_availableRecipes.Select(r => r.ItemData.m_shared.m_name))}, button '{RuneHost.Caption(gui.m_craftButton)}'.");

        // Open sockets through the panel: select the sword's row, press the craft button, let the timer run.
        Sockets("Sword before", sword);
        UnityEngine.Random.InitState(7);
        for (int i = 0; i < 5 && AscensionSockets.Read(sword).Count < 3; i++)
            System.Console.WriteLine($"  open: '{RuneHost.Craft(gui, player, sword)}', sockets [{Raw(sword)}], coins {inventory.CountItems("$item_coins")}");
        System.Console.WriteLine($"  fourth open refused: '{RuneHost.Craft(gui, player, sword)}'.");
        RuneHost.Give(player, "Coins", 400);
        System.Console.WriteLine($"  helmet open: '{RuneHost.Craft(gui, player, helmet)}', helmet sockets [{Raw(helmet)}].");

        // The socket window: the panel's manage button opens it on the selected item.
        var durability = RuneHost.Give(player, "va_rune_durability", 2);
        var lightness = RuneHost.Give(player, "va_rune_lightness");
        var resilience = RuneHost.Give(player, "va_rune_resilience");
        var blessing = RuneHost.Give(player, "va_rune_blessing");
        gui.SetRecipe(gui.m_availableRecipes.FindIndex(r => r.ItemData == sword), true);
        EngineLoop.Step();
        RuneHost.Manage(gui);
        EngineLoop.Step();
        var window = RuneHost.SocketGrid();
        System.Console.WriteLine($"Socket window open: {AscensionSocketPanel.IsOpen}, title '{RuneHost.WindowTitle()}', {window.m_elements.Count} cells.");
        Sockets("Sword before actions", sword);
        Act(player, "insert durability into socket 1 (drag)", sword, () => RuneHost.DragDrop(gui, gui.m_playerGrid, durability, window, new Vector2i(0, 0)));
        Act(player, "insert lightness (shift-click)", sword, () => RuneHost.Click(gui, gui.m_playerGrid, lightness, InventoryGrid.Modifier.Move));
        Act(player, "swap resilience onto socket 1", sword, () => RuneHost.DragDrop(gui, gui.m_playerGrid, resilience, window, new Vector2i(0, 0)));
        Act(player, "reorder socket 2 to socket 3", sword, () => RuneHost.DragDrop(gui, window, RuneHost.SocketRune(1), window, new Vector2i(2, 0)));
        Act(player, "extract socket 3 to the inventory", sword, () => RuneHost.DragDrop(gui, window, RuneHost.SocketRune(2), gui.m_playerGrid, player.GetInventory().FindEmptySlot(false)));
        Act(player, "blessing does not fit a sword", sword, () => RuneHost.DragDrop(gui, gui.m_playerGrid, blessing, window, new Vector2i(1, 0)));
        System.Console.WriteLine($"  runes in inventory: {string.Join(", ", inventory.GetAllItems().Where(i => AscensionSockets.TryRune(i, out _)).Select(i => i.m_shared.m_name + " x" + i.m_stack))}");

        // The tooltip of the socketed sword in the player's grid, hovered.
        EngineLoop.Step();
        var tip = RuneHost.Hover(gui, sword);
        System.Console.WriteLine($"Tooltip: prefab {tip?.name}, column '{RuneHost.Line(tip, "Sockets/Title")}', rows: {string.Join(" | ", Enumerable.Range(1, 4).Select(i => tip?.transform.Find("Sockets/Socket_" + i)).Where(r => r && r.gameObject.activeSelf).Select(r => r.Find("Text").GetComponent<TMP_Text>().text))}, help '{RuneHost.Line(tip, "Sockets/Help")}'");
        UITooltip.HideTooltip();
        System.Console.WriteLine($"Rarity frames in the player's grid: sword {RuneHost.Frame(gui, sword)}, helmet {RuneHost.Frame(gui, helmet)}, coins {RuneHost.Frame(gui, inventory.GetAllItems().First(i => i.m_shared.m_name == "$item_coins"))}");
        // The window dragged by its title strip: the spot is saved and used on the next open.
        var before = RuneHost.WindowPosition();
        RuneHost.DragWindow(new Vector2(960f, 540f), new Vector2(1260f, 340f));
        System.Console.WriteLine($"Window dragged from {before} to {RuneHost.WindowPosition()}, saved {AscensionPlugin.SocketWindowPosition.Value}");

        // The helmet: one socket, filled; the next rune is refused for lack of a free socket.
        gui.SetRecipe(gui.m_availableRecipes.FindIndex(r => r.ItemData == helmet), true);
        EngineLoop.Step();
        RuneHost.Manage(gui);
        EngineLoop.Step();
        Act(player, "blessing into the helmet (shift-click)", helmet, () => RuneHost.Click(gui, gui.m_playerGrid, blessing, InventoryGrid.Modifier.Move));
        var more = inventory.GetAllItems().First(i => i.m_shared.m_name == "$va_rune_durability");
        Act(player, "durability into the full helmet (shift-click)", helmet, () => RuneHost.Click(gui, gui.m_playerGrid, more, InventoryGrid.Modifier.Move));
        // A full inventory: the rune cannot come out.
        while (inventory.HaveEmptySlot()) RuneHost.Give(player, "Stone", 50);
        Act(player, "extract from the helmet with a full inventory (shift-click)", helmet, () => RuneHost.Click(gui, RuneHost.SocketGrid(), RuneHost.SocketRune(0), InventoryGrid.Modifier.Move));
        inventory.m_inventory.RemoveAll(i => i.m_shared.m_name == "$item_stone");
        inventory.Changed();

        // Rune rank: the upgrade tab lists the runes; a +1 stone goes into the material cell, then craft.
        var stones = RuneHost.Give(player, AscensionEvolutionStones.Prefab(1), 12);
        RuneHost.Give(player, "Coins", 1000);
        gui.m_tabUpgrade.OnPointerClick(new UnityEngine.EventSystems.PointerEventData(UnityEngine.EventSystems.EventSystem.current));
        EngineLoop.Step();
        System.Console.WriteLine($"Upgrade tab rows: {string.Join(", ", gui.m_availableRecipes.Select(r => r.ItemData.m_shared.m_name + " +" + r.ItemData.m_quality))}");
        var rune = inventory.GetAllItems().First(i => i.m_shared.m_name == "$va_rune_lightness");
        gui.SetRecipe(gui.m_availableRecipes.FindIndex(r => r.ItemData == rune), true);
        EngineLoop.Step();
        System.Console.WriteLine($"  before: lightness +{rune.m_quality}, button '{RuneHost.Caption(gui.m_craftButton)}' blocked by '{gui.m_craftButton.GetComponent<UITooltip>().m_text}'");
        RuneHost.Pick(gui, gui.m_playerGrid, stones, "Rune/Material");
        for (int i = 0; i < 6 && rune.m_quality == 1; i++)
        {
            if (i > 0) RuneHost.Pick(gui, gui.m_playerGrid, stones, "Rune/Material");
            System.Console.WriteLine($"  upgrade: '{RuneHost.Craft(gui, player, rune)}', lightness +{rune.m_quality}, +1 stones left {stones.m_stack}");
        }

        // Refining: the third tab lists the stones; three +1 stones fill the slots, then craft.
        RuneHost.Tab(gui, "VAsc_RefineTab");
        EngineLoop.Step();
        System.Console.WriteLine($"Refine tab '{RuneHost.Caption(RuneHost.Tab(gui, "VAsc_RefineTab", false))}' rows: {string.Join(", ", gui.m_availableRecipes.Select(r => r.ItemData.m_shared.m_name + " x" + r.ItemData.m_stack))}");
        for (int i = 0; i < 3 && inventory.CountItems("$" + AscensionEvolutionStones.Prefab(2)) == 0 && stones.m_stack >= 3; i++)
            System.Console.WriteLine($"  refine: '{RuneHost.Craft(gui, player, stones)}', +1 stones {inventory.CountItems("$" + AscensionEvolutionStones.Prefab(1))}, +2 stones {inventory.CountItems("$" + AscensionEvolutionStones.Prefab(2))}, coins {inventory.CountItems("$item_coins")}");
        gui.m_tabCraft.OnPointerClick(new UnityEngine.EventSystems.PointerEventData(UnityEngine.EventSystems.EventSystem.current));
        EngineLoop.Step();

        // Sockets kept across a workbench upgrade: the sword is raised to quality 2 at the workbench.
        var bench = RuneHost.Workbench(player);
        bench.Interact(player, false, false);
        player.m_knownRecipes.Add(sword.m_shared.m_name);
        gui.m_tabUpgrade.OnPointerClick(new UnityEngine.EventSystems.PointerEventData(UnityEngine.EventSystems.EventSystem.current));
        EngineLoop.Step();
        Sockets($"Sword quality {sword.m_quality} before the workbench upgrade", sword);
        var cellPos = sword.m_gridPos;
        RuneHost.Craft(gui, player, sword);
        var upgraded = inventory.GetItemAt(cellPos.x, cellPos.y);
        Sockets($"Sword quality {upgraded.m_quality} after (new item: {upgraded != sword})", upgraded);
        gui.Hide();
        player.m_currentStation = null;

        Powers(player);
        Visuals(player);

        // Drops: a creature the player kills in the meadows gets the rune and stone drop entries.
        WorldGenerator.Initialize();
        AscensionPlugin.DropChance["comfort"].Value = 100f;
        var boar = RuneHost.Creature("Boar", player.transform.position + new Vector3(2f, 0f, 0f));
        var drops = boar.GetComponent<CharacterDrop>();
        System.Console.WriteLine($"Drops before the kill: {drops.m_drops.Count}");
        RuneHost.Kill(boar, player);
        System.Console.WriteLine($"Drops after the kill: {drops.m_drops.Count} ({string.Join(", ", drops.m_drops.Where(d => d.m_chance >= 0.1f).Select(d => d.m_prefab.name + " " + d.m_chance * 100f + "%"))} ...); dropped: {string.Join(", ", UnityEngine.Object.FindObjectsOfType<ItemDrop>().Where(d => d.name.Contains("(Clone)") && d.name.StartsWith("va_")).Select(d => d.m_itemData.m_shared.m_name))}");
        AscensionPlugin.DropChance["comfort"].Value = 0.5f;
    }

    /// <summary>Rune powers: gear carrying runes (as a saved character brings them) is worn and the game's methods run.</summary>
    static void Powers(Player player)
    {
        System.Console.WriteLine("Rune powers on worn gear:");
        ItemDrop.ItemData Wear(string prefab, string sockets)
        {
            var item = RuneHost.Give(player, prefab);
            item.m_customData[AscensionSockets.DataKey] = sockets;
            player.EquipItem(item);
            return item;
        }
        player.GetInventory().m_inventory.Clear();
        if (!player.m_body) player.m_body = player.gameObject.AddComponent<Rigidbody>();
        var legs = Wear("ArmorIronLegs", "doublejump:5");
        player.m_stamina = 50f; player.m_groundContact = false;
        var jump = typeof(Character).GetMethod("Jump", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!;
        jump.Invoke(player, new object[] { false });
        var first = player.m_body.linearVelocity.y; var stamina = player.m_stamina;
        jump.Invoke(player, new object[] { false });
        System.Console.WriteLine($"  air jump (legs doublejump +5): midair jump velocity {first:0.#}, stamina 50 -> {stamina:0.#}; second midair jump refused: {player.m_stamina == stamina}");
        player.m_groundContact = true;

        var sword = Wear("SwordIron", "adrenaline:9,durability:9,lightness:9");
        player.m_adrenaline = 0f; player.AddAdrenaline(10f);
        System.Console.WriteLine($"  adrenaline (sword +9): +10 gives {player.m_adrenaline:0.#}; durability +9: max {sword.GetMaxDurability():0.#} (base 100); lightness +9: weight {sword.GetWeight():0.##} (base 2)");
        Wear("CapeDeerHide", "comfort:9");
        System.Console.WriteLine($"  comfort (cape +9): comfort level {SE_Rested.CalculateComfortLevel(player)} (base 1)");
        Wear("HelmetBronze", "blessing:9");
        var power = ScriptableObject.CreateInstance<StatusEffect>(); power.name = "GP_Eikthyr"; power.m_cooldown = 1200f; power.m_ttl = 300f;
        player.m_guardianSE = power; player.m_guardianPowerCooldown = 0f;
        player.ActivateGuardianPower();
        System.Console.WriteLine($"  blessing (helmet +9): power cooldown 1200 -> {player.m_guardianPowerCooldown:0.#}, duration 300 -> {player.GetSEMan().GetStatusEffect(power.NameHash()).m_ttl:0.#}");
        Wear("ArmorIronChest", "firmness:9");
        player.Damage(new HitData { m_dir = Vector3.forward, m_pushForce = 100f, m_point = player.transform.position });
        System.Console.WriteLine($"  firmness (chest +9): push 100 -> {player.m_pushForce.magnitude:0.#}");
        player.m_pushForce = Vector3.zero;
        var spear = RuneHost.Give(player, "SpearBronze");
        spear.m_customData[AscensionSockets.DataKey] = "return:9";
        player.GetInventory().RemoveItem(spear);
        var projectile = new GameObject("spear_projectile").AddComponent<Projectile>();
        projectile.m_owner = player; projectile.m_spawnItem = spear;
        UnityEngine.Random.InitState(3);
        typeof(Projectile).GetMethod("SpawnOnHit", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.Invoke(projectile, new object[] { null, null });
        System.Console.WriteLine($"  return (spear +9, thrown): back in the inventory {player.GetInventory().GetAllItems().Any(i => i.m_shared.m_name == "$item_spearbronze")}, message '{player.m_messages.LastOrDefault()}'");
        UnityEngine.Object.Destroy(projectile.gameObject);
        foreach (var item in player.GetInventory().GetEquippedItems().ToList()) player.UnequipItem(item);
        var belt = RuneHost.Give(player, "BeltStrength");
        belt.m_customData[AscensionSockets.DataKey] = "soulbound:9";
        var grave = new Inventory("Grave", null, 8, 4);
        grave.MoveInventoryToGrave(player.GetInventory());
        System.Console.WriteLine($"  soulbound (belt +9), death: kept [{string.Join(", ", player.GetInventory().GetAllItems().Select(i => i.m_shared.m_name))}], grave [{string.Join(", ", grave.GetAllItems().Select(i => i.m_shared.m_name))}]");
        player.GetInventory().m_inventory.Clear();

        // Challenge: a utility item whose rune (set to a sure 100% here) gives a nearby creature a star, lost when out of range.
        AscensionPlugin.RuneValues["challenge"].Value = "100,100,100,100,100,100,100,100,100";
        var wolf = RuneHost.Creature("Wolf", player.transform.position + new Vector3(10f, 0f, 0f));
        var challenge = RuneHost.Give(player, "BeltStrength");
        challenge.m_customData[AscensionSockets.DataKey] = "challenge:1";
        System.Console.Write($"  challenge (belt +1): wolf level {wolf.GetLevel()}");
        player.EquipItem(challenge);
        EngineLoop.Run(1.5f);
        System.Console.Write($" -> {wolf.GetLevel()} with the belt worn nearby");
        wolf.transform.position += new Vector3(200f, 0f, 0f);
        EngineLoop.Run(1.5f);
        System.Console.WriteLine($" -> {wolf.GetLevel()} once it is out of range");
        player.UnequipItem(challenge);
        player.GetInventory().m_inventory.Clear();
        AscensionPlugin.RuneValues["challenge"].Value = AscensionRunes.ByKey["challenge"].Values;
        UnityEngine.Object.Destroy(wolf.gameObject);
    }

    /// <summary>Glow on the worn sword's model, on an item stand's sword and on an armor stand's chest.</summary>
    static void Visuals(Player player)
    {
        var looks = player.GetComponent<VisEquipment>() ?? player.gameObject.AddComponent<VisEquipment>();
        looks.m_isPlayer = true;
        looks.m_rightItemInstance = RuneHost.Model("SwordIron_model");
        var sword = RuneHost.Give(player, "SwordIron");
        sword.m_customData[AscensionSockets.DataKey] = "durability:9,lightness:9,resilience:9";
        string Glow(GameObject model) => string.Join("+", model.GetComponentInChildren<Renderer>(true).sharedMaterials.Select(m => m.name));
        System.Console.WriteLine($"Visuals: sword model before equipping [{Glow(looks.m_rightItemInstance)}]");
        player.EquipItem(sword);
        EngineLoop.Step();
        System.Console.WriteLine($"  equipped (grade {AscensionRunes.Grade(sword)}): [{Glow(looks.m_rightItemInstance)}]");
        player.UnequipItem(sword);
        EngineLoop.Step();
        System.Console.WriteLine($"  unequipped: [{Glow(looks.m_rightItemInstance)}]");

        var stand = RuneHost.Stand<ItemStand>("itemstand");
        stand.m_visualItem = RuneHost.Model("stand_sword"); stand.m_visualItem.transform.SetParent(stand.transform, false);
        stand.m_visualHash = "SwordIron".GetStableHashCode();
        RuneHost.Store(stand.m_nview.GetZDO(), "", sword);
        typeof(ItemStand).GetMethod("UpdateVisual", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.Invoke(stand, null);
        System.Console.WriteLine($"  item stand holding the sword: [{Glow(stand.m_visualItem)}]");

        var armor = RuneHost.Stand<ArmorStand>("ArmorStand");
        var chest = RuneHost.Give(player, "ArmorIronChest");
        chest.m_customData[AscensionSockets.DataKey] = "firmness:2,-";
        armor.m_slots.Add(new ArmorStand.ArmorStandSlot { m_slot = VisSlot.Chest, m_visualHash = "ArmorIronChest".GetStableHashCode() });
        RuneHost.Store(armor.m_nview.GetZDO(), "0_", chest);
        var body = new GameObject("body");
        body.transform.SetParent(armor.transform, false);
        body.AddComponent<ZNetView>();
        var dummy = body.AddComponent<VisEquipment>();
        dummy.m_nview = armor.m_nview; dummy.m_isPlayer = true; dummy.m_isArmorStand = true;
        dummy.m_chestItemInstances = new System.Collections.Generic.List<GameObject> { RuneHost.Model("stand_chest") };
        EngineLoop.Step();
        System.Console.WriteLine($"  armor stand wearing the chest (grade {AscensionRunes.Grade(chest)}): [{Glow(dummy.m_chestItemInstances[0])}]");
        player.GetInventory().m_inventory.Clear();
    }

    static void Act(Player player, string what, ItemDrop.ItemData item, Action action)
    {
        string before = Raw(item);
        int messages = player.m_messages.Count;
        action();
        EngineLoop.Step();
        string message = player.m_messages.Count > messages ? player.m_messages.Last() : "";
        System.Console.WriteLine($"  {what}: [{before}] -> [{Raw(item)}] '{message}'");
    }

    static void Sockets(string label, ItemDrop.ItemData item) => System.Console.WriteLine($"{label}: [{Raw(item)}]");
    static string Raw(ItemDrop.ItemData item) => item.m_customData.TryGetValue(AscensionSockets.DataKey, out var raw) ? raw : "";
}

/// <summary>The host's part for the rune area: the bundle's assets, the game's items and widgets.</summary>
public static class RuneHost
{
    static bool _world;
    static Sprite _icon;

    /// <summary>Fills the game's item database and builds the crafting panel's widgets, once.</summary>
    public static void World()
    {
        if (_world) return;
        _world = true;
        _icon = Sprite.Create(new Texture2D(4, 4, TextureFormat.RGBA32, false), new Rect(0, 0, 4, 4), new Vector2(.5f, .5f));
        // The game's items, then the world's item database copied from them as the game does on entering a world.
        var source = ObjectDB.instance;
        var workbench = Prefab("piece_workbench");
        workbench.AddComponent<Piece>().m_name = "$piece_workbench";
        workbench.AddComponent<CraftingStation>().m_name = "$piece_workbench";
        Item(source, "Amber", ItemDrop.ItemData.ItemType.Material, 50);
        Item(source, "Coins", ItemDrop.ItemData.ItemType.Material, 999);
        foreach (var material in new[] { "Stone", "Flint", "Resin" }) Item(source, material, ItemDrop.ItemData.ItemType.Material, 50);
        var iron = Item(source, "Iron", ItemDrop.ItemData.ItemType.Material, 30);
        var bronze = Item(source, "Bronze", ItemDrop.ItemData.ItemType.Material, 30);
        var hammer = Item(source, "Hammer", ItemDrop.ItemData.ItemType.Tool, 1);
        var table = hammer.AddComponent<PieceTable>();
        table.m_pieces.Add(workbench);
        hammer.GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces = table;
        Gear(source, "SwordIron", ItemDrop.ItemData.ItemType.OneHandedWeapon, iron, Skills.SkillType.Swords);
        Gear(source, "HelmetBronze", ItemDrop.ItemData.ItemType.Helmet, bronze, Skills.SkillType.None);
        Gear(source, "ArmorIronChest", ItemDrop.ItemData.ItemType.Chest, iron, Skills.SkillType.None);
        Gear(source, "ArmorIronLegs", ItemDrop.ItemData.ItemType.Legs, iron, Skills.SkillType.None);
        Gear(source, "CapeDeerHide", ItemDrop.ItemData.ItemType.Shoulder, bronze, Skills.SkillType.None);
        Gear(source, "SpearBronze", ItemDrop.ItemData.ItemType.OneHandedWeapon, bronze, Skills.SkillType.Spears);
        Gear(source, "BeltStrength", ItemDrop.ItemData.ItemType.Utility, iron, Skills.SkillType.None);
        var world = new GameObject("ObjectDB").AddComponent<ObjectDB>();
        world.CopyOtherDB(source);
        Panel(InventoryGui.instance);
    }

    /// <summary>The crafting panel's widgets the game's InventoryGui carries.</summary>
    static void Panel(InventoryGui gui)
    {
        if (gui.m_tabCraft) return;
        ProgressionHost.BuildHud();
        var root = gui.transform;
        gui.m_tabCraft = Button(root, "TabCraft"); Text(gui.m_tabCraft.transform, "Text").text = "Craft";
        gui.m_tabUpgrade = Button(root, "TabUpgrade"); Text(gui.m_tabUpgrade.transform, "Text").text = "Upgrade";
        gui.m_tabUpgrade.transform.localPosition = new Vector3(120f, 0f, 0f);
        gui.m_recipeListRoot = Node(root, "RecipeList");
        gui.m_craftingStationName = Text(root, "StationName");
        gui.m_craftingStationIcon = Widget<Image>(root, "StationIcon");
        gui.m_craftingStationLevel = Text(root, "StationLevel");
        gui.m_craftingStationLevelRoot = Node(root, "StationLevelRoot");
        gui.m_variantButton = Button(root, "Variant");
        gui.m_minStationLevelIcon = Widget<Image>(root, "MinStationLevel");
        var description = Node(root, "Description");
        gui.m_recipeDecription = Text(description, "RecipeDescription");
        gui.m_recipeIcon = Widget<Image>(root, "RecipeIcon");
        gui.m_recipeName = Text(root, "RecipeName");
        gui.m_itemCraftType = Text(root, "CraftType");
        gui.m_craftButton = Button(root, "CraftButton");
        gui.m_craftButton.gameObject.AddComponent<UITooltip>();
        // The game's panel wires the craft button to OnCraftPressed.
        var pressed = HarmonyLib.AccessTools.Method(typeof(InventoryGui), "OnCraftPressed");
        gui.m_craftButton.onClick.AddListener(() => pressed.Invoke(gui, null));
        Text(gui.m_craftButton.transform, "Text");
        gui.m_craftProgressPanel = Node(root, "CraftProgress");
        gui.m_craftProgressBar = gui.m_craftProgressPanel.gameObject.AddComponent<GuiBar>();
        gui.m_recipeRequirementList = Enumerable.Range(0, 4).Select(i =>
        {
            var box = Node(root, "Requirement_" + i);
            Widget<Image>(box, "res_icon"); Text(box, "res_name"); Text(box, "res_amount");
            return box.gameObject;
        }).ToArray();
        gui.m_tabCraft.onClick.AddListener(gui.OnTabCraftPressed);
        gui.m_tabUpgrade.onClick.AddListener(gui.OnTabUpgradePressed);
        // The container panel (which the socket window copies) and the player's grid, with cells carrying tooltips.
        gui.m_container = Node(root, "Container");
        if (gui.m_containerName) gui.m_containerName.transform.SetParent(gui.m_container, false);
        else gui.m_containerName = Text(gui.m_container, "Name");
        gui.m_containerWeight = Text(gui.m_container, "Weight");
        gui.m_takeAllButton = Button(gui.m_container, "TakeAll"); Text(gui.m_takeAllButton.transform, "Text");
        gui.m_stackAllButton = Button(gui.m_container, "StackAll"); Text(gui.m_stackAllButton.transform, "Text");
        var tooltip = new GameObject("InventoryTooltip", typeof(RectTransform));
        Text(tooltip.transform, "Topic"); Text(tooltip.transform, "Text");
        var element = new GameObject("element", typeof(RectTransform));
        ((RectTransform)element.transform).sizeDelta = new Vector2(64f, 64f);
        var cell = element.AddComponent<InventoryElement>();
        cell.m_icon = Widget<Image>(element.transform, "icon");
        cell.m_equiped = Widget<Image>(element.transform, "equiped");
        element.AddComponent<UITooltip>().m_tooltipPrefab = tooltip;
        gui.m_containerGrid = Grid(gui.m_container, "ContainerGrid", element, gui);
        gui.m_playerGrid = Grid(root, "PlayerGrid", element, gui);
    }

    static InventoryGrid Grid(Transform parent, string name, GameObject element, InventoryGui gui)
    {
        var grid = Widget<InventoryGrid>(parent, name);
        grid.m_gridRoot = Node(grid.transform, "Root");
        grid.m_elementPrefab = element;
        grid.m_onSelected = gui.OnSelectedItem;
        return grid;
    }

    public static RectTransform Node(Transform parent, string path)
    {
        foreach (var name in path.Split('/'))
        {
            var child = parent.Find(name);
            if (!child) { child = new GameObject(name, typeof(RectTransform)).transform; child.SetParent(parent, false); }
            parent = child;
        }
        return (RectTransform)parent;
    }
    static T Widget<T>(Transform parent, string name) where T : Component => Node(parent, name).gameObject.AddComponent<T>();
    static TMP_Text Text(Transform parent, string name) => Widget<TextMeshProUGUI>(parent, name);
    static Button Button(Transform parent, string name) => Widget<Button>(parent, name);
    static void Cell(Transform parent, string name)
    {
        var cell = Widget<Image>(parent, name).transform;
        Widget<Image>(cell, "Icon"); Text(cell, "Rank");
    }
    public static string Caption(Button button) => button.GetComponentInChildren<TMP_Text>(true)?.text ?? "";

    static GameObject Prefab(string name)
    {
        var go = new GameObject(name);
        return go;
    }
    static ItemDrop Drop(string prefab, string name, ItemDrop.ItemData.ItemType type, int stack)
    {
        var drop = Prefab(prefab).AddComponent<ItemDrop>();
        var shared = drop.m_itemData.m_shared;
        shared.m_name = name; shared.m_itemType = type; shared.m_maxStackSize = stack; shared.m_icons = new[] { _icon };
        shared.m_weight = 0.1f;
        drop.m_itemData.m_dropPrefab = drop.gameObject;
        return drop;
    }
    static GameObject Item(ObjectDB db, string prefab, ItemDrop.ItemData.ItemType type, int stack)
    {
        var drop = Drop(prefab, "$item_" + prefab.ToLowerInvariant(), type, stack);
        db.m_items.Add(drop.gameObject);
        return drop.gameObject;
    }
    static void Gear(ObjectDB db, string prefab, ItemDrop.ItemData.ItemType type, GameObject material, Skills.SkillType skill)
    {
        var gear = Item(db, prefab, type, 1);
        var shared = gear.GetComponent<ItemDrop>().m_itemData.m_shared;
        shared.m_useDurability = true; shared.m_maxQuality = 4; shared.m_skillType = skill; shared.m_weight = 2f;
        var recipe = ScriptableObject.CreateInstance<Recipe>();
        recipe.name = "Recipe_" + prefab;
        recipe.m_item = gear.GetComponent<ItemDrop>();
        recipe.m_resources = new[] { new Piece.Requirement { m_resItem = material.GetComponent<ItemDrop>(), m_amount = 10, m_amountPerLevel = 5 } };
        db.m_recipes.Add(recipe);
    }

    public static System.Collections.Generic.IEnumerable<GameObject> HammerPieces() =>
        ObjectDB.instance.GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces.m_pieces;

    /// <summary>An item model: an object with a mesh renderer and its base material.</summary>
    public static GameObject Model(string name)
    {
        var model = new GameObject(name);
        new GameObject("mesh").transform.SetParent(model.transform, false);
        model.transform.GetChild(0).gameObject.AddComponent<MeshRenderer>().sharedMaterials = new[] { new Material(Shader.Find("Standard")) { name = "iron" } };
        return model;
    }

    /// <summary>A networked stand piece (item stand or armor stand).</summary>
    public static T Stand<T>(string name) where T : Component
    {
        var go = new GameObject(name);
        var view = go.AddComponent<ZNetView>();
        var stand = go.AddComponent<T>();
        if (stand is ItemStand item) item.m_nview = view;
        if (stand is ArmorStand armor) armor.m_nview = view;
        return stand;
    }

    /// <summary>Writes an item into a stand's network data as the game saves it (prefix "" or "i_").</summary>
    public static void Store(ZDO zdo, string prefix, ItemDrop.ItemData item)
    {
        zdo.Set(prefix + "quality", item.m_quality);
        zdo.Set(prefix + "dataCount", item.m_customData.Count);
        int i = 0;
        foreach (var pair in item.m_customData) { zdo.Set(prefix + "data_" + i, pair.Key); zdo.Set(prefix + "data__" + i, pair.Value); i++; }
    }

    /// <summary>A workbench placed beside the player.</summary>
    public static CraftingStation Workbench(Player player)
    {
        var prefab = HammerPieces().First(p => p.name == "piece_workbench");
        var bench = UnityEngine.Object.Instantiate(prefab, player.transform.position, Quaternion.identity);
        return bench.GetComponent<CraftingStation>();
    }

    /// <summary>A creature (with its drop list) built as the game's prefabs are.</summary>
    public static Character Creature(string name, Vector3 at)
    {
        var body = new GameObject(name);
        body.transform.position = at;
        body.AddComponent<ZNetView>();
        var creature = body.AddComponent<Humanoid>();
        creature.m_name = "$enemy_" + name.ToLowerInvariant();
        creature.m_health = 10f;
        body.AddComponent<CharacterDrop>();
        return creature;
    }

    /// <summary>The player's blow that kills the creature.</summary>
    public static void Kill(Character target, Player player)
    {
        var hit = new HitData { m_attacker = player.GetZDOID(), m_point = target.transform.position };
        hit.m_damage.m_slash = 1000f;
        target.Damage(hit);
    }

    /// <summary>A fresh copy of an item from the database, put into the player's inventory.</summary>
    public static ItemDrop.ItemData Give(Player player, string prefab, int stack = 1, int quality = 1)
    {
        var go = ObjectDB.instance.GetItemPrefab(prefab);
        var item = go.GetComponent<ItemDrop>().m_itemData.Clone();
        item.m_dropPrefab = go; item.m_stack = stack; item.m_quality = quality;
        item.m_durability = item.GetMaxDurability();
        player.GetInventory().AddItem(item);
        return item;
    }

    /// <summary>The player picks the rune station on the hammer and places it at their feet.</summary>
    public static CraftingStation BuildStation(Player player)
    {
        player.m_selectedPiece = HammerPieces().First(p => p.name == "va_rune_station").GetComponent<Piece>();
        player.m_noPlacementCost = true;
        player.UpdatePlacement(true, 0.02f);
        player.m_noPlacementCost = false;
        var prefab = player.m_selectedPiece.gameObject;
        return UnityEngine.Object.FindObjectsOfType<CraftingStation>().Last(s => s.m_name == "$va_rune_station" && s.gameObject != prefab);
    }

    /// <summary>Clicks the station area's manage button, which opens the socket window on the selected row.</summary>
    public static void Manage(InventoryGui gui) =>
        gui.transform.GetComponentsInChildren<Button>(true).First(b => b.name == "Manage").OnPointerClick(new UnityEngine.EventSystems.PointerEventData(UnityEngine.EventSystems.EventSystem.current));

    static Transform Window() => InventoryGui.instance.GetComponentInParent<Canvas>().transform.Find("VAsc_SocketWindow");
    public static InventoryGrid SocketGrid() => Window().GetComponentInChildren<InventoryGrid>(true);
    public static string WindowTitle() => Window().GetComponentsInChildren<TMP_Text>(true).FirstOrDefault(t => t.name == InventoryGui.instance.m_containerName.name)?.text ?? "";
    public static ItemDrop.ItemData SocketRune(int socket) => SocketGrid().m_inventory.GetItemAt(socket, 0);

    /// <summary>Hovers the item's cell in the player's grid; returns the tooltip shown.</summary>
    public static GameObject Hover(InventoryGui gui, ItemDrop.ItemData item)
    {
        var grid = gui.m_playerGrid;
        var element = grid.GetElement(item.m_gridPos.x, item.m_gridPos.y, grid.m_inventory.GetWidth());
        element.m_tooltip.OnHoverStart(element.gameObject);
        return UITooltip.m_tooltip;
    }
    /// <summary>The rarity frame drawn on the item's cell: its glow colour, or "none".</summary>
    public static string Frame(InventoryGui gui, ItemDrop.ItemData item)
    {
        var element = gui.m_playerGrid.GetElement(item.m_gridPos.x, item.m_gridPos.y, gui.m_playerGrid.m_inventory.GetWidth());
        var frame = element.transform.Find("VAsc_RuneRarity");
        return frame && frame.gameObject.activeSelf ? "glow " + frame.Find("Glow").GetComponent<Image>().color : "none";
    }
    public static string Line(GameObject root, string path) => root ? root.transform.Find(path)?.GetComponent<TMP_Text>()?.text ?? "" : "";

    public static Vector3 WindowPosition() => Window().localPosition;
    /// <summary>Presses on the window's title strip at one screen point and lets go at another.</summary>
    public static void DragWindow(Vector2 from, Vector2 to)
    {
        var handle = Window().GetComponentInChildren<AscensionSocketWindowDrag>(true);
        var data = new UnityEngine.EventSystems.PointerEventData(UnityEngine.EventSystems.EventSystem.current) { position = from };
        handle.OnBeginDrag(data);
        data.position = to;
        handle.OnDrag(data);
        handle.OnEndDrag(data);
    }

    /// <summary>Drags an inventory item onto a cell of the station area (a click on the cell).</summary>
    public static void Pick(InventoryGui gui, InventoryGrid grid, ItemDrop.ItemData item, string cell)
    {
        grid.m_onSelected(grid, item, item.m_gridPos, InventoryGrid.Modifier.Select);
        EngineLoop.Step();
        var area = gui.GetComponentsInChildren<RectTransform>(true).First(t => t.name == "va_station_area");
        area.Find(cell).GetComponent<AscensionPointer>().OnPointerClick(new UnityEngine.EventSystems.PointerEventData(UnityEngine.EventSystems.EventSystem.current));
        EngineLoop.Step();
    }

    /// <summary>The panel's tab of that name, clicked unless told otherwise.</summary>
    public static Button Tab(InventoryGui gui, string name, bool click = true)
    {
        var tab = gui.GetComponentsInChildren<Button>(true).First(b => b.name == name);
        if (click) tab.OnPointerClick(new UnityEngine.EventSystems.PointerEventData(UnityEngine.EventSystems.EventSystem.current));
        return tab;
    }

    /// <summary>A click on a grid cell, as the grid reports it.</summary>
    public static void Click(InventoryGui gui, InventoryGrid grid, ItemDrop.ItemData item, InventoryGrid.Modifier mod) =>
        grid.m_onSelected(grid, item, item.m_gridPos, mod);

    /// <summary>Picks the item up from one grid and puts it down on a cell of another (or the same) grid.</summary>
    public static void DragDrop(InventoryGui gui, InventoryGrid from, ItemDrop.ItemData item, InventoryGrid to, Vector2i cell)
    {
        from.m_onSelected(from, item, item.m_gridPos, InventoryGrid.Modifier.Select);
        to.m_onSelected(to, to.m_inventory.GetItemAt(cell.x, cell.y), cell, InventoryGrid.Modifier.Select);
        if (gui.m_dragItem != null) gui.SetupDragItem(null, null, 1);
    }

    /// <summary>Selects the item's row on the station panel, presses craft and lets the timer run; returns the message shown.</summary>
    public static string Craft(InventoryGui gui, Player player, ItemDrop.ItemData item)
    {
        int row = gui.m_availableRecipes.FindIndex(r => r.ItemData == item);
        gui.SetRecipe(row, true);
        EngineLoop.Step();
        int messages = player.m_messages.Count;
        string blocker = gui.m_craftButton.interactable ? "" : gui.m_craftButton.GetComponent<UITooltip>().m_text;
        gui.m_craftButton.onClick.Invoke();
        EngineLoop.Run(gui.m_craftDuration + 0.2f);
        return player.m_messages.Count > messages ? player.m_messages.Last() : blocker;
    }
}
