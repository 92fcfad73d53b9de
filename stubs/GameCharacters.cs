// Stand-in for the game's characters and combat classes (global namespace of the game assembly).
// Only the members the mod reads, writes, calls or patches; no game logic is rebuilt beyond that.
// The host builds characters as the game's prefabs are built: a GameObject with a ZNetView first
// (so Awake finds it), then the Character/Humanoid/Player (and Skills, BaseAI, CharacterDrop,
// Tameable, VisEquipment as needed). Characters list themselves in Character.s_characters and
// players in Player.s_players while alive; Player.m_localPlayer is set by the host.
// Damage flows as in the game: Damage -> ZNetView RPC "RPC_Damage" -> RPC_Damage (block, then
// ApplyDamage, stagger, pushback) -> ApplyDamage (health) -> OnDeath (drops) when health runs out.
// A dead creature is only marked dead here (IsDead); removing it is left to the host.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// Characters, humanoids and players keep their health, stamina, equipment, recipes and status
/// effects as plain fields, which the host sets and reads directly while Unity's Update counts down
/// the stagger, death and cooldown timers. Health reads as the maximum until SetHealth first runs,
/// and each change is clamped between zero and GetMaxHealth, which falls back to m_health until
/// SetMaxHealth is called. Humanoid fills equipment slots by item type, unequipping whatever held a
/// slot first. Player adds the static player queries, build requirement checks, piece placement and
/// item consumption on top of its inventory. Each character's SEMan clones status-effect assets for
/// that character, keeps one per name hash and drops an effect once its time passes a positive ttl,
/// while CharacterDrop rolls and spawns loot when Character.OnDeath reaches it.
/// </summary>
public class Character : MonoBehaviour
{
    public static readonly List<Character> s_characters = new List<Character>();
    public ZNetView m_nview;
    public SEMan m_seman;
    public Rigidbody m_body;
    public string m_name = "";
    public bool m_boss;
    public bool m_tamed;
    public int m_level = 1;
    // Base (maximum) health until SetMaxHealth is called, as on the game's creature prefabs.
    public float m_health = 10f;
    public float m_jumpForce = 10f;
    public float m_jumpStaminaUsage = 10f;
    // Stagger when the damage gathered reaches this share of max health (0: never).
    public float m_staggerDamageFactor;
    // Plain state the game reads from physics and animation; the host sets it.
    public bool m_groundContact = true;
    public bool m_swimming;
    public bool m_blocking;
    public float m_staggerTimer;
    public Vector3 m_pushForce;
    protected float m_maxHealth = -1f;
    protected float m_currentHealth;
    protected bool m_healthSet;
    protected float m_staggerDamage;
    protected bool m_dead;

    protected virtual void Awake()
    {
        s_characters.Add(this);
        m_nview = GetComponent<ZNetView>();
        m_body = GetComponent<Rigidbody>();
        m_seman = new SEMan(this, m_nview);
        if (m_nview && m_nview.GetZDO() != null) m_nview.Register<HitData>("RPC_Damage", RPC_Damage);
    }

    protected virtual void OnDestroy() => s_characters.Remove(this);

    public virtual void Update()
    {
        float dt = Time.deltaTime;
        m_seman.Update(dt);
        if (m_staggerTimer > 0f) m_staggerTimer = Math.Max(0f, m_staggerTimer - dt);
        m_pushForce = Vector3.zero;
    }

    public static void GetCharactersInRange(Vector3 point, float radius, List<Character> characters)
    {
        foreach (Character character in s_characters)
            if (character && Vector3.Distance(character.transform.position, point) < radius) characters.Add(character);
    }

    public ZDOID GetZDOID() => m_nview && m_nview.IsValid() ? m_nview.GetZDO().m_uid : ZDOID.None;
    public Vector3 GetCenterPoint() => transform.position;
    public BaseAI GetBaseAI() => GetComponent<BaseAI>();
    public SEMan GetSEMan() => m_seman;
    public virtual bool IsPlayer() => false;
    public bool IsBoss() => m_boss;
    public bool IsTamed() => m_tamed;
    public virtual bool IsDead() => m_dead;
    public int GetLevel() => m_level;
    public void SetLevel(int level) { if (level >= 1) m_level = level; }
    public bool IsOnGround() => m_groundContact;
    public bool IsSwimming() => m_swimming;
    public bool IsStaggering() => m_staggerTimer > 0f;
    public bool IsKnockedBack() => m_pushForce != Vector3.zero;
    public virtual bool InAttack() => false;
    public virtual bool InDodge() => false;
    public virtual bool IsEncumbered() => false;
    public virtual bool HaveStamina(float amount = 0f) => true;
    public virtual void UseStamina(float stamina) { }
    public virtual void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null, bool insertFirst = false) { }

    public float GetHealth() => m_healthSet ? m_currentHealth : GetMaxHealth();
    public float GetMaxHealth() => m_maxHealth >= 0f ? m_maxHealth : m_health;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetHealth(float health)
    {
        m_currentHealth = Math.Max(0f, Math.Min(health, GetMaxHealth()));
        m_healthSet = true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetMaxHealth(float health)
    {
        m_maxHealth = health;
        if (GetHealth() > health) SetHealth(health);
    }

    public void Heal(float hp, bool showText = true)
    {
        if (hp <= 0f || IsDead()) return;
        SetHealth(Math.Min(GetHealth() + hp, GetMaxHealth()));
    }

    // Sends the hit to the owner of this character's network object, as the game does.
    public void Damage(HitData hit)
    {
        if (m_nview && m_nview.IsValid()) m_nview.InvokeRPC("RPC_Damage", hit);
        else RPC_Damage(0L, hit);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Damage(long sender, HitData hit)
    {
        if (hit == null || IsDead() || m_nview && m_nview.IsValid() && !m_nview.IsOwner()) return;
        Character attacker = hit.GetAttacker();
        bool blocked = hit.m_blockable && m_blocking && BlockAttack(hit, attacker);
        if (blocked && hit.GetTotalDamage() <= 0f) return;
        ApplyDamage(hit, true, true);
        if (!blocked) AddStaggerDamage(hit.GetTotalDamage() * hit.m_staggerMultiplier, hit.m_dir, hit);
        ApplyPushback(hit.m_dir, hit.m_pushForce);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ApplyDamage(HitData hit, bool showDamageText, bool triggerEffects)
    {
        if (IsDead()) return;
        float damage = hit.GetTotalDamage();
        if (IsPlayer()) damage *= Game.m_localDamgeTakenRate;
        if (damage <= 0f) return;
        SetHealth(GetHealth() - damage);
        if (GetHealth() <= 0f) OnDeath();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void OnDeath()
    {
        m_dead = true;
        CharacterDrop drop = GetComponent<CharacterDrop>();
        if (drop) drop.OnDeath();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected virtual bool BlockAttack(HitData hit, Character attacker) => false;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool AddStaggerDamage(float damage, Vector3 forceDirection, HitData hit)
    {
        if (m_staggerDamageFactor <= 0f || damage <= 0f) return false;
        m_staggerDamage += damage;
        if (m_staggerDamage < GetMaxHealth() * m_staggerDamageFactor) return false;
        m_staggerDamage = 0f;
        m_staggerTimer = 1f;
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void ApplyPushback(Vector3 dir, float pushForce)
    {
        if (pushForce == 0f) return;
        m_pushForce = dir * pushForce;
        if (m_body) m_body.linearVelocity += m_pushForce;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected virtual void Jump(bool force = false)
    {
        if (!force && (!IsOnGround() || !HaveStamina(m_jumpStaminaUsage))) return;
        UseStamina(m_jumpStaminaUsage);
        Vector3 velocity = m_body ? m_body.linearVelocity : Vector3.zero;
        velocity.y = m_jumpForce;
        ForceJump(velocity);
    }

    public void ForceJump(Vector3 vel, bool effects = true)
    {
        m_groundContact = false;
        if (m_body) m_body.linearVelocity = vel;
    }

    // Slope (in degrees) a character can stand on before it slides.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetSlideAngle() => 38f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual float GetRandomSkillFactor(Skills.SkillType skill) => 1f;
}

public class Humanoid : Character
{
    public ItemDrop.ItemData m_rightItem, m_leftItem, m_chestItem, m_legItem, m_helmetItem, m_shoulderItem, m_utilityItem, m_ammoItem;
    public ItemDrop.ItemData m_hiddenLeftItem, m_hiddenRightItem;
    public ItemDrop m_unarmedWeapon;
    public Attack m_currentAttack;
    public float m_blockTimer = 9999f;
    // Seconds the current bow draw has lasted; a full draw takes one second here.
    public float m_attackDrawTime;
    protected Inventory m_inventory;

    protected override void Awake()
    {
        base.Awake();
        m_inventory = new Inventory("Inventory", null, 8, 4);
    }

    public Inventory GetInventory() => m_inventory;
    public override bool InAttack() => m_currentAttack != null;
    public ItemDrop.ItemData GetAmmoItem() => m_ammoItem;
    public ItemDrop.ItemData GetCurrentBlocker() => m_leftItem ?? GetCurrentWeapon();

    public ItemDrop.ItemData GetCurrentWeapon()
    {
        if (m_rightItem != null) return m_rightItem;
        if (m_leftItem != null && m_leftItem.m_shared.m_itemType is ItemDrop.ItemData.ItemType.Bow or ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft)
            return m_leftItem;
        return m_unarmedWeapon ? m_unarmedWeapon.m_itemData : null;
    }

    public bool IsItemEquiped(ItemDrop.ItemData item) =>
        item != null && (m_rightItem == item || m_leftItem == item || m_chestItem == item || m_legItem == item ||
                         m_helmetItem == item || m_shoulderItem == item || m_utilityItem == item || m_ammoItem == item);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null || IsItemEquiped(item)) return item != null;
        switch (item.m_shared.m_itemType)
        {
            case ItemDrop.ItemData.ItemType.OneHandedWeapon:
            case ItemDrop.ItemData.ItemType.Torch:
            case ItemDrop.ItemData.ItemType.Tool:
                UnequipItem(m_rightItem, false);
                m_rightItem = item;
                break;
            case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
                UnequipItem(m_rightItem, false);
                UnequipItem(m_leftItem, false);
                m_rightItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Bow:
            case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
                UnequipItem(m_rightItem, false);
                UnequipItem(m_leftItem, false);
                m_leftItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Shield:
                UnequipItem(m_leftItem, false);
                m_leftItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Helmet: UnequipItem(m_helmetItem, false); m_helmetItem = item; break;
            case ItemDrop.ItemData.ItemType.Chest: UnequipItem(m_chestItem, false); m_chestItem = item; break;
            case ItemDrop.ItemData.ItemType.Legs: UnequipItem(m_legItem, false); m_legItem = item; break;
            case ItemDrop.ItemData.ItemType.Shoulder: UnequipItem(m_shoulderItem, false); m_shoulderItem = item; break;
            case ItemDrop.ItemData.ItemType.Utility: UnequipItem(m_utilityItem, false); m_utilityItem = item; break;
            case ItemDrop.ItemData.ItemType.Ammo: UnequipItem(m_ammoItem, false); m_ammoItem = item; break;
            default: return false;
        }
        item.m_equipped = true;
        SetupEquipment();
        return true;
    }

    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null) return;
        if (m_hiddenLeftItem == item) m_hiddenLeftItem = null;
        if (m_hiddenRightItem == item) m_hiddenRightItem = null;
        if (!IsItemEquiped(item)) return;
        if (m_rightItem == item) m_rightItem = null;
        if (m_leftItem == item) m_leftItem = null;
        if (m_chestItem == item) m_chestItem = null;
        if (m_legItem == item) m_legItem = null;
        if (m_helmetItem == item) m_helmetItem = null;
        if (m_shoulderItem == item) m_shoulderItem = null;
        if (m_utilityItem == item) m_utilityItem = null;
        if (m_ammoItem == item) m_ammoItem = null;
        item.m_equipped = false;
        SetupEquipment();
    }

    // The game rebuilds the visible equipment here; the stand-in has nothing to draw.
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected virtual void SetupEquipment() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShowHandItems(bool onlyRightHand = false, bool animation = true)
    {
        ItemDrop.ItemData left = onlyRightHand ? null : m_hiddenLeftItem, right = m_hiddenRightItem;
        if (left == null && right == null) return;
        if (!onlyRightHand) m_hiddenLeftItem = null;
        m_hiddenRightItem = null;
        if (left != null) EquipItem(left);
        if (right != null) EquipItem(right);
        SetupEquipment();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HideHandItems(bool onlyRightHand = false, bool animation = true)
    {
        ItemDrop.ItemData left = onlyRightHand ? null : m_leftItem, right = m_rightItem;
        if (left == null && right == null) return false;
        UnequipItem(left, false);
        UnequipItem(right, false);
        if (left != null) m_hiddenLeftItem = left;
        if (right != null) m_hiddenRightItem = right;
        SetupEquipment();
        return true;
    }

    // A block with a blocker absorbs the hit unless the guard breaks (the blocker staggers).
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override bool BlockAttack(HitData hit, Character attacker)
    {
        if (GetCurrentBlocker() == null) return false;
        if (!AddStaggerDamage(hit.GetTotalDamage(), hit.m_dir, hit)) hit.ApplyModifier(0f);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetAttackDrawPercentage() => m_attackDrawTime > 0f ? Math.Min(1f, m_attackDrawTime) : 0f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool DropItem(Inventory inventory, ItemDrop.ItemData item, int amount)
    {
        if (inventory == null || item == null || amount == 0) return false;
        if (amount < 0 || amount > item.m_stack) amount = item.m_stack;
        if (amount == item.m_stack) UnequipItem(item, false);
        // The game also spawns the dropped stack in the world; the stand-in only takes it out.
        return inventory.RemoveItem(item, amount);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DrainEquipedItemDurability(ItemDrop.ItemData item, float dt)
    {
        item.m_durability -= item.m_shared.m_durabilityDrain * dt * Game.m_durabilityRate;
        if (item.m_durability > 0f) return;
        item.m_durability = 0f;
        UnequipItem(item, false);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Pickup(GameObject go, bool autoequip = true, bool autoPickupDelay = true)
    {
        ItemDrop drop = go ? go.GetComponent<ItemDrop>() : null;
        if (!drop || !m_inventory.AddItem(drop.m_itemData)) return false;
        Destroy(go);
        return true;
    }
}

public class Player : Humanoid
{
    public enum RequirementMode { CanBuild, IsKnown, CanAlmostBuild }
    public static Player m_localPlayer;
    public static readonly List<Player> s_players = new List<Player>();
    public Dictionary<string, string> m_customData = new Dictionary<string, string>();
    public HashSet<string> m_knownRecipes = new HashSet<string>();
    public HashSet<string> m_knownMaterial = new HashSet<string>();
    public float m_baseHP = 25f;
    public float m_baseStamina = 75f;
    public float m_stamina = 75f;
    public float m_maxStamina = 75f;
    public float m_eitr;
    public float m_maxEitr;
    public float m_adrenaline;
    public float m_maxCarryWeight = 300f;
    public float m_foodUpdateTimer;
    public float m_guardianPowerCooldown;
    public StatusEffect m_guardianSE;
    public float m_timeSinceDeath = 999999f;
    public float m_hardDeathCooldown = 600f;
    public bool m_noPlacementCost;
    public bool m_inDodge;
    public CraftingStation m_currentStation;
    // The piece chosen on the build menu (the game keeps it in the build tool's piece table).
    public Piece m_selectedPiece;
    // Messages shown to this player, oldest first, for the host to read.
    public readonly List<string> m_messages = new List<string>();

    protected override void Awake()
    {
        base.Awake();
        s_players.Add(this);
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        s_players.Remove(this);
        if (m_localPlayer == this) m_localPlayer = null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Update()
    {
        base.Update();
        float dt = Time.deltaTime;
        m_timeSinceDeath += dt;
        if (m_guardianPowerCooldown > 0f) m_guardianPowerCooldown = Math.Max(0f, m_guardianPowerCooldown - dt);
    }

    public static List<Player> GetAllPlayers() => s_players;
    public static Player GetPlayer(long playerID) => s_players.Find(player => player && player.GetPlayerID() == playerID);

    public static Player GetClosestPlayer(Vector3 point, float maxRange)
    {
        Player closest = null;
        float best = maxRange;
        foreach (Player player in s_players)
        {
            if (!player) continue;
            float distance = Vector3.Distance(player.transform.position, point);
            if (distance < best) { best = distance; closest = player; }
        }
        return closest;
    }

    public static void GetPlayersInRange(Vector3 point, float range, List<Player> players)
    {
        foreach (Player player in s_players)
            if (player && Vector3.Distance(player.transform.position, point) < range) players.Add(player);
    }

    public static int GetPlayersInRangeXZ(Vector3 point, float range)
    {
        int count = 0;
        foreach (Player player in s_players)
        {
            if (!player) continue;
            float x = player.transform.position.x - point.x, z = player.transform.position.z - point.z;
            if (x * x + z * z < range * range) count++;
        }
        return count;
    }

    public override bool IsPlayer() => true;
    public override bool InDodge() => m_inDodge;
    public override bool IsEncumbered() => m_inventory.GetTotalWeight() > m_maxCarryWeight;
    public override bool HaveStamina(float amount = 0f) => m_stamina > amount;
    public override void UseStamina(float stamina) => m_stamina = Math.Max(0f, m_stamina - stamina);
    public void AddEitr(float v) => m_eitr = Math.Min(m_maxEitr, m_eitr + v);
    public long GetPlayerID() => m_nview && m_nview.IsValid() ? m_nview.GetZDO().GetLong(ZDOVars.s_playerID, 0L) : 0L;
    public string GetPlayerName() => m_nview && m_nview.IsValid() ? m_nview.GetZDO().GetString(ZDOVars.s_playerName, "...") : "...";
    public bool HardDeath() => m_timeSinceDeath > m_hardDeathCooldown;
    public bool NoCostCheat() => m_noPlacementCost;
    public bool IsRecipeKnown(string name) => m_knownRecipes.Contains(name);
    public bool IsMaterialKnown(string name) => m_knownMaterial.Contains(name);
    public CraftingStation GetCurrentCraftingStation() => m_currentStation;
    public Piece GetSelectedPiece() => m_selectedPiece;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null, bool insertFirst = false)
    {
        m_messages.Add(msg);
        if (this == m_localPlayer && MessageHud.instance) MessageHud.instance.ShowMessage(type, msg, amount, icon, insertFirst);
    }

    // Reads what the stand-in keeps of a saved character: a count, then that many key/value
    // strings of custom data.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Load(ZPackage pkg)
    {
        m_customData.Clear();
        int count = pkg.ReadInt();
        for (int i = 0; i < count; i++)
        {
            string key = pkg.ReadString();
            m_customData[key] = pkg.ReadString();
        }
    }

    // Spawn effects and the arrival message are not simulated.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnSpawned(bool spawnValley) { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnDeath()
    {
        m_dead = true;
        m_timeSinceDeath = 0f;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool ToggleEquipped(ItemDrop.ItemData item)
    {
        if (item == null || !item.IsEquipable()) return false;
        if (IsItemEquiped(item)) UnequipItem(item);
        else EquipItem(item);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GetAvailableRecipes(ref List<Recipe> available)
    {
        if (!ObjectDB.instance) return;
        foreach (Recipe recipe in ObjectDB.instance.m_recipes)
            if (recipe && recipe.m_enabled && recipe.m_item &&
                (m_noPlacementCost || m_knownRecipes.Contains(recipe.m_item.m_itemData.m_shared.m_name)))
                available.Add(recipe);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HaveRequirements(Piece piece, RequirementMode mode)
    {
        if (piece == null) return false;
        if (mode == RequirementMode.IsKnown) return m_noPlacementCost || m_knownRecipes.Contains(piece.m_name);
        if (m_noPlacementCost) return true;
        foreach (Piece.Requirement requirement in piece.m_resources)
        {
            if (!requirement.m_resItem || requirement.m_amount <= 0) continue;
            int have = m_inventory.CountItems(requirement.m_resItem.m_itemData.m_shared.m_name);
            if (mode == RequirementMode.CanAlmostBuild ? have <= 0 : have < requirement.m_amount) return false;
        }
        return true;
    }

    public void ConsumeResources(Piece.Requirement[] requirements, int qualityLevel, int itemQuality = -1, int multiplier = 1)
    {
        foreach (Piece.Requirement requirement in requirements)
        {
            if (!requirement.m_resItem) continue;
            int amount = requirement.GetAmount(qualityLevel) * multiplier;
            if (amount > 0) m_inventory.RemoveItem(requirement.m_resItem.m_itemData.m_shared.m_name, amount, itemQuality);
        }
    }

    // With input taken, the selected piece is placed at the player's feet, or the missing
    // requirement is reported, as the game does on a build click.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdatePlacement(bool takeInput, float dt)
    {
        Piece piece = GetSelectedPiece();
        if (!takeInput || !piece) return;
        if (!HaveRequirements(piece, RequirementMode.CanBuild))
        {
            Message(MessageHud.MessageType.Center, "$msg_missingrequirement");
            return;
        }
        PlacePiece(piece, transform.position, transform.rotation, true, m_noPlacementCost);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool PlacePiece(Piece piece, Vector3 pos, Quaternion rot, bool doAttack, bool cheated)
    {
        GameObject placed = Instantiate(piece.gameObject, pos, rot);
        Piece component = placed.GetComponent<Piece>();
        if (component) component.SetCreator(GetPlayerID());
        if (!cheated) ConsumeResources(piece.m_resources, 0);
        return true;
    }

    // Food is not simulated: the totals are the character's base values.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GetTotalFoodValue(out float hp, out float stamina, out float eitr)
    {
        hp = m_baseHP;
        stamina = m_baseStamina;
        eitr = 0f;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateFood(float dt, bool forceUpdate)
    {
        m_foodUpdateTimer += dt;
        if (m_foodUpdateTimer < 1f && !forceUpdate) return;
        m_foodUpdateTimer -= 1f;
        GetTotalFoodValue(out float hp, out float stamina, out float eitr);
        SetMaxHealth(hp);
        m_maxStamina = stamina;
        m_maxEitr = eitr;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CanConsumeItem(ItemDrop.ItemData item, bool checkWorldLevel = false)
    {
        if (item == null || item.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Consumable) return false;
        StatusEffect effect = item.m_shared.m_consumeStatusEffect;
        if (effect && m_seman.HaveStatusEffect(effect.NameHash()))
        {
            Message(MessageHud.MessageType.Center, "$msg_cantconsume");
            return false;
        }
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool ConsumeItem(Inventory inventory, ItemDrop.ItemData item, bool checkWorldLevel = false)
    {
        if (!CanConsumeItem(item, checkWorldLevel)) return false;
        StatusEffect effect = item.m_shared.m_consumeStatusEffect;
        if (effect) m_seman.AddStatusEffect(effect, true);
        inventory.RemoveItem(item, 1);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddAdrenaline(float v) => m_adrenaline = Math.Max(0f, m_adrenaline + v);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool ActivateGuardianPower()
    {
        if (m_guardianPowerCooldown > 0f || !m_guardianSE) return false;
        m_seman.AddStatusEffect(m_guardianSE, true);
        m_guardianPowerCooldown = m_guardianSE.m_cooldown;
        return true;
    }
}

public class HitData
{
    public enum HitType { Undefined, Burning = 5, Poisoned = 7 }
    public struct DamageTypes
    {
        public float m_damage, m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison, m_spirit;
        public float GetTotalDamage() => m_damage + m_blunt + m_slash + m_pierce + m_chop + m_pickaxe + m_fire + m_frost + m_lightning + m_poison + m_spirit;
        public void Modify(float multiplier)
        {
            m_damage *= multiplier; m_blunt *= multiplier; m_slash *= multiplier; m_pierce *= multiplier;
            m_chop *= multiplier; m_pickaxe *= multiplier; m_fire *= multiplier; m_frost *= multiplier;
            m_lightning *= multiplier; m_poison *= multiplier; m_spirit *= multiplier;
        }
    }
    public DamageTypes m_damage;
    public Vector3 m_point;
    public Vector3 m_dir;
    public ZDOID m_attacker;
    public Collider m_hitCollider;
    public Skills.SkillType m_skill;
    public HitType m_hitType;
    public short m_weakSpot = -1;
    public bool m_ranged;
    public bool m_blockable;
    public float m_pushForce;
    public float m_backstabBonus = 1f;
    public float m_staggerMultiplier = 1f;

    public float GetTotalDamage() => m_damage.GetTotalDamage();
    public void ApplyModifier(float multiplier) => m_damage.Modify(multiplier);
    public HitData Clone() => (HitData)MemberwiseClone();
    public bool HaveAttacker() => !m_attacker.IsNone();

    // The live character whose network object has the attacker's id.
    public Character GetAttacker()
    {
        if (m_attacker.IsNone()) return null;
        foreach (Character character in Character.s_characters)
            if (character && character.GetZDOID() == m_attacker) return character;
        return null;
    }
}

public class Attack
{
    public Humanoid m_character;
    public ItemDrop.ItemData m_weapon;
    public ItemDrop.ItemData m_ammoItem;
    public float m_attackStamina = 20f;
    public float m_attackEitr;
    public float m_attackHealth;
    public bool m_requiresReload;
    public bool m_consumeItem;
    public int m_projectileBursts = 1;
    public int m_projectileBurstsFired;
    public bool m_projectileAttackStarted;
    public float m_projectileFireTimer = -1f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetAttackStamina() => m_attackStamina;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetAttackEitr(Character character, ItemDrop.ItemData weapon) => m_attackEitr;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetAttackHealth() => m_attackHealth;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool HaveAmmo(Humanoid character, ItemDrop.ItemData weapon)
    {
        if (string.IsNullOrEmpty(weapon.m_shared.m_ammoType)) return true;
        ItemDrop.ItemData ammo = character.GetAmmoItem();
        if (ammo != null && (!character.GetInventory().ContainsItem(ammo) || ammo.m_shared.m_ammoType != weapon.m_shared.m_ammoType))
            ammo = null;
        return ammo != null || character.GetInventory().GetAmmoItem(weapon.m_shared.m_ammoType) != null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool UseAmmo(out ItemDrop.ItemData ammoItem)
    {
        m_ammoItem = null;
        ammoItem = null;
        if (string.IsNullOrEmpty(m_weapon.m_shared.m_ammoType)) return true;
        Inventory inventory = m_character.GetInventory();
        ammoItem = m_character.GetAmmoItem();
        if (ammoItem != null && (!inventory.ContainsItem(ammoItem) || ammoItem.m_shared.m_ammoType != m_weapon.m_shared.m_ammoType))
            ammoItem = null;
        if (ammoItem == null) ammoItem = inventory.GetAmmoItem(m_weapon.m_shared.m_ammoType);
        if (ammoItem == null) return false;
        inventory.RemoveItem(ammoItem, 1);
        m_ammoItem = ammoItem;
        return true;
    }

    // Takes the ammo; a multi-burst attack then starts its burst sequence (no projectile objects
    // are spawned by the stand-in).
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ProjectileAttackTriggered()
    {
        if (!UseAmmo(out m_ammoItem)) return;
        if (m_projectileBursts <= 1) return;
        m_projectileAttackStarted = true;
        m_projectileBurstsFired = 0;
        m_projectileFireTimer = 0f;
    }
}

public class Skills : MonoBehaviour
{
    // Numbers as in the game.
    public enum SkillType
    {
        None = 0, Swords = 1, Knives = 2, Clubs = 3, Polearms = 4, Spears = 5, Axes = 7, Bows = 8, ElementalMagic = 9,
        BloodMagic = 10, Unarmed = 11, Pickaxes = 12, WoodCutting = 13, Crossbows = 14, Fishing = 104
    }
    public class Skill { public float m_level; }
    public Player m_player;
    public Dictionary<SkillType, Skill> m_skillData = new Dictionary<SkillType, Skill>();

    private void Awake() => m_player = GetComponent<Player>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetSkillLevel(SkillType skillType) => m_skillData.TryGetValue(skillType, out Skill skill) ? skill.m_level : 0f;
}

public class StatusEffect : ScriptableObject
{
    public float m_ttl;
    public float m_time;
    public float m_cooldown;
    public string m_tooltip = "";
    public Character m_character;
    private int m_nameHash;

    public int NameHash()
    {
        if (m_nameHash == 0) m_nameHash = name.GetStableHashCode();
        return m_nameHash;
    }

    // A copy of the asset for one character, as the game makes.
    internal StatusEffect Clone()
    {
        NameHash();
        return (StatusEffect)MemberwiseClone();
    }

    internal virtual void Setup(Character character)
    {
        m_character = character;
        m_time = 0f;
    }

    public virtual void UpdateStatusEffect(float dt) => m_time += dt;
    internal bool IsDone() => m_ttl > 0f && m_time > m_ttl;
}

public class SE_Stats : StatusEffect
{
    public float m_healthRegenMultiplier = 1f, m_staminaRegenMultiplier = 1f, m_eitrRegenMultiplier = 1f;
    public float m_attackStaminaUseModifier, m_dodgeStaminaUseModifier, m_blockStaminaUseModifier, m_runStaminaDrainModifier;
    public float m_jumpStaminaUseModifier, m_sneakStaminaUseModifier, m_swimStaminaUseModifier;
    public float m_timedBlockBonus, m_staggerModifier, m_addArmor, m_addMaxCarryWeight, m_speedModifier, m_swimSpeedModifier, m_fallDamageModifier;
}

// The game restarts the wet timer while the character stays in water or rain; nothing is wet here.
public class SE_Wet : StatusEffect
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void UpdateStatusEffect(float dt) => base.UpdateStatusEffect(dt);
}

public class SE_Rested : StatusEffect
{
    // Comfort starts at 1; shelter and comfort pieces around the player are not simulated.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static int CalculateComfortLevel(Player player) => 1;
}

public class SE_Poison : StatusEffect { public float m_damageLeft; }
public class SE_Burning : StatusEffect { public float m_fireDamageLeft; public float m_spiritDamageLeft; }

// The status effects on one character; Character.Update advances them and drops the expired ones.
public class SEMan
{
    public static readonly int s_statusEffectBurning = "Burning".GetStableHashCode();
    public static readonly int s_statusEffectPoison = "Poison".GetStableHashCode();
    public static readonly int s_statusEffectSpirit = "Spirit".GetStableHashCode();
    private readonly Character m_character;
    private readonly List<StatusEffect> m_statusEffects = new List<StatusEffect>();

    public SEMan(Character character, ZNetView nview) => m_character = character;

    public bool HaveStatusEffect(int nameHash) => GetStatusEffect(nameHash) != null;
    public StatusEffect GetStatusEffect(int nameHash) => m_statusEffects.Find(effect => effect.NameHash() == nameHash);

    public StatusEffect AddStatusEffect(int nameHash, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f)
    {
        StatusEffect asset = ObjectDB.instance ? ObjectDB.instance.m_StatusEffects.Find(effect => effect && effect.NameHash() == nameHash) : null;
        return asset ? AddStatusEffect(asset, resetTime, itemLevel, skillLevel) : null;
    }

    public StatusEffect AddStatusEffect(StatusEffect statusEffect, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f)
    {
        StatusEffect existing = GetStatusEffect(statusEffect.NameHash());
        if (existing)
        {
            if (resetTime) existing.m_time = 0f;
            return existing;
        }
        StatusEffect effect = statusEffect.Clone();
        effect.Setup(m_character);
        m_statusEffects.Add(effect);
        return effect;
    }

    public bool RemoveStatusEffect(int nameHash, bool quiet = false) => m_statusEffects.RemoveAll(effect => effect.NameHash() == nameHash) > 0;

    // No status effect of the stand-in changes jumps.
    public void ApplyStatusEffectJumpMods(ref Vector3 jump) { }

    internal void Update(float dt)
    {
        foreach (StatusEffect effect in m_statusEffects.ToArray()) effect.UpdateStatusEffect(dt);
        m_statusEffects.RemoveAll(effect => effect.IsDone());
    }
}

public class Tameable : MonoBehaviour
{
    public ZNetView m_nview;
    private void Awake() => m_nview = GetComponent<ZNetView>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Tame()
    {
        Character character = GetComponent<Character>();
        if (character && !character.IsTamed()) character.m_tamed = true;
    }
}

public class BaseAI : MonoBehaviour
{
    public Character m_character;
    public Vector3 m_spawnPoint;

    protected virtual void Awake()
    {
        m_character = GetComponent<Character>();
        m_spawnPoint = transform.position;
    }
}

public class MonsterAI : BaseAI
{
    // The game reads the creature's saved targets here; the stand-in has none.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start() { }
}

// Removes a summoned creature after a random timeout.
public class CharacterTimedDestruction : MonoBehaviour
{
    public float m_timeoutMin = 1f;
    public float m_timeoutMax = 1f;

    public void Trigger(float timeout) => Invoke(nameof(DestroyNow), timeout);

    private void DestroyNow() => Destroy(gameObject);
}

public class CharacterAnimEvent : MonoBehaviour
{
    public Character m_character;
    public Animator m_animator;
    public float m_pauseTimer;

    private void Awake()
    {
        m_character = GetComponentInParent<Character>();
        m_animator = GetComponent<Animator>();
    }

    private void Update() => CustomFixedUpdate(Time.deltaTime);

    // Counts down an animation pause and restores the animator speed when it ends.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CustomFixedUpdate(float fixedDeltaTime)
    {
        if (m_pauseTimer <= 0f) return;
        m_pauseTimer -= fixedDeltaTime;
        if (m_pauseTimer <= 0f && m_animator) m_animator.speed = 1f;
    }
}

public class CharacterDrop : MonoBehaviour
{
    public class Drop
    {
        public GameObject m_prefab;
        public int m_amountMin = 1;
        public int m_amountMax = 1;
        public float m_chance = 1f;
        public bool m_onePerPlayer;
        public bool m_levelMultiplier = true;
        public bool m_dontScale;
    }
    public List<Drop> m_drops = new List<Drop>();
    public bool m_dropsEnabled = true;
    public Character m_character;

    private void Awake() => m_character = GetComponent<Character>();

    // Rolls each drop: chance (times level when level-multiplied), amount in [min, max) (times
    // level), or one per player.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public List<KeyValuePair<GameObject, int>> GenerateDropList()
    {
        var drops = new List<KeyValuePair<GameObject, int>>();
        int level = m_character ? Math.Max(1, m_character.GetLevel()) : 1;
        foreach (Drop drop in m_drops)
        {
            if (!drop.m_prefab) continue;
            float chance = drop.m_levelMultiplier ? drop.m_chance * level : drop.m_chance;
            if (UnityEngine.Random.value > chance) continue;
            int amount = drop.m_onePerPlayer ? Player.s_players.Count
                : UnityEngine.Random.Range(drop.m_amountMin, Math.Max(drop.m_amountMin + 1, drop.m_amountMax));
            if (drop.m_levelMultiplier && !drop.m_onePerPlayer) amount *= level;
            if (amount > 0) drops.Add(new KeyValuePair<GameObject, int>(drop.m_prefab, amount));
        }
        return drops;
    }

    // Called by Character.OnDeath: spawns the rolled drops where the creature died.
    internal void OnDeath()
    {
        if (!m_dropsEnabled) return;
        foreach (KeyValuePair<GameObject, int> drop in GenerateDropList())
            for (int i = 0; i < drop.Value; i++) Instantiate(drop.Key, transform.position, Quaternion.identity);
    }
}

public class SpawnAbility : MonoBehaviour
{
    public Skills.SkillType m_copySkill;
    public Character m_owner;

    // The game hands the spawned creature's area effect its owner and speed; the stand-in's Aoe
    // only needs the owner.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SetupAoe(Character owner, Vector3 velocity, Aoe aoe)
    {
        if (aoe) aoe.m_owner = owner;
    }
}

public class Projectile : MonoBehaviour
{
    public Character m_owner;
    public ItemDrop.ItemData m_spawnItem;

    // The object hit through a collider: the character it belongs to, else the collider's object.
    public static GameObject FindHitObject(Collider collider)
    {
        if (!collider) return null;
        Character character = collider.GetComponentInParent<Character>();
        return character ? character.gameObject : collider.gameObject;
    }

    // The game spawns the projectile's hit prefab or drops the thrown item here; nothing to spawn.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SpawnOnHit(GameObject go, Collider collider) { }
}

public class Aoe : MonoBehaviour
{
    public bool m_hitFriendly = true;
    public HitData.DamageTypes m_damage;
    internal Character m_owner;

    // Sends the area's damage to the character behind the collider through its network object.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool OnHit(Collider collider, Vector3 hitPoint)
    {
        Character target = collider ? collider.GetComponentInParent<Character>() : null;
        if (!target || !target.m_nview || !target.m_nview.IsValid()) return false;
        var hit = new HitData { m_damage = m_damage, m_point = hitPoint, m_hitCollider = collider,
            m_attacker = m_owner ? m_owner.GetZDOID() : ZDOID.None };
        target.m_nview.InvokeRPC("RPC_Damage", hit);
        return true;
    }
}

public class VisEquipment : MonoBehaviour
{
    public ZNetView m_nview;
    public bool m_isPlayer;
    public bool m_isArmorStand;
    public GameObject m_rightItemInstance, m_leftItemInstance, m_rightBackItemInstance, m_leftBackItemInstance, m_helmetItemInstance;
    public List<GameObject> m_chestItemInstances, m_legItemInstances, m_shoulderItemInstances;

    private void Awake() => m_nview = GetComponent<ZNetView>();
    private void LateUpdate() => UpdateEquipmentVisuals();

    // The game swaps item models here from the network state; the stand-in draws nothing.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateEquipmentVisuals() { }
}

public enum VisSlot { HandLeft, HandRight, BackLeft, BackRight, Chest, Legs, Helmet, Shoulder }
