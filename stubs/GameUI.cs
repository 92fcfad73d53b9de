// Stand-in for the game's interface, input, text and sound classes (global namespace of the game assembly).
// Only the members the mod reads, writes, calls or patches; no game logic is rebuilt beyond that.
// Singletons set their static instance in Awake (create them with new GameObject(..).AddComponent<T>()).
// The UI is not drawn: widgets (buttons, texts, images) are the fields the host assigns, and the
// windows only keep their state (visible, selected recipe, drag item, messages, chat lines).
// Input goes through ZInput, which reads the engine stand-in's UnityEngine.Input.
// Stored settings (PlatformPrefs) hold nothing, so reads give their defaults.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.UI;

/// <summary>
/// Keeps the game's windows and HUD parts as state-only MonoBehaviours, and most of them set a
/// static instance in Awake and clear it in OnDestroy only while it is still theirs. InventoryGui's
/// Update refreshes the player's grid, the container panel and the recipe. A craft starts in
/// OnCraftPressed, runs a timer in UpdateRecipe and ends in DoCrafting, while grid clicks reach
/// OnSelectedItem, which picks items up or drops them through InventoryGrid.DropItem. Chat.SendPing
/// feeds ping world texts that Minimap turns into pins, GameCamera frees the cursor while any
/// window reports IsVisible, and Localization resolves $KEY_ tokens through ZInput.BoundKey.
/// </summary>
public class InventoryGui : MonoBehaviour
{
    public readonly struct RecipeDataPair
    {
        public Recipe Recipe { get; }
        public ItemDrop.ItemData ItemData { get; }
        public GameObject InterfaceElement { get; }
        public bool CanCraft { get; }
        public RecipeDataPair(Recipe recipe, ItemDrop.ItemData data, GameObject element, bool canCraft)
        { Recipe = recipe; ItemData = data; InterfaceElement = element; CanCraft = canCraft; }
    }

    private static InventoryGui m_instance;
    public static InventoryGui instance => m_instance;

    public RectTransform m_container;
    public TMP_Text m_containerName;
    public TMP_Text m_containerWeight;
    public Button m_takeAllButton;
    public Button m_stackAllButton;
    public InventoryGrid m_playerGrid;
    public InventoryGrid m_containerGrid;
    public Container m_currentContainer;
    public SplitDialog m_splitDialog = new SplitDialog();
    public Button m_tabCraft;
    public Button m_tabUpgrade;
    public RectTransform m_recipeListRoot;
    public float m_recipeListBaseSize;
    public float m_recipeListSpace = 30f;
    public List<RecipeDataPair> m_availableRecipes = new List<RecipeDataPair>();
    public RecipeDataPair m_selectedRecipe;
    public TMP_Text m_craftingStationName;
    public Image m_craftingStationIcon;
    public TMP_Text m_craftingStationLevel;
    public RectTransform m_craftingStationLevelRoot;
    public Button m_variantButton;
    public Image m_minStationLevelIcon;
    public TMP_Text m_recipeDecription;
    public Image m_recipeIcon;
    public TMP_Text m_recipeName;
    public TMP_Text m_itemCraftType;
    public Button m_craftButton;
    public RectTransform m_craftProgressPanel;
    public GuiBar m_craftProgressBar;
    public float m_craftDuration = 2f;
    public float m_craftTimer = -1f;
    public GameObject[] m_recipeRequirementList = new GameObject[0];
    public GameObject CraftingVibration;
    public ItemDrop.ItemData m_dragItem;
    public Inventory m_dragInventory;
    public int m_dragAmount = 1;
    public GameObject m_dragGo;
    public ItemDrop.ItemData m_craftUpgradeItem;
    private Recipe m_craftRecipe;
    private bool m_visible;

    private void Awake() => m_instance = this;

    private void Start()
    {
        // The game wires its two grids' clicks to OnSelectedItem; here the host assigns the grids first.
        foreach (InventoryGrid grid in new[] { m_playerGrid, m_containerGrid })
            if (grid) grid.m_onSelected = OnSelectedItem;
    }

    private void OnDestroy() { if (m_instance == this) m_instance = null; }

    public static bool IsVisible() => m_instance && m_instance.m_visible;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Show(Container container, int activeGroup = 1)
    {
        m_visible = true;
        m_currentContainer = container;
        UpdateCraftingPanel(false);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Hide()
    {
        if (!m_visible) return;
        m_visible = false;
        m_currentContainer = null;
        if (m_dragGo) SetupDragItem(null, null, 1);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        Player player = Player.m_localPlayer;
        if (!m_visible || !player) return;
        if (m_playerGrid) m_playerGrid.UpdateInventory(player.GetInventory(), player, m_dragItem);
        UpdateContainer(player);
        UpdateRecipe(player, Time.deltaTime);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateContainer(Player player)
    {
        // Containers are only shown as a panel here; their contents are the host's business.
        if (m_container) m_container.gameObject.SetActive(m_currentContainer != null);
    }

    /// <summary>Fills the recipe list from the player's available recipes and selects the first.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateCraftingPanel(bool focusView = false)
    {
        Player player = Player.m_localPlayer;
        if (!player) return;
        foreach (RecipeDataPair pair in m_availableRecipes)
            if (pair.InterfaceElement) Destroy(pair.InterfaceElement);
        m_availableRecipes.Clear();
        List<Recipe> available = new List<Recipe>();
        player.GetAvailableRecipes(ref available);
        // The upgrade tab lists the player's items of each recipe that can still be raised in quality.
        foreach (Recipe recipe in available)
            if (!InUpradeTab()) AddRecipeToList(player, recipe, null, true);
            else foreach (ItemDrop.ItemData item in player.GetInventory().GetAllItems())
                    if (item.m_shared.m_name == recipe.m_item.m_itemData.m_shared.m_name && item.m_quality < item.m_shared.m_maxQuality)
                        AddRecipeToList(player, recipe, item, true);
        SetRecipe(m_availableRecipes.Count > 0 ? 0 : -1, focusView);
    }

    public void AddRecipeToList(Player player, Recipe recipe, ItemDrop.ItemData item, bool canCraft)
    {
        GameObject element = new GameObject(recipe ? recipe.name : "recipe", typeof(RectTransform));
        if (m_recipeListRoot) element.transform.SetParent(m_recipeListRoot, false);
        m_availableRecipes.Add(new RecipeDataPair(recipe, item, element, canCraft));
    }

    public void SetRecipe(int index, bool center)
    {
        m_selectedRecipe = index >= 0 && index < m_availableRecipes.Count ? m_availableRecipes[index] : default;
    }

    public bool InUpradeTab() => m_tabUpgrade && !m_tabUpgrade.interactable;

    // The panel's two tabs (wired to the tab buttons by the game's panel): the pressed tab becomes current.
    public void OnTabCraftPressed() { m_tabCraft.interactable = false; m_tabUpgrade.interactable = true; UpdateCraftingPanel(); }
    public void OnTabUpgradePressed() { m_tabCraft.interactable = true; m_tabUpgrade.interactable = false; UpdateCraftingPanel(); }

    /// <summary>Shows the selected recipe's name and description and runs the craft timer.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateRecipe(Player player, float dt)
    {
        Recipe recipe = m_selectedRecipe.Recipe;
        if (recipe && recipe.m_item)
        {
            ItemDrop.ItemData item = m_selectedRecipe.ItemData ?? recipe.m_item.m_itemData;
            if (m_recipeName) m_recipeName.text = Localization.instance.Localize(item.m_shared.m_name);
            if (m_recipeDecription) m_recipeDecription.text = Localization.instance.Localize(item.m_shared.m_description);
        }
        if (m_craftTimer < 0f) return;
        m_craftTimer += dt;
        if (m_craftTimer < m_craftDuration) return;
        m_craftTimer = -1f;
        DoCrafting(player);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnCraftPressed()
    {
        if (!m_selectedRecipe.Recipe || m_craftTimer >= 0f) return;
        m_craftRecipe = m_selectedRecipe.Recipe;
        m_craftUpgradeItem = m_selectedRecipe.ItemData;
        m_craftTimer = 0f;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnSelectedRecipe(GameObject button)
    {
        SetRecipe(m_availableRecipes.FindIndex(pair => pair.InterfaceElement == button), false);
    }

    /// <summary>Makes the recipe's item, or raises the quality of the item being upgraded in its
    /// own grid cell. Requirements are not consumed here.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DoCrafting(Player player)
    {
        if (!m_craftRecipe || !player) return;
        Inventory inventory = player.GetInventory();
        if (m_craftUpgradeItem != null)
        {
            if (!inventory.ContainsItem(m_craftUpgradeItem)) return;
            // As the game does, the upgraded item is made anew from the recipe's item (its custom data is not carried over).
            ItemDrop.ItemData upgraded = m_craftRecipe.m_item.m_itemData.Clone();
            upgraded.m_customData.Clear();
            upgraded.m_dropPrefab = m_craftRecipe.m_item.gameObject;
            upgraded.m_quality = m_craftUpgradeItem.m_quality + 1;
            upgraded.m_variant = m_craftUpgradeItem.m_variant;
            upgraded.m_durability = upgraded.GetMaxDurability();
            Vector2i cell = m_craftUpgradeItem.m_gridPos;
            inventory.RemoveItem(m_craftUpgradeItem, m_craftUpgradeItem.m_stack);
            inventory.AddItem(upgraded, upgraded.m_stack, cell.x, cell.y);
        }
        else if (m_craftRecipe.m_item)
        {
            ItemDrop.ItemData made = m_craftRecipe.m_item.m_itemData.Clone();
            made.m_stack = Math.Max(1, m_craftRecipe.m_amount);
            made.m_quality = 1;
            inventory.AddItem(made);
        }
    }

    /// <summary>A click on a grid cell: drops the dragged item there, throws the item out, or picks it up.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnSelectedItem(InventoryGrid grid, ItemDrop.ItemData item, Vector2i pos, InventoryGrid.Modifier mod)
    {
        Player player = Player.m_localPlayer;
        if (!player) return;
        if (m_dragGo)
        {
            if (grid.DropItem(m_dragInventory, m_dragItem, m_dragAmount, pos)) SetupDragItem(null, null, 1);
            return;
        }
        if (item == null) return;
        if (mod == InventoryGrid.Modifier.Drop) player.DropItem(grid.m_inventory, item, item.m_stack);
        else if (mod == InventoryGrid.Modifier.Select) SetupDragItem(item, grid.m_inventory, item.m_stack);
    }

    public void SetupDragItem(ItemDrop.ItemData item, Inventory inventory, int amount)
    {
        if (m_dragGo) { Destroy(m_dragGo); m_dragGo = null; }
        m_dragItem = item;
        m_dragInventory = inventory;
        m_dragAmount = amount;
        if (item != null)
        {
            m_dragGo = new GameObject("drag_item", typeof(RectTransform));
            m_dragGo.transform.SetParent(transform, false);
        }
    }

    /// <summary>Fills a requirement box (children res_icon, res_name, res_amount); false when the
    /// requirement has no item.</summary>
    public static bool SetupRequirement(Transform elementRoot, Piece.Requirement req, Player player, bool craft, int quality, int craftMultiplier = 1)
    {
        if (req == null || !req.m_resItem) { HideRequirement(elementRoot); return false; }
        Transform icon = elementRoot.Find("res_icon"), name = elementRoot.Find("res_name"), amount = elementRoot.Find("res_amount");
        ItemDrop.ItemData data = req.m_resItem.m_itemData;
        if (icon)
        {
            icon.gameObject.SetActive(true);
            Image image = icon.GetComponent<Image>();
            if (image) image.sprite = data.GetIcon();
        }
        if (name)
        {
            name.gameObject.SetActive(true);
            TMP_Text text = name.GetComponent<TMP_Text>();
            if (text) text.text = Localization.instance.Localize(data.m_shared.m_name);
        }
        if (amount)
        {
            amount.gameObject.SetActive(true);
            TMP_Text text = amount.GetComponent<TMP_Text>();
            if (text) text.text = (req.GetAmount(quality) * craftMultiplier).ToString();
        }
        return true;
    }

    public static void HideRequirement(Transform elementRoot)
    {
        foreach (string child in new[] { "res_icon", "res_name", "res_amount" })
        {
            Transform found = elementRoot.Find(child);
            if (found) found.gameObject.SetActive(false);
        }
        UITooltip tooltip = elementRoot.GetComponent<UITooltip>();
        if (tooltip) tooltip.m_text = "";
    }
}

/// <summary>The amount dialog the inventory opens to split a stack; only whether it is open.</summary>
public class SplitDialog
{
    public bool IsActive { get; set; }
}

public class InventoryElement : MonoBehaviour
{
    public Vector2i m_pos;
    public bool m_used;
    public Image m_icon;
    public Image m_equiped;
    public UITooltip m_tooltip;
}

public class InventoryGrid : MonoBehaviour
{
    public enum Modifier { Select, Split, Move, Drop }

    public Action<InventoryGrid, ItemDrop.ItemData, Vector2i, Modifier> m_onSelected;
    public Action<InventoryGrid, ItemDrop.ItemData, Vector2i> m_onRightClick;
    public Action<InventoryGrid, ItemDrop.ItemData, Vector2i> m_onReleased;
    public Action<InventoryGrid, ItemDrop.ItemData, Vector2i> m_onEnter;
    public Func<ItemDrop.ItemData, bool> CanDropDragOntoItem;
    public Action<InventoryGrid, ItemDrop.ItemData> OnSetTouchSelection;
    public Action<InventoryGrid> OnMoveToUpperInventoryGrid;
    public Action<InventoryGrid> OnMoveToLowerInventoryGrid;
    public GameObject m_elementPrefab;
    public RectTransform m_gridRoot;
    public Inventory m_inventory;
    public List<InventoryElement> m_elements = new List<InventoryElement>();
    public int m_width;
    public int m_height;
    private Vector2i m_selected = new Vector2i(0, 0);

    public void UpdateInventory(Inventory inventory, Player player, ItemDrop.ItemData dragItem)
    {
        m_inventory = inventory;
        UpdateGui(player, dragItem);
    }

    /// <summary>Keeps one element per cell (from m_elementPrefab when set) and shows each item's
    /// icon, equipped mark and tooltip on its cell.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateGui(Player player, ItemDrop.ItemData dragItem)
    {
        if (m_inventory == null) return;
        int width = m_inventory.GetWidth(), height = m_inventory.GetHeight();
        if (width != m_width || height != m_height || m_elements.Count != width * height)
        {
            foreach (InventoryElement old in m_elements) if (old) Destroy(old.gameObject);
            m_elements.Clear();
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                {
                    GameObject go = m_elementPrefab ? Instantiate(m_elementPrefab, m_gridRoot ? m_gridRoot : transform, false)
                        : new GameObject("element", typeof(RectTransform));
                    if (!m_elementPrefab) go.transform.SetParent(m_gridRoot ? m_gridRoot : transform, false);
                    InventoryElement element = go.GetComponent<InventoryElement>();
                    if (!element) element = go.AddComponent<InventoryElement>();
                    if (!element.m_tooltip) element.m_tooltip = go.GetComponent<UITooltip>();
                    element.m_pos = new Vector2i(x, y);
                    m_elements.Add(element);
                }
            m_width = width;
            m_height = height;
        }
        foreach (InventoryElement element in m_elements)
        {
            element.m_used = false;
            if (element.m_icon) element.m_icon.enabled = false;
            if (element.m_equiped) element.m_equiped.enabled = false;
        }
        foreach (ItemDrop.ItemData item in m_inventory.GetAllItems())
        {
            InventoryElement element = GetElement(item.m_gridPos.x, item.m_gridPos.y, width);
            if (!element) continue;
            element.m_used = true;
            if (element.m_icon) { element.m_icon.enabled = true; element.m_icon.sprite = item.GetIcon(); }
            if (element.m_equiped) element.m_equiped.enabled = item.m_equipped;
            if (element.m_tooltip) CreateItemTooltip(item, element.m_tooltip);
        }
    }

    public InventoryElement GetElement(int x, int y, int width)
    {
        int index = y * width + x;
        return x >= 0 && y >= 0 && x < width && index < m_elements.Count ? m_elements[index] : null;
    }

    /// <summary>The item under a screen position, found through the cells' rectangles.</summary>
    public ItemDrop.ItemData GetItem(Vector2i cursorPosition)
    {
        if (m_inventory == null) return null;
        Vector2 point = new Vector2(cursorPosition.x, cursorPosition.y);
        foreach (InventoryElement element in m_elements)
            if (element && element.transform is RectTransform rect && RectTransformUtility.RectangleContainsScreenPoint(rect, point))
                return m_inventory.GetItemAt(element.m_pos.x, element.m_pos.y);
        return null;
    }

    public ItemDrop.ItemData GetGamepadSelectedItem() => m_inventory?.GetItemAt(m_selected.x, m_selected.y);

    // The grid has no scroll view here.
    public void ResetView() { }

    /// <summary>Moves (part of) a dragged stack onto a free cell of this grid's inventory.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool DropItem(Inventory fromInventory, ItemDrop.ItemData item, int amount, Vector2i pos)
    {
        if (m_inventory == null || item == null) return false;
        ItemDrop.ItemData target = m_inventory.GetItemAt(pos.x, pos.y);
        if (target == item) return true;
        if (target != null) return false;
        if (fromInventory == m_inventory && amount >= item.m_stack)
        {
            item.m_gridPos = pos;
            m_inventory.Changed();
            return true;
        }
        if (!m_inventory.AddItem(item, amount, pos.x, pos.y)) return false;
        fromInventory?.RemoveItem(item, amount);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CreateItemTooltip(ItemDrop.ItemData item, UITooltip tooltip)
    {
        tooltip.Set(item.m_shared.m_name, item.GetTooltip(-1));
    }
}

public class Hud : MonoBehaviour
{
    private static Hud m_instance;
    public static Hud instance => m_instance;
    public GameObject m_rootObject;
    public RectTransform m_healthPanel;

    private void Awake() => m_instance = this;

    // The game animates the bars here; nothing is drawn in this stand-in.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnDestroy() { if (m_instance == this) m_instance = null; }

    // Flashes the empty stamina bar (an animation only).
    public void StaminaBarEmptyFlash() { }
}

public class GuiBar : MonoBehaviour
{
    private float m_value;
    private float m_maxValue = 1f;
    public void SetValue(float value) => m_value = value;
    public void SetMaxValue(float value) => m_maxValue = value;
}

public class EnemyHud : MonoBehaviour
{
    public class HudData
    {
        public Character m_character;
        public GameObject m_gui;
        public TextMeshProUGUI m_name;
        public GuiBar m_healthSlow;
        public bool m_isMount;
    }

    private static EnemyHud m_instance;
    public static EnemyHud instance => m_instance;
    public float m_maxShowDistance = 10f;
    public Dictionary<Character, HudData> m_huds = new Dictionary<Character, HudData>();

    private void Awake() => m_instance = this;
    private void OnDestroy() { if (m_instance == this) m_instance = null; }
    private void LateUpdate() => UpdateHuds(Player.m_localPlayer, Time.deltaTime);

    /// <summary>Keeps one plate (a "Name" text and a "Health" bar under this object) for every living
    /// character within m_maxShowDistance of the local player, and drops the others.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateHuds(Player player, float dt)
    {
        if (player)
            foreach (Character character in Character.s_characters)
                if (character && character != player && !character.IsDead() && !m_huds.ContainsKey(character) && InRange(player, character))
                    m_huds.Add(character, CreateHud(character));
        List<Character> gone = null;
        foreach (KeyValuePair<Character, HudData> pair in m_huds)
            if (!player || !pair.Key || pair.Key.IsDead() || !InRange(player, pair.Key)) (gone ??= new List<Character>()).Add(pair.Key);
        if (gone == null) return;
        foreach (Character character in gone)
        {
            if (m_huds[character].m_gui) Destroy(m_huds[character].m_gui);
            m_huds.Remove(character);
        }
    }

    private bool InRange(Player player, Character character) =>
        Vector3.Distance(player.transform.position, character.transform.position) <= m_maxShowDistance;

    private HudData CreateHud(Character character)
    {
        GameObject gui = new GameObject("EnemyHud", typeof(RectTransform));
        gui.transform.SetParent(transform, false);
        GameObject name = new GameObject("Name", typeof(RectTransform));
        name.transform.SetParent(gui.transform, false);
        TextMeshProUGUI text = name.AddComponent<TextMeshProUGUI>();
        text.text = Localization.instance.Localize(character.m_name);
        GameObject health = new GameObject("Health", typeof(RectTransform));
        health.transform.SetParent(gui.transform, false);
        return new HudData { m_character = character, m_gui = gui, m_name = text, m_healthSlow = health.AddComponent<GuiBar>() };
    }
}

public class Minimap : MonoBehaviour
{
    public enum PinType { Icon0, None = 8, Player = 10, Ping = 12 }

    public class PinData
    {
        public string m_name = "";
        public PinType m_type;
        public Sprite m_icon;
        public Vector3 m_pos;
        public Image m_iconElement;
    }

    [Serializable]
    public class SpriteData
    {
        public PinType m_name;
        public Sprite m_icon;
    }

    private static Minimap m_instance;
    public static Minimap instance => m_instance;
    public List<SpriteData> m_icons = new List<SpriteData>();
    public float m_exploreRadius = 100f;
    public float m_pixelSize = 64f;
    public List<PinData> m_playerPins = new List<PinData>();
    public List<PinData> m_pingPins = new List<PinData>();
    public List<ZNet.PlayerInfo> m_tempPlayerInfo = new List<ZNet.PlayerInfo>();
    public List<Chat.WorldTextInstance> m_tempShouts = new List<Chat.WorldTextInstance>();
    // Explored map cells (m_pixelSize world units each).
    private readonly HashSet<(int, int)> m_explored = new HashSet<(int, int)>();

    private void Awake() => m_instance = this;
    private void OnDestroy() { if (m_instance == this) m_instance = null; }

    private void Update()
    {
        Player player = Player.m_localPlayer;
        if (player) Explore(player.transform.position, m_exploreRadius);
        UpdatePlayerPins(Time.deltaTime);
        UpdatePingPins();
    }

    public Sprite GetSprite(PinType type)
    {
        if (type == PinType.None) return null;
        SpriteData data = m_icons.Find(icon => icon.m_name == type);
        return data?.m_icon;
    }

    /// <summary>Marks the map cells within radius of p as explored; true when any was new.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Explore(Vector3 p, float radius)
    {
        bool any = false;
        int reach = Mathf.CeilToInt(radius / m_pixelSize);
        int cx = Mathf.FloorToInt(p.x / m_pixelSize), cz = Mathf.FloorToInt(p.z / m_pixelSize);
        for (int x = cx - reach; x <= cx + reach; x++)
            for (int z = cz - reach; z <= cz + reach; z++)
            {
                float dx = (x + 0.5f) * m_pixelSize - p.x, dz = (z + 0.5f) * m_pixelSize - p.z;
                if (dx * dx + dz * dz <= radius * radius && m_explored.Add((x, z))) any = true;
            }
        return any;
    }

    /// <summary>One player pin per player in the network's player list, in the same order.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdatePlayerPins(float dt)
    {
        m_tempPlayerInfo.Clear();
        if (ZNet.instance) m_tempPlayerInfo.AddRange(ZNet.instance.GetPlayerList());
        Resize(m_playerPins, m_tempPlayerInfo.Count, PinType.Player);
        for (int i = 0; i < m_tempPlayerInfo.Count; i++)
        {
            m_playerPins[i].m_name = m_tempPlayerInfo[i].m_name;
            m_playerPins[i].m_pos = m_tempPlayerInfo[i].m_position;
        }
    }

    /// <summary>One ping pin per ping the chat shows in the world, in the same order.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdatePingPins()
    {
        m_tempShouts.Clear();
        if (Chat.instance) Chat.instance.GetPingWorldTexts(m_tempShouts);
        Resize(m_pingPins, m_tempShouts.Count, PinType.Ping);
        for (int i = 0; i < m_tempShouts.Count; i++)
        {
            m_pingPins[i].m_name = m_tempShouts[i].m_name;
            m_pingPins[i].m_pos = m_tempShouts[i].m_position;
        }
    }

    private void Resize(List<PinData> pins, int count, PinType type)
    {
        if (pins.Count > count) pins.RemoveRange(count, pins.Count - count);
        while (pins.Count < count) pins.Add(new PinData { m_type = type, m_icon = GetSprite(type) });
    }
}

public class Talker : MonoBehaviour
{
    public enum Type { Whisper, Ping = 3 }
}

public class Terminal : MonoBehaviour
{
    public delegate void ConsoleEvent(ConsoleEventArgs args);
    public delegate List<string> ConsoleOptionsFetcher();

    public class ConsoleEventArgs
    {
        public string[] Args;
        public string FullLine;
        public Terminal Context;
        public int Length => Args.Length;
        public string this[int i] => Args[i];
        public ConsoleEventArgs(string line, Terminal context)
        {
            FullLine = line;
            Context = context;
            Args = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        }
    }

    public class ConsoleCommand
    {
        public string Command;
        public string Description;
        public bool IsCheat;
        private readonly ConsoleEvent action;
        private readonly ConsoleOptionsFetcher m_tabOptionsFetcher;

        // Registers itself in Terminal.commands under its lower-case name, replacing an older one.
        public ConsoleCommand(string command, string description, ConsoleEvent action, bool isCheat = false, ConsoleOptionsFetcher optionsFetcher = null)
        {
            Command = command;
            Description = description;
            this.action = action;
            IsCheat = isCheat;
            m_tabOptionsFetcher = optionsFetcher;
            commands[command.ToLower()] = this;
        }

        public void RunAction(ConsoleEventArgs args) => action?.Invoke(args);
    }

    public static Dictionary<string, ConsoleCommand> commands = new Dictionary<string, ConsoleCommand>();
    private static bool m_terminalInitialized;
    public RectTransform m_chatWindow;
    public List<string> m_chatBuffer = new List<string>();
    public int m_maxBufferLength = 300;

    protected virtual void Awake() => InitTerminal();

    /// <summary>Runs once per session; the game's own commands are not rebuilt here.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void InitTerminal()
    {
        if (m_terminalInitialized) return;
        m_terminalInitialized = true;
    }

    public void AddString(string text)
    {
        m_chatBuffer.Add(text);
        while (m_chatBuffer.Count > m_maxBufferLength) m_chatBuffer.RemoveAt(0);
    }

    /// <summary>Runs a typed console line: the first word names the command (any case), and the
    /// command gets the whole line split at spaces (Args[0] is the command word).</summary>
    public void TryRunCommand(string text, bool silentFail = false, bool skipAllowedCheck = false)
    {
        ConsoleEventArgs args = new ConsoleEventArgs(text ?? "", this);
        if (args.Length > 0 && commands.TryGetValue(args[0].ToLower(), out ConsoleCommand command)) command.RunAction(args);
        else if (!silentFail) AddString("Unknown command " + text);
    }
}

public class Console : Terminal
{
    private static Console m_instance;
    public static Console instance => m_instance;

    protected override void Awake()
    {
        m_instance = this;
        base.Awake();
    }

    public static bool IsVisible() => m_instance && m_instance.m_chatWindow && m_instance.m_chatWindow.gameObject.activeInHierarchy;

    public void Print(string text) => AddString(text);
}

public class Chat : Terminal
{
    public class WorldTextInstance
    {
        public long m_talkerID;
        public GameObject m_go;
        public Vector3 m_position;
        public float m_timer;
        public Talker.Type m_type;
        public string m_name = "";
        public string m_text = "";
    }

    private static Chat m_instance;
    public static Chat instance => m_instance;
    public float m_worldTextTTL = 5f;
    public List<WorldTextInstance> m_worldTexts = new List<WorldTextInstance>();
    // Whether the chat input field has the keyboard focus.
    public bool m_focused;

    protected override void Awake()
    {
        m_instance = this;
        base.Awake();
    }

    private void OnDestroy() { if (m_instance == this) m_instance = null; }

    /// <summary>Ages the texts shown in the world and drops those older than m_worldTextTTL.</summary>
    private void Update()
    {
        foreach (WorldTextInstance text in m_worldTexts) text.m_timer += Time.deltaTime;
        m_worldTexts.RemoveAll(text => text.m_timer > m_worldTextTTL);
    }

    public bool HasFocus() => m_chatWindow && m_chatWindow.gameObject.activeInHierarchy && m_focused;

    /// <summary>Pings a map position at the local player's height. With no other machines the
    /// message goes straight to this client's handler, as the game's routed call would.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SendPing(Vector3 position)
    {
        Player player = Player.m_localPlayer;
        if (!player) return;
        position.y = player.transform.position.y;
        RPC_ChatMessage(ZNet.GetUID(), position, (int)Talker.Type.Ping, player.GetPlayerName(), "");
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_ChatMessage(long sender, Vector3 position, int type, string name, string text)
    {
        OnNewChatMessage(null, sender, position, (Talker.Type)type, name, text);
    }

    public void OnNewChatMessage(GameObject go, long senderID, Vector3 pos, Talker.Type type, string user, string text)
    {
        if (type != Talker.Type.Ping) AddString(user + ": " + text);
        AddInworldText(go, senderID, pos, type, user, text);
    }

    /// <summary>Each sender has at most one text of a kind in the world; a new one replaces it.</summary>
    public void AddInworldText(GameObject go, long senderID, Vector3 position, Talker.Type type, string user, string text)
    {
        WorldTextInstance found = m_worldTexts.Find(t => t.m_talkerID == senderID && t.m_type == type);
        if (found == null) m_worldTexts.Add(found = new WorldTextInstance { m_talkerID = senderID, m_type = type });
        found.m_go = go;
        found.m_position = position;
        found.m_name = user;
        found.m_text = text;
        found.m_timer = 0f;
    }

    public void GetPingWorldTexts(List<WorldTextInstance> texts)
    {
        foreach (WorldTextInstance text in m_worldTexts) if (text.m_type == Talker.Type.Ping) texts.Add(text);
    }
}

public class UITooltip : MonoBehaviour
{
    public static GameObject m_tooltip;
    public static UITooltip m_current;
    public static GameObject m_hovered;
    public GameObject m_tooltipPrefab;
    public RectTransform m_anchor;
    public Vector2 m_fixedPosition;
    public string m_text = "";
    public string m_topic = "";

    public void Set(string topic, string text, RectTransform anchor = null, Vector2 fixedPosition = default)
    {
        m_topic = topic;
        m_text = text;
        m_anchor = anchor;
        m_fixedPosition = fixedPosition;
        if (m_current == this) UpdateTextElements();
    }

    /// <summary>Opens this element's tooltip: a copy of m_tooltipPrefab under the root canvas.</summary>
    public void OnHoverStart(GameObject go)
    {
        if (m_tooltip) HideTooltip();
        if (!m_tooltipPrefab) return;
        Canvas canvas = GetComponentInParent<Canvas>();
        Transform parent = canvas ? canvas.rootCanvas.transform : transform.root;
        m_tooltip = Instantiate(m_tooltipPrefab, parent, false);
        m_current = this;
        m_hovered = go;
        UpdateTextElements();
    }

    public static void HideTooltip()
    {
        if (m_tooltip) Destroy(m_tooltip);
        m_tooltip = null;
        m_current = null;
        m_hovered = null;
    }

    /// <summary>Writes the localized topic and text into the open tooltip's "Topic" and "Text" children.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateTextElements()
    {
        if (!m_tooltip) return;
        Transform text = Utils.FindChild(m_tooltip.transform, "Text");
        if (text && text.GetComponent<TMP_Text>() is TMP_Text body && body) body.text = Localization.instance.Localize(m_text);
        Transform topic = Utils.FindChild(m_tooltip.transform, "Topic");
        if (topic && topic.GetComponent<TMP_Text>() is TMP_Text title && title) title.text = Localization.instance.Localize(m_topic);
    }
}

public class UIGroupHandler : MonoBehaviour
{
    private bool m_active = true;
    public void SetActive(bool active) => m_active = active;
}

public class Menu : MonoBehaviour
{
    private static Menu m_instance;
    public GameObject m_root;
    private bool m_visible;

    private void Awake() => m_instance = this;
    private void OnDestroy() { if (m_instance == this) m_instance = null; }

    public static bool IsVisible() => m_instance && m_instance.m_visible;

    public void Show() { m_visible = true; if (m_root) m_root.SetActive(true); }
    public void Hide() { m_visible = false; if (m_root) m_root.SetActive(false); }

    /// <summary>Escape opens the menu, or closes it when it is open.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        if (!ZInput.GetKeyDown(KeyCode.Escape)) return;
        if (m_visible) Hide(); else Show();
    }
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }

    public class MsgData
    {
        public MessageType m_type;
        public Sprite m_icon;
        public string m_text;
        public int m_amount;
    }

    private static MessageHud m_instance;
    public static MessageHud instance => m_instance;
    // Every message shown, oldest first (nothing fades here).
    public Queue<MsgData> m_msgQeue = new Queue<MsgData>();

    private void Awake() => m_instance = this;
    private void OnDestroy() { if (m_instance == this) m_instance = null; }

    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null, bool insertFront = false, bool localize = true)
    {
        m_msgQeue.Enqueue(new MsgData { m_type = type, m_text = localize ? Localization.instance.Localize(text) : text, m_amount = amount, m_icon = icon });
    }
}

public class HotkeyBar : MonoBehaviour
{
    public class ElementData
    {
        public bool m_used;
        public GameObject m_go;
        public Image m_icon;
        public GameObject m_equiped;
    }

    public List<ElementData> m_elements = new List<ElementData>();
    public List<ItemDrop.ItemData> m_items = new List<ItemDrop.ItemData>();

    private void Update() => UpdateIcons(Player.m_localPlayer);

    /// <summary>Eight slots showing the items of the inventory's first row.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateIcons(Player player)
    {
        m_items.Clear();
        if (!player || player.IsDead())
        {
            foreach (ElementData element in m_elements) if (element.m_go) Destroy(element.m_go);
            m_elements.Clear();
            return;
        }
        foreach (ItemDrop.ItemData item in player.GetInventory().GetAllItems())
            if (item.m_gridPos.y == 0 && item.m_gridPos.x >= 0 && item.m_gridPos.x < 8) m_items.Add(item);
        while (m_elements.Count < 8)
        {
            GameObject go = new GameObject("slot" + m_elements.Count, typeof(RectTransform));
            go.transform.SetParent(transform, false);
            GameObject icon = new GameObject("icon", typeof(RectTransform));
            icon.transform.SetParent(go.transform, false);
            GameObject equiped = new GameObject("equiped", typeof(RectTransform));
            equiped.transform.SetParent(go.transform, false);
            m_elements.Add(new ElementData { m_go = go, m_icon = icon.AddComponent<Image>(), m_equiped = equiped });
        }
        foreach (ElementData element in m_elements)
        {
            element.m_used = false;
            element.m_icon.enabled = false;
            element.m_equiped.SetActive(false);
        }
        foreach (ItemDrop.ItemData item in m_items)
        {
            ElementData element = m_elements[item.m_gridPos.x];
            element.m_used = true;
            element.m_icon.enabled = true;
            element.m_icon.sprite = item.GetIcon();
            element.m_equiped.SetActive(item.m_equipped);
        }
    }
}

public class TextInput : MonoBehaviour
{
    private static TextInput m_instance;
    public GameObject m_panel;

    private void Awake() => m_instance = this;
    private void OnDestroy() { if (m_instance == this) m_instance = null; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool IsVisible() => m_instance && m_instance.m_panel && m_instance.m_panel.activeSelf;
}

public class DamageText : MonoBehaviour
{
    public enum TextType { Normal, Bonus = 7 }

    public class WorldTextInstance
    {
        public TextType m_type;
        public Vector3 m_worldPos;
        public float m_distance;
        public string m_text;
        public bool m_mySelf;
    }

    private static DamageText m_instance;
    public static DamageText instance => m_instance;
    // Texts shown in the world, oldest first (nothing fades here).
    public List<WorldTextInstance> m_worldTexts = new List<WorldTextInstance>();

    private void Awake() => m_instance = this;
    private void OnDestroy() { if (m_instance == this) m_instance = null; }

    public void AddInworldText(TextType type, Vector3 pos, float distance, string text, bool mySelf)
    {
        m_worldTexts.Add(new WorldTextInstance { m_type = type, m_worldPos = pos, m_distance = distance, m_text = text, m_mySelf = mySelf });
    }
}

/// <summary>Game input by key and by button name, read from the engine stand-in's Input. Only
/// keyboard and mouse: the gamepad is never active, so gamepad buttons are never pressed.</summary>
public static class ZInput
{
    // Button name -> key, as the game binds them by default (only the buttons the mod asks for).
    private static readonly Dictionary<string, KeyCode> m_buttons = new Dictionary<string, KeyCode> { ["Use"] = KeyCode.E };
    // Buttons reset during a frame read as released for the rest of that frame.
    private static readonly Dictionary<string, int> m_reset = new Dictionary<string, int>();

    private static bool Active(string name, out KeyCode key) =>
        m_buttons.TryGetValue(name, out key) && !(m_reset.TryGetValue(name, out int frame) && frame == Time.frameCount);

    public static bool GetButtonDown(string name) => Active(name, out KeyCode key) && Input.GetKeyDown(key);
    public static bool GetButton(string name) => Active(name, out KeyCode key) && Input.GetKey(key);
    // The name of the key bound to a button, or null when the button is not bound.
    internal static string BoundKey(string name) => m_buttons.TryGetValue(name, out KeyCode key) ? key.ToString() : null;
    public static void ResetButtonStatus(string name) => m_reset[name] = Time.frameCount;
    public static bool GetKeyDown(KeyCode key, bool logWarning = true) => Input.GetKeyDown(key);
    public static bool GetKey(KeyCode key, bool logWarning = true) => Input.GetKey(key);
    public static Vector2 pointerPosition => Input.mousePosition;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static float GetMouseScrollWheel() => Input.mouseScrollDelta.y;
}

/// <summary>The game's cursor state: lock mode and visibility.</summary>
public static class ZCursor
{
    public static CursorLockMode LockState { get; set; }
    public static bool Visible { get; private set; } = true;
    public static void Show() => Visible = true;
    public static void Hide() => Visible = false;
}

/// <summary>Text lookup for $tokens. Words come from AddWord (the translation files of the game
/// and of mods); the selected language is English.</summary>
public class Localization
{
    private static Localization m_instance;
    public static Localization instance => m_instance ??= new Localization();
    private readonly Dictionary<string, string> m_translations = new Dictionary<string, string>();
    private string m_language = "English";

    public string GetSelectedLanguage() => m_language;

    public void AddWord(string key, string value) => m_translations[key] = value;

    /// <summary>Replaces each $token (letters, digits and '_') by its word, and $KEY_&lt;button&gt; by the key
    /// bound to that button; unknown tokens stay.</summary>
    public string Localize(string text)
    {
        if (string.IsNullOrEmpty(text) || text.IndexOf('$') < 0) return text ?? "";
        StringBuilder result = new StringBuilder(text.Length);
        int index = 0;
        while (index < text.Length)
        {
            int start = text.IndexOf('$', index);
            if (start < 0) { result.Append(text, index, text.Length - index); break; }
            result.Append(text, index, start - index);
            int end = start + 1;
            while (end < text.Length && (char.IsLetterOrDigit(text[end]) || text[end] == '_')) end++;
            string word = text.Substring(start + 1, end - start - 1);
            string key = word.StartsWith("KEY_", StringComparison.Ordinal) ? ZInput.BoundKey(word.Substring(4)) : null;
            result.Append(key ?? (word.Length > 0 && m_translations.TryGetValue(word, out string value) ? value : text.Substring(start, end - start)));
            index = end;
        }
        return result.ToString();
    }

    /// <summary>Localizes text, then puts words[0], words[1], … in place of $1, $2, ….</summary>
    public string Localize(string text, params string[] words)
    {
        text = Localize(text);
        for (int i = words.Length - 1; i >= 0; i--) text = text.Replace("$" + (i + 1), words[i]);
        return text;
    }
}

public class GameCamera : MonoBehaviour
{
    private static GameCamera m_instance;
    public static GameCamera instance => m_instance;
    public Camera m_camera;

    private void Awake()
    {
        m_instance = this;
        m_camera = GetComponent<Camera>();
    }

    private void OnDestroy() { if (m_instance == this) m_instance = null; }
    private void LateUpdate() => UpdateMouseCapture();

    /// <summary>Locks and hides the cursor while playing; frees it while a window is open.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateMouseCapture()
    {
        if (Player.m_localPlayer && !InventoryGui.IsVisible() && !Menu.IsVisible() && !TextInput.IsVisible() && !Console.IsVisible())
        {
            ZCursor.LockState = CursorLockMode.Locked;
            ZCursor.Hide();
        }
        else
        {
            ZCursor.LockState = CursorLockMode.None;
            ZCursor.Show();
        }
    }
}

/// <summary>The game's stored settings (volumes and the like); none are stored here, so each read gives its default.</summary>
public static class PlatformPrefs
{
    public static float GetFloat(string key, float defaultValue = 0f) => defaultValue;
}

public class AudioMan : MonoBehaviour
{
    private static AudioMan m_instance;
    public static AudioMan instance => m_instance;
    public AudioMixer m_masterMixer;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake() => m_instance = this;

    private void OnDestroy() { if (m_instance == this) m_instance = null; }
}

public class MusicMan : MonoBehaviour
{
    private static MusicMan m_instance;
    public static MusicMan instance => m_instance;
    public AudioMixerGroup m_musicMixer;
    public AudioSource m_musicSource;
    public float m_musicVolume = 1f;

    private void Awake() => m_instance = this;
    private void OnDestroy() { if (m_instance == this) m_instance = null; }
    private void Update() => UpdateMusic(Time.deltaTime);

    /// <summary>Sets the playing music's volume each frame, as the game's music fade does.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateMusic(float dt)
    {
        if (m_musicSource) m_musicSource.volume = m_musicVolume;
    }
}
