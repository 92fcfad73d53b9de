// Stand-in for the game's world objects and helpers (global namespace of the game assembly).
// Only the members the mod reads, writes, calls or patches; no game logic is rebuilt beyond that.
// Resources (trees, logs, rocks, destructibles, pickables, fish) take damage and break in their
// RPC methods, which is where the mod's patches sit (their Awake registers them on the object's
// ZNetView, as the game's prefabs do; a fallen tree, a broken log, rock area or destructible drops its
// DropTable); there is no physics, terrain or weather: the world is flat and of one biome the host
// gives it, ground is where a point is, and ships only keep their forces.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Heightmap : MonoBehaviour
{
    [System.Flags]
    public enum Biome
    {
        None = 0,
        Meadows = 1,
        Swamp = 2,
        Mountain = 4,
        BlackForest = 8,
        Plains = 16,
        AshLands = 32,
        DeepNorth = 64,
        Ocean = 256,
        Mistlands = 512,
    }
}

public class WorldGenerator
{
    private static WorldGenerator m_instance;
    public static WorldGenerator instance => m_instance;
    private Heightmap.Biome m_biome;

    // The game builds the generator for the loaded world; here the host calls this and gives the
    // world its biome (Meadows unless it names another).
    public static void Initialize(Heightmap.Biome biome = Heightmap.Biome.Meadows) => m_instance = new WorldGenerator { m_biome = biome };

    // The world here is flat and of one biome.
    public Heightmap.Biome GetBiome(Vector3 point) => m_biome;
}

public struct Vector2i : System.IEquatable<Vector2i>
{
    public int x;
    public int y;
    public Vector2i(int x, int y) { this.x = x; this.y = y; }
    public bool Equals(Vector2i other) => x == other.x && y == other.y;
    public override bool Equals(object obj) => obj is Vector2i other && Equals(other);
    public override int GetHashCode() => x * 397 ^ y;
    public static bool operator ==(Vector2i a, Vector2i b) => a.Equals(b);
    public static bool operator !=(Vector2i a, Vector2i b) => !a.Equals(b);
    public override string ToString() => "(" + x + ", " + y + ")";
}

public enum GlobalKeys { NoBuildCost }

public class ZoneSystem : MonoBehaviour
{
    private static ZoneSystem m_instance;
    public static ZoneSystem instance => m_instance;
    public float m_waterLevel = 30f;
    public HashSet<GlobalKeys> m_globalKeysEnums = new HashSet<GlobalKeys>();

    private void Awake() => m_instance = this;
    private void OnDestroy() { if (m_instance == this) m_instance = null; }

    public bool GetGlobalKey(GlobalKeys key) => m_globalKeysEnums.Contains(key);

    // No colliders to stand on: the game reports false and a height far below the point.
    public bool GetSolidHeight(Vector3 p, out float height, int sourceLayerMask = 0)
    {
        height = p.y - 1000f;
        return false;
    }

    // No terrain to hit: the game then gives the point's own height.
    public float GetGroundHeight(Vector3 p) => p.y;
}

public class EnvMan : MonoBehaviour
{
    private static EnvMan m_instance;
    public static EnvMan instance => m_instance;
    public long m_dayLengthSec = 1200L;

    private void Awake() => m_instance = this;
    private void OnDestroy() { if (m_instance == this) m_instance = null; }

    /// <summary>How far the current day has run (0 at midnight, 0.5 at noon), from the network time.</summary>
    public float GetDayFraction()
    {
        double time = ZNet.instance ? ZNet.instance.GetTimeSeconds() : Time.time;
        return (float)(time % m_dayLengthSec / m_dayLengthSec);
    }
}

public class Game : MonoBehaviour
{
    public static float m_skillReductionRate = 1f;
    public static float m_localDamgeTakenRate = 1f;
    public static float m_foodRate = 1f;
    public static float m_durabilityRate = 1f;
    private static Game m_instance;
    public static Game instance => m_instance;

    private void Awake() => m_instance = this;
    private void OnDestroy() { if (m_instance == this) m_instance = null; }

    // The game starts the session here (network handlers, player spawn); nothing more to start.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start() { }
}

public class Container : MonoBehaviour { }

public class HoverText : MonoBehaviour
{
    public string m_text = "";
}

public class Destructible : MonoBehaviour
{
    public ZNetView m_nview;
    public float m_health = 1f;
    public bool m_destroyed;
    // What the broken object drops where it stood.
    public DropTable m_dropWhenDestroyed = new DropTable();

    // As the game's prefab wakes: hits arrive as the object's "RPC_Damage" network call.
    private void Awake() { m_nview = GetComponent<ZNetView>(); if (m_nview && m_nview.GetZDO() != null) m_nview.Register<HitData>("RPC_Damage", RPC_Damage); }

    /// <summary>Takes the hit's total damage and breaks at zero health.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_Damage(long sender, HitData hit)
    {
        if (m_destroyed) return;
        m_health -= hit.GetTotalDamage();
        if (m_health <= 0f) Destroy(hit);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Destroy(HitData hit = null)
    {
        if (m_destroyed) return;
        m_destroyed = true;
        foreach (GameObject drop in m_dropWhenDestroyed.GetDropList()) Object.Instantiate(drop, transform.position + Vector3.up, Quaternion.identity);
        Object.Destroy(gameObject);
    }
}

public class TreeBase : MonoBehaviour
{
    public ZNetView m_nview;
    public float m_health = 1f;
    // What the fallen tree drops where it stood.
    public DropTable m_dropWhenDestroyed = new DropTable();

    // As the game's prefab wakes: hits arrive as the object's "RPC_Damage" network call.
    private void Awake() { m_nview = GetComponent<ZNetView>(); if (m_nview && m_nview.GetZDO() != null) m_nview.Register<HitData>("RPC_Damage", RPC_Damage); }

    /// <summary>Health lives in the tree's ZDO (falling back to m_health); the tree falls at zero.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Damage(long sender, HitData hit)
    {
        if (!m_nview || !m_nview.IsValid()) return;
        ZDO zdo = m_nview.GetZDO();
        float health = zdo.GetFloat(ZDOVars.s_health, m_health);
        if (health <= 0f) return;
        health -= hit.GetTotalDamage();
        zdo.Set(ZDOVars.s_health, health);
        if (health > 0f) return;
        foreach (GameObject drop in m_dropWhenDestroyed.GetDropList()) Object.Instantiate(drop, transform.position + Vector3.up, Quaternion.identity);
        Object.Destroy(gameObject);
    }
}

public class TreeLog : MonoBehaviour
{
    public ZNetView m_nview;
    public float m_health = 1f;
    // What the broken log drops where it lay.
    public DropTable m_dropWhenDestroyed = new DropTable();

    // As the game's prefab wakes: hits arrive as the object's "RPC_Damage" network call.
    private void Awake() { m_nview = GetComponent<ZNetView>(); if (m_nview && m_nview.GetZDO() != null) m_nview.Register<HitData>("RPC_Damage", RPC_Damage); }

    /// <summary>Health lives in the log's ZDO (falling back to m_health); the log breaks at zero.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_Damage(long sender, HitData hit)
    {
        if (!m_nview || !m_nview.IsValid()) return;
        ZDO zdo = m_nview.GetZDO();
        float health = zdo.GetFloat(ZDOVars.s_health, m_health);
        if (health <= 0f) return;
        health -= hit.GetTotalDamage();
        zdo.Set(ZDOVars.s_health, health);
        if (health <= 0f) Destroy(hit);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Destroy(HitData hitData)
    {
        foreach (GameObject drop in m_dropWhenDestroyed.GetDropList()) Object.Instantiate(drop, transform.position + Vector3.up, Quaternion.identity);
        Object.Destroy(gameObject);
    }
}

public class MineRock : MonoBehaviour
{
    public string m_name = "";
    public float m_health = 2f;
    // Parent of the hit areas (this object when unset); each child is one area.
    public GameObject m_areaRoot;
    public ZNetView m_nview;
    // What each broken area drops where it stood.
    public DropTable m_dropItems = new DropTable();
    private Transform[] m_hitAreas;

    // As the game's prefab wakes: hits arrive as the object's "Hit" network call (hit, area index).
    private void Awake() { m_nview = GetComponent<ZNetView>(); if (m_nview && m_nview.GetZDO() != null) m_nview.Register<HitData, int>("Hit", RPC_Hit); }

    public float GetHealth() => m_health;

    public Transform GetHitArea(int index)
    {
        if (m_hitAreas == null)
        {
            Transform root = m_areaRoot ? m_areaRoot.transform : transform;
            m_hitAreas = new Transform[root.childCount];
            for (int i = 0; i < m_hitAreas.Length; i++) m_hitAreas[i] = root.GetChild(i);
        }
        return index >= 0 && index < m_hitAreas.Length ? m_hitAreas[index] : null;
    }

    /// <summary>Each area's health lives in the ZDO as "Health&lt;index&gt;" (falling back to m_health);
    /// an area at zero drops the rock's DropTable and is removed, and the rock when no area is left.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Hit(long sender, HitData hit, int hitAreaIndex)
    {
        Transform area = GetHitArea(hitAreaIndex);
        if (!area || !m_nview || !m_nview.IsValid()) return;
        ZDO zdo = m_nview.GetZDO();
        string key = "Health" + hitAreaIndex;
        float health = zdo.GetFloat(key, m_health);
        if (health <= 0f) return;
        health -= hit.GetTotalDamage();
        zdo.Set(key, health);
        if (health > 0f) return;
        foreach (GameObject drop in m_dropItems.GetDropList()) Object.Instantiate(drop, area.position + Vector3.up, Quaternion.identity);
        area.gameObject.SetActive(false);
        foreach (Transform other in m_hitAreas) if (other && other.gameObject.activeSelf) return;
        Object.Destroy(gameObject);
    }
}

public class MineRock5 : MonoBehaviour
{
    public class HitArea
    {
        public Transform m_collider;
        public float m_health;
    }

    public string m_name = "";
    public float m_health = 2f;
    public ZNetView m_nview;
    // What each broken area drops by the rock.
    public DropTable m_dropItems = new DropTable();
    private List<HitArea> m_hitAreas;

    // As the game's prefab wakes: hits arrive as the object's "Damage" network call (hit, area index).
    private void Awake() { m_nview = GetComponent<ZNetView>(); if (m_nview && m_nview.GetZDO() != null) m_nview.Register<HitData, int>("Damage", (sender, hit, area) => DamageArea(area, hit)); }

    /// <summary>One area per child of the rock, each starting at m_health.</summary>
    public HitArea GetHitArea(int index)
    {
        if (m_hitAreas == null)
        {
            m_hitAreas = new List<HitArea>();
            for (int i = 0; i < transform.childCount; i++) m_hitAreas.Add(new HitArea { m_collider = transform.GetChild(i), m_health = m_health });
        }
        return index >= 0 && index < m_hitAreas.Count ? m_hitAreas[index] : null;
    }

    // The game reloads the areas' health from the ZDO another client may have changed; here the
    // areas themselves hold it.
    public void LoadHealth() { }

    /// <summary>Damages one area (a broken one drops the rock's DropTable); false when the area is missing or already broken.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool DamageArea(int hitAreaIndex, HitData hit)
    {
        HitArea area = GetHitArea(hitAreaIndex);
        if (area == null) return false;
        LoadHealth();
        if (area.m_health <= 0f) return false;
        area.m_health -= hit.GetTotalDamage();
        if (area.m_health <= 0f)
        {
            foreach (GameObject drop in m_dropItems.GetDropList()) Object.Instantiate(drop, transform.position + Vector3.up, Quaternion.identity);
            if (area.m_collider) area.m_collider.gameObject.SetActive(false);
            if (m_hitAreas.TrueForAll(a => a.m_health <= 0f)) Object.Destroy(gameObject);
        }
        return true;
    }
}

public class Pickable : MonoBehaviour
{
    public GameObject m_itemPrefab;
    public string m_overrideName = "";
    public bool m_picked;
    public ZNetView m_nview;

    // As the game's prefab wakes: a pick arrives as the object's "RPC_Pick" network call (bonus).
    private void Awake() { m_nview = GetComponent<ZNetView>(); if (m_nview && m_nview.GetZDO() != null) m_nview.Register<int>("RPC_Pick", RPC_Pick); }

    /// <summary>Drops the item next to the plant and marks it picked.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_Pick(long sender, int bonus)
    {
        if (m_picked) return;
        if (m_itemPrefab) Object.Instantiate(m_itemPrefab, transform.position + Vector3.up * 0.2f, Quaternion.identity);
        m_picked = true;
    }
}

public class Fish : MonoBehaviour
{
    public GameObject m_pickupItem;
    public ZNetView m_nview;

    // As the game's prefab wakes: a pickup arrives as the object's "RPC_Pickup" network call.
    private void Awake() { m_nview = GetComponent<ZNetView>(); if (m_nview && m_nview.GetZDO() != null) m_nview.Register("RPC_Pickup", RPC_Pickup); }

    /// <summary>Gives the local player the fish's item, then removes the fish.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_Pickup(long uid)
    {
        Player player = Player.m_localPlayer;
        ItemDrop drop = m_pickupItem ? m_pickupItem.GetComponent<ItemDrop>() : null;
        if (!player || !drop) return;
        ItemDrop.ItemData item = drop.m_itemData.Clone();
        item.m_dropPrefab = m_pickupItem;
        if (player.GetInventory().AddItem(item)) Object.Destroy(gameObject);
    }
}

public class FishingFloat : MonoBehaviour
{
    private Fish m_catch;
    private Character m_owner;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Catch(Fish fish, Character owner)
    {
        m_catch = fish;
        m_owner = owner;
    }
}

public class ShipControlls : MonoBehaviour
{
    public ZNetView m_nview;

    /// <summary>The player id at the helm, stored in the ship's ZDO under "user" (0 when nobody).</summary>
    public long GetUser() => m_nview && m_nview.IsValid() ? m_nview.GetZDO().GetLong(ZDOVars.s_user, 0L) : 0L;

    public bool HaveValidUser() => GetUser() != 0L;
}

public class Ship : MonoBehaviour
{
    public ShipControlls m_shipControlls;
    public float m_sailForceFactor = 0.1f;
    public float m_backwardForce = 0.5f;

    // Ship physics are not simulated here.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void CustomFixedUpdate(float fixedDeltaTime) { }

    /// <summary>The sail pushes along the ship's heading, scaled by sail size and trim.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private Vector3 GetSailForce(float sailSize, float dt) => transform.forward * (GetWindAngleFactor() * m_sailForceFactor * sailSize);

    // No wind here: every sail reads as half trimmed.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetWindAngleFactor() => 0.5f;
}

public static class Utils
{
    /// <summary>The prefab name of an instance name: everything before the first '(' or space.</summary>
    public static string GetPrefabName(string name)
    {
        int cut = name.IndexOfAny(new[] { '(', ' ' });
        return cut >= 0 ? name.Substring(0, cut) : name;
    }

    /// <summary>The first descendant (depth first, inactive ones too) with the name, or null.</summary>
    public static Transform FindChild(Transform aParent, string aName)
    {
        for (int i = 0; i < aParent.childCount; i++)
        {
            Transform child = aParent.GetChild(i);
            if (child.name == aName) return child;
            Transform found = FindChild(child, aName);
            if (found) return found;
        }
        return null;
    }

    public static Camera GetMainCamera() => GameCamera.instance ? GameCamera.instance.m_camera : null;

    // Nothing is drawn on a screen here, so there is no edge to keep the rectangle inside.
    public static void ClampUIToScreen(RectTransform transform) { }
}

/// <summary>The game's string hash, the same in every process (ZDO keys and RPC names are hashed with it).</summary>
public static class StringExtensionMethods
{
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            int a = 5381, b = a;
            for (int i = 0; i < str.Length && str[i] != '\0'; i += 2)
            {
                a = ((a << 5) + a) ^ str[i];
                if (i == str.Length - 1 || str[i + 1] == '\0') break;
                b = ((b << 5) + b) ^ str[i + 1];
            }
            return a + b * 1566083941;
        }
    }
}
