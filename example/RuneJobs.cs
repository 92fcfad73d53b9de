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
        RuneHost.Craft(gui, player, helmet);
        Sockets("Helmet after one open", helmet);
    }

    static void Sockets(string label, ItemDrop.ItemData item) => System.Console.WriteLine($"{label}: [{Raw(item)}]");
    static string Raw(ItemDrop.ItemData item) => item.m_customData.TryGetValue(AscensionSockets.DataKey, out var raw) ? raw : "";
}

/// <summary>The host's part for the rune area: the bundle's assets, the game's items and widgets.</summary>
public static class RuneHost
{
    static bool _world;
    static Sprite _icon;

    /// <summary>Supplies the bundle, fills the game's item database and builds the crafting panel's widgets, once.</summary>
    public static void World()
    {
        if (_world) return;
        _world = true;
        _icon = Sprite.Create(new Texture2D(4, 4, TextureFormat.RGBA32, false), new Rect(0, 0, 4, 4), new Vector2(.5f, .5f));
        SupplyBundle();
        // The game's items, then the world's item database copied from them as the game does on entering a world.
        var source = ObjectDB.instance;
        var workbench = Prefab("piece_workbench");
        workbench.AddComponent<Piece>().m_name = "$piece_workbench";
        workbench.AddComponent<CraftingStation>().m_name = "$piece_workbench";
        Item(source, "Amber", ItemDrop.ItemData.ItemType.Material, 50);
        Item(source, "Coins", ItemDrop.ItemData.ItemType.Material, 999);
        Item(source, "Stone", ItemDrop.ItemData.ItemType.Material, 50);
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

    /// <summary>The mod's asset bundle: rune and stone items, the rune station and the station's panel area.</summary>
    static void SupplyBundle()
    {
        foreach (var effect in AscensionRunes.Effects)
            AssetBundle.Supply(AscensionAssets.BundleName, Drop(effect.Prefab, "$va_rune_" + effect.Key, ItemDrop.ItemData.ItemType.Material, 10).gameObject);
        for (int tier = 1; tier <= 8; tier++)
            AssetBundle.Supply(AscensionAssets.BundleName, Drop(AscensionEvolutionStones.Prefab(tier), "$" + AscensionEvolutionStones.Prefab(tier), ItemDrop.ItemData.ItemType.Material, 20).gameObject);
        var station = Prefab("va_rune_station");
        station.AddComponent<ZNetView>();
        station.AddComponent<Piece>().m_name = "$va_rune_station";
        var crafting = station.AddComponent<CraftingStation>();
        crafting.m_name = "$va_rune_station";
        crafting.m_icon = _icon;
        AssetBundle.Supply(AscensionAssets.BundleName, station, Area());
    }

    /// <summary>The station area: the Sockets, Rune and Refine screens with the cells and texts the panel fills.</summary>
    static GameObject Area()
    {
        var area = new GameObject("va_station_area", typeof(RectTransform));
        area.SetActive(false);
        var sockets = Node(area.transform, "Sockets");
        foreach (var name in new[] { "Count", "Effects", "Info", "Notice", "Hint" }) Text(sockets, name);
        for (int i = 0; i < 10; i++) Cell(Node(sockets, "Slots/Row_" + (i / 5 + 1)), "Slot_" + (i + 1));
        Text(Button(sockets, "Manage").transform, "Text");
        var rune = Node(area.transform, "Rune");
        foreach (var name in new[] { "Principal", "Material", "Result" }) { Cell(rune, name); Text(rune, name + "Caption"); }
        foreach (var name in new[] { "Values", "Info", "Notice", "Hint" }) Text(rune, name);
        var refine = Node(area.transform, "Refine");
        foreach (var name in new[] { "Stone_1", "Stone_2", "Stone_3", "Result" }) Cell(refine, name);
        foreach (var name in new[] { "StonesCaption", "ResultCaption", "Info", "Notice", "Hint" }) Text(refine, name);
        area.SetActive(true);
        return area;
    }

    /// <summary>The crafting panel's widgets the game's InventoryGui carries.</summary>
    static void Panel(InventoryGui gui)
    {
        if (gui.m_tabCraft) return;
        var canvas = new GameObject("GUI", typeof(RectTransform));
        canvas.AddComponent<Canvas>();
        gui.transform.SetParent(canvas.transform, false);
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
        gui.m_takeAllButton = Button(root, "TakeAll"); Text(gui.m_takeAllButton.transform, "Text");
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
