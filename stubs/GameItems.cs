// Stand-in for the game's item, inventory, crafting and building classes (global namespace of the game assembly).
// Only the members the mod reads, writes, calls or patches; no game logic is rebuilt beyond that.
// Inventory is a real grid inventory (items with grid positions, stacking, counting, removing);
// ObjectDB is a plain lookup over the lists the host/mod fill (m_items, m_recipes, m_StatusEffects).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();
    public ZNetView m_nview;

    public class ItemData
    {
        public enum ItemType
        {
            None = 0, Material = 1, Consumable = 2, OneHandedWeapon = 3, Bow = 4, Shield = 5, Helmet = 6, Chest = 7,
            Ammo = 9, Legs = 11, Hands = 12, TwoHandedWeapon = 14, Torch = 15,
            Misc = 16, Shoulder = 17, Utility = 18, Tool = 19, Fish = 21, TwoHandedWeaponLeft = 22,
            AmmoNonEquipable = 23, Trinket = 24
        }

        public class SharedData
        {
            public string m_name = "";
            public string m_description = "";
            public ItemType m_itemType = ItemType.Misc;
            public Sprite[] m_icons = new Sprite[0];
            public int m_maxStackSize = 1;
            public int m_maxQuality = 1;
            public float m_weight = 1f;
            public bool m_teleportable = true;
            public bool m_useDurability;
            public float m_maxDurability = 100f;
            public float m_durabilityPerLevel = 50f;
            public float m_durabilityDrain = 1f;
            public float m_timedBlockBonus = 1.5f;
            public HitData.DamageTypes m_damages;
            public Attack m_attack = new Attack();
            public Skills.SkillType m_skillType;
            public string m_ammoType = "";
            public StatusEffect m_equipStatusEffect;
            public StatusEffect m_consumeStatusEffect;
            public PieceTable m_buildPieces;
        }

        public SharedData m_shared = new SharedData();
        public int m_stack = 1;
        public float m_durability = 100f;
        public int m_quality = 1;
        public int m_variant;
        public bool m_equipped;
        public Vector2i m_gridPos;
        public GameObject m_dropPrefab;
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();
        public long m_crafterID;
        public string m_crafterName = "";
        public int m_worldLevel;
        public bool m_cheated;

        public bool IsEquipable()
        {
            ItemType t = m_shared.m_itemType;
            return t == ItemType.Tool || t == ItemType.OneHandedWeapon || t == ItemType.TwoHandedWeapon || t == ItemType.TwoHandedWeaponLeft ||
                   t == ItemType.Bow || t == ItemType.Shield || t == ItemType.Helmet || t == ItemType.Chest || t == ItemType.Legs ||
                   t == ItemType.Shoulder || t == ItemType.Ammo || t == ItemType.Torch || t == ItemType.Utility || t == ItemType.Trinket;
        }

        public bool IsSameType(ItemData other) =>
            other != null && m_shared.m_name == other.m_shared.m_name && m_quality == other.m_quality && m_worldLevel == other.m_worldLevel;

        // Per-level damage growth is not simulated: the base damages.
        public HitData.DamageTypes GetDamage() => m_shared.m_damages;

        // A copy with its own custom data; the shared data stays shared, as in the game.
        public ItemData Clone()
        {
            ItemData copy = (ItemData)MemberwiseClone();
            copy.m_customData = new Dictionary<string, string>(m_customData);
            return copy;
        }

        public Sprite GetIcon() => m_shared.m_icons.Length == 0 ? null : m_shared.m_icons[Mathf.Clamp(m_variant, 0, m_shared.m_icons.Length - 1)];
        public float GetMaxDurability() => GetMaxDurability(m_quality);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public float GetMaxDurability(int quality) => m_shared.m_maxDurability + Math.Max(0, quality - 1) * m_shared.m_durabilityPerLevel;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public float GetWeight(int stackOverride = -1) => m_shared.m_weight * (stackOverride >= 0 ? stackOverride : m_stack);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public float GetNonStackedWeight() => m_shared.m_weight;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public float GetWeaponLoadingTime() => 1f;  // seconds to load a crossbow bolt; the skill part is not simulated

        public string GetTooltip(int stackOverride = -1) => GetTooltip(this, m_quality, false, m_worldLevel, stackOverride, false);

        // The game's tooltip text: name, description and the main stats; patched by the mod to append lines.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string GetTooltip(ItemData item, int qualityLevel, bool crafting, float worldLevel, int stackOverride = -1, bool appending = false)
        {
            if (item == null) return "";
            // Only the description, quality, durability and weight lines are written, and
            // crafting, worldLevel and appending are ignored. The game's tooltip also lists
            // damage, armor and other stats, so lines a patch appends follow a much shorter text
            // here.
            var text = new System.Text.StringBuilder(item.m_shared.m_description);
            text.Append("\n");
            if (item.m_shared.m_maxQuality > 1) text.Append("\n$item_quality: <color=orange>" + qualityLevel + "</color>");
            if (item.m_shared.m_useDurability) text.Append("\n$item_durability: <color=orange>" + Mathf.RoundToInt(item.m_durability) + "/" + Mathf.RoundToInt(item.GetMaxDurability(qualityLevel)) + "</color>");
            text.Append("\n$item_weight: <color=orange>" + item.GetWeight(stackOverride).ToString("0.0") + "</color>");
            return text.ToString();
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start() { }

    public void OnPlayerDrop() { }

    // A world copy of the item: the drop prefab (or a bare object) with the item data of the given amount.
    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        GameObject go = item.m_dropPrefab ? Instantiate(item.m_dropPrefab, position, rotation) : new GameObject(item.m_shared.m_name);
        if (!item.m_dropPrefab) { go.transform.position = position; go.transform.rotation = rotation; }
        ItemDrop drop = go.GetComponent<ItemDrop>() ?? go.AddComponent<ItemDrop>();
        drop.m_itemData = item.Clone();
        if (amount > 0) drop.m_itemData.m_stack = amount;
        drop.m_itemData.m_equipped = false;
        return drop;
    }

    // Reads the item fields the game keeps in network data; index >= 0 selects a numbered item
    // (stands keep several), -1 the object's own item.
    public static void LoadFromZDO(ItemData itemData, ZDO zdo, int index = -1)
    {
        string p = index >= 0 ? index + "_" : "";
        itemData.m_durability = zdo.GetFloat(p + "durability", itemData.m_durability);
        itemData.m_stack = zdo.GetInt(p + "stack", itemData.m_stack);
        itemData.m_quality = zdo.GetInt(p + "quality", itemData.m_quality);
        itemData.m_variant = zdo.GetInt(p + "variant", itemData.m_variant);
        itemData.m_crafterID = zdo.GetLong(p + "crafterID", itemData.m_crafterID);
        itemData.m_crafterName = zdo.GetString(p + "crafterName", itemData.m_crafterName);
        itemData.m_worldLevel = zdo.GetInt(p + "worldLevel", itemData.m_worldLevel);
        int count = zdo.GetInt(p + "dataCount", 0);
        if (count > 0) itemData.m_customData.Clear();
        for (int i = 0; i < count; i++)
            itemData.m_customData[zdo.GetString(p + "data_" + i)] = zdo.GetString(p + "data__" + i);
    }
}

public class Inventory
{
    public List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    public Action m_onChanged;
    private string m_name;
    private Sprite m_bkg;
    private int m_width, m_height;

    public Inventory(string name, Sprite bkg, int w, int h)
    {
        m_name = name;
        m_bkg = bkg;
        m_width = w;
        m_height = h;
    }

    public Sprite GetBkg() => m_bkg;
    public int GetWidth() => m_width;
    public int GetHeight() => m_height;
    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public bool ContainsItem(ItemDrop.ItemData item) => m_inventory.Contains(item);
    public ItemDrop.ItemData GetItemAt(int x, int y) => m_inventory.Find(i => i.m_gridPos.x == x && i.m_gridPos.y == y);
    public bool HaveEmptySlot() => FindEmptySlot(false).x >= 0;
    public List<ItemDrop.ItemData> GetEquippedItems() => m_inventory.FindAll(i => i.m_equipped);
    public float GetTotalWeight() => m_inventory.Sum(i => i.GetWeight());

    // True when a stack the requirements would take from is marked as cheated.
    public bool ItemCheated(Piece.Requirement[] requirements)
    {
        foreach (Piece.Requirement requirement in requirements)
            if (requirement != null && requirement.m_resItem &&
                m_inventory.Exists(i => i.m_cheated && i.m_shared.m_name == requirement.m_resItem.m_itemData.m_shared.m_name))
                return true;
        return false;
    }

    public Vector2i FindEmptySlot(bool topFirst)
    {
        for (int y = 0; y < m_height; y++)
            for (int x = 0; x < m_width; x++)
                if (GetItemAt(x, y) == null) return new Vector2i(x, y);
        return new Vector2i(-1, -1);
    }

    public int CountItems(string name, int quality = -1, bool matchWorldLevel = true)
    {
        int count = 0;
        foreach (ItemDrop.ItemData item in m_inventory)
            if (item.m_shared.m_name == name && (quality < 0 || item.m_quality == quality)) count += item.m_stack;
        return count;
    }

    public ItemDrop.ItemData FindFreeStackItem(string name, int quality, float worldLevel) =>
        m_inventory.Find(i => i.m_shared.m_name == name && i.m_quality == quality && i.m_stack < i.m_shared.m_maxStackSize && i.m_worldLevel == (int)worldLevel);

    // Stacks onto free stacks of the same item first, then takes empty slots.
    public bool AddItem(ItemDrop.ItemData item)
    {
        if (item == null) return false;
        int left = item.m_stack;
        if (item.m_shared.m_maxStackSize > 1)
        {
            int room = 0;
            foreach (ItemDrop.ItemData other in m_inventory)
                if (other != item && other.m_shared.m_name == item.m_shared.m_name && other.m_quality == item.m_quality)
                    room += Math.Max(0, other.m_shared.m_maxStackSize - other.m_stack);
            if (room < left && !HaveEmptySlot()) return false;
            while (left > 0)
            {
                ItemDrop.ItemData free = FindFreeStackItem(item.m_shared.m_name, item.m_quality, item.m_worldLevel);
                if (free == null || free == item) break;
                int moved = Math.Min(left, free.m_shared.m_maxStackSize - free.m_stack);
                free.m_stack += moved;
                left -= moved;
            }
            if (left == 0) { Changed(); return true; }
            item.m_stack = left;
        }
        Vector2i slot = FindEmptySlot(false);
        if (slot.x < 0) return false;
        item.m_gridPos = slot;
        m_inventory.Add(item);
        Changed();
        return true;
    }

    public bool AddItem(ItemDrop.ItemData item, int amount, int x, int y)
    {
        amount = Math.Min(amount, item.m_stack);
        if (x < 0 || y < 0 || x >= m_width || y >= m_height) return false;
        ItemDrop.ItemData target = GetItemAt(x, y);
        if (target != null)
        {
            if (target.m_shared.m_name != item.m_shared.m_name || target.m_quality != item.m_quality) return false;
            int moved = Math.Min(amount, target.m_shared.m_maxStackSize - target.m_stack);
            if (moved <= 0) return false;
            target.m_stack += moved;
        }
        else
        {
            ItemDrop.ItemData copy = item.Clone();
            copy.m_stack = amount;
            copy.m_gridPos = new Vector2i(x, y);
            m_inventory.Add(copy);
        }
        Changed();
        return true;
    }

    public bool RemoveItem(ItemDrop.ItemData item)
    {
        if (!m_inventory.Remove(item)) return false;
        Changed();
        return true;
    }

    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (!m_inventory.Contains(item)) return false;
        amount = Math.Min(amount, item.m_stack);
        item.m_stack -= amount;
        if (item.m_stack <= 0) m_inventory.Remove(item);
        Changed();
        return true;
    }

    public void RemoveItem(string name, int amount, int itemQuality = -1, bool worldLevelBased = true)
    {
        foreach (ItemDrop.ItemData item in m_inventory.ToList())
        {
            if (amount <= 0) break;
            if (item.m_shared.m_name != name || (itemQuality >= 0 && item.m_quality != itemQuality)) continue;
            int taken = Math.Min(amount, item.m_stack);
            item.m_stack -= taken;
            amount -= taken;
            if (item.m_stack <= 0) m_inventory.Remove(item);
        }
        Changed();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public ItemDrop.ItemData GetAmmoItem(string ammoName, string matchPrefabName = null)
    {
        ItemDrop.ItemData best = null;
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            if (item.m_shared.m_ammoType != ammoName) continue;
            if (item.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Ammo && item.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Consumable &&
                item.m_shared.m_itemType != ItemDrop.ItemData.ItemType.AmmoNonEquipable) continue;
            if (matchPrefabName != null && (!item.m_dropPrefab || item.m_dropPrefab.name != matchPrefabName)) continue;
            if (best == null || item.m_gridPos.y < best.m_gridPos.y || (item.m_gridPos.y == best.m_gridPos.y && item.m_gridPos.x < best.m_gridPos.x))
                best = item;
        }
        return best;
    }

    // The game moves everything into the grave's inventory.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void MoveInventoryToGrave(Inventory original)
    {
        m_inventory.Clear();
        foreach (ItemDrop.ItemData item in original.m_inventory) m_inventory.Add(item);
        original.m_inventory.Clear();
        original.Changed();
        Changed();
    }

    public void Changed(bool partial = false, bool force = false) => m_onChanged?.Invoke();
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB m_instance;
    public static ObjectDB instance => m_instance;
    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();
    public List<StatusEffect> m_StatusEffects = new List<StatusEffect>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake() => m_instance = this;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CopyOtherDB(ObjectDB other)
    {
        m_items = new List<GameObject>(other.m_items);
        m_recipes = new List<Recipe>(other.m_recipes);
        m_StatusEffects = new List<StatusEffect>(other.m_StatusEffects);
    }

    // The game rebuilds its name/hash lookups here; the stand-in looks up the lists directly.
    public void UpdateRegisters() { }

    public Recipe GetRecipe(ItemDrop.ItemData item) =>
        m_recipes.Find(r => r && r.m_item && r.m_item.m_itemData.m_shared.m_name == item.m_shared.m_name);

    public GameObject GetItemPrefab(string name) => m_items.Find(go => go && go.name == name);
    public GameObject GetItemPrefab(int hash) => m_items.Find(go => go && go.name.GetStableHashCode() == hash);
}

public class Recipe : ScriptableObject
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public bool m_enabled = true;
    public CraftingStation m_craftingStation;
    public int m_minStationLevel = 1;
    public bool m_requireOnlyOneIngredient;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
}

public class Piece : MonoBehaviour
{
    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_amountPerLevel = 1;
        public bool m_recover = true;
        public bool m_upgraderResource;

        public int GetAmount(int qualityLevel) => qualityLevel <= 1 ? m_amount : (qualityLevel - 1) * m_amountPerLevel;
    }

    public string m_name = "";
    public Sprite m_icon;
    public bool m_enabled = true;
    public Requirement[] m_resources = new Requirement[0];
    public CraftingStation m_craftingStation;
    public bool m_cultivatedGroundOnly;
    private long m_creator;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetCreator(long uid) => m_creator = uid;
    public long GetCreator() => m_creator;
}

public class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new List<GameObject>();
}

public class CraftingStation : MonoBehaviour
{
    public string m_name = "";
    public Sprite m_icon;
    public int m_level = 1;
    public float m_useDistance = 2f;
    /// <summary>
    /// checkExtensions is ignored and the held m_level is returned as it is. In the game, a
    /// station's level rises with the extensions built near it.
    /// </summary>
    public int GetLevel(bool checkExtensions = true) => m_level;
    public bool InUseDistance(Humanoid human) => Vector3.Distance(human.transform.position, transform.position) < m_useDistance;

    // Using the station: the player works at it and the inventory opens on its crafting panel.
    public bool Interact(Humanoid user, bool repeat, bool alt)
    {
        if (repeat || !(user is Player player) || !InUseDistance(player)) return false;
        player.m_currentStation = this;
        if (InventoryGui.instance) InventoryGui.instance.Show(null);
        return true;
    }
}

public class DropTable
{
    public class DropData { public GameObject m_item; public int m_stackMin = 1; public int m_stackMax = 1; public float m_weight = 1f; }
    public List<DropData> m_drops = new List<DropData>();
    public int m_dropMin = 1;
    public int m_dropMax = 1;

    public List<GameObject> GetDropList() => GetDropList(UnityEngine.Random.Range(m_dropMin, m_dropMax + 1));

    /// <summary>Picks amount drops by weight, each adding its stack size of the item.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public List<GameObject> GetDropList(int amount)
    {
        var list = new List<GameObject>();
        float total = m_drops.Sum(drop => drop.m_weight);
        for (int i = 0; i < amount && total > 0f; i++)
        {
            float pick = UnityEngine.Random.Range(0f, total);
            DropData chosen = m_drops.FirstOrDefault(drop => (pick -= drop.m_weight) <= 0f) ?? m_drops[m_drops.Count - 1];
            for (int n = UnityEngine.Random.Range(chosen.m_stackMin, chosen.m_stackMax + 1); n > 0; n--) list.Add(chosen.m_item);
        }
        return list;
    }
}

public class ItemStand : MonoBehaviour
{
    public ZNetView m_nview;
    public GameObject m_visualItem;
    public int m_visualHash;

    // The game rebuilds the shown item from the object's network data; nothing to draw here.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateVisual() { }
}

public class ArmorStand : MonoBehaviour
{
    [Serializable]
    public class ArmorStandSlot
    {
        public VisSlot m_slot;
        public int m_visualHash;
    }

    public ZNetView m_nview;
    public List<ArmorStandSlot> m_slots = new List<ArmorStandSlot>();
}

public class Fermenter : MonoBehaviour
{
    [Serializable]
    public class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
        public int m_producedItems = 4;
    }

    public float m_fermentationDuration = 2400f;
    public List<ItemConversion> m_conversion = new List<ItemConversion>();

    /// <summary>
    /// The body is empty here. The game's Awake sets up the fermenter's network view and registers
    /// its RPCs, so a fermenter built from this class has no RPC handlers.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() { }
}

public class WearNTear : MonoBehaviour
{
    private float m_damage;

    /// <summary>A hit on a building piece (or a ship's hull) takes its total damage off the piece's health.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Damage(long sender, HitData hit) => m_damage += hit.GetTotalDamage();
}
