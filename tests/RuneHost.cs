// Test helper: the game's items, workbench and crafting panel for the rune jobs, and the player's
// clicks, drags and hovers on the station panel and the socket window.
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using VikingsAscension;

/// <summary>The host's part for the runes: the game's items and widgets.</summary>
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

    static RectTransform Node(Transform parent, string path)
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

    static GameObject Prefab(string name) => new GameObject(name);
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
