// Test helper: the game's objects as its prefabs build them, and the game's own calls on them.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using VikingsAscension;

/// <summary>The game's objects as its prefabs build them, and the game's own calls on them.</summary>
public static class ExperienceHost
{
    /// <summary>The local player's character id and name, as the game gives them.</summary>
    public static void Identify(Player player, string name, long id)
    {
        ZDO zdo = player.m_nview.GetZDO();
        if (zdo.GetLong(ZDOVars.s_playerID, 0L) == 0L) zdo.Set(ZDOVars.s_playerID, id);
        zdo.Set(ZDOVars.s_playerName, name);
    }

    /// <summary>
    /// The player spawns with a stored record at the level given, holding the exploration path from
    /// a root to the first node with the effect (combat tree first) (none when effect is null); returns the path.
    /// </summary>
    public static string Learn(Player player, string effect, int level)
    {
        var nodes = AscensionPlugin.Tree.Nodes.Any(n => n.Effects.ContainsKey(effect ?? "")) ? AscensionPlugin.Tree.Nodes : AscensionPlugin.Exploration.Nodes;
        var links = PassiveGraph.Adjacency(nodes);
        var from = nodes.Where(n => n.Root).ToDictionary(n => n.Id, n => (string)null);
        var queue = new Queue<string>(from.Keys);
        string target = effect == null ? null : nodes.First(n => n.Effects.ContainsKey(effect)).Id;
        while (target != null && queue.Count > 0 && !from.ContainsKey(target))
        {
            string id = queue.Dequeue();
            foreach (string next in links[id]) if (!from.ContainsKey(next)) { from[next] = id; queue.Enqueue(next); }
        }
        var path = new List<string>();
        for (string id = target; id != null; id = from[id]) path.Insert(0, id);
        player.m_customData[AscensionProgression.DataKey] = $"1|{AscensionPlugin.Thresholds[level - 1]}|{string.Join(",", path)}";
        player.OnSpawned(false);
        return string.Join(",", path);
    }

    /// <summary>One of the mod's consumables, as the network scene holds its prefab, in the local player's inventory.</summary>
    public static ItemDrop.ItemData Consumable(string prefab)
    {
        var item = ZNetScene.instance.GetPrefab(prefab).GetComponent<ItemDrop>().m_itemData.Clone();
        return Player.m_localPlayer.GetInventory().AddItem(item) ? item : null;
    }

    /// <summary>The world objects (creatures, resources, items, pieces, ships) alive now.</summary>
    public static HashSet<GameObject> Snapshot() => new(UnityEngine.Object.FindObjectsOfType<GameObject>(true).Where(g => !g.GetComponent<Player>() &&
        (g.GetComponent<Character>() || g.GetComponent<ItemDrop>() || g.GetComponent<TreeBase>() || g.GetComponent<TreeLog>() || g.GetComponent<MineRock>() ||
         g.GetComponent<Pickable>() || g.GetComponent<Fish>() || g.GetComponent<FishingFloat>() || g.GetComponent<Piece>() || g.GetComponent<Ship>())));

    /// <summary>Removes the world objects made since the snapshot, as the game unloads them.</summary>
    public static void Sweep(HashSet<GameObject> before)
    {
        foreach (GameObject made in Snapshot()) if (!before.Contains(made)) UnityEngine.Object.Destroy(made);
        EngineLoop.Step();
    }

    public static Character Creature(string prefab, Vector3 at, float health)
    {
        var body = new GameObject(prefab);
        body.transform.position = at;
        body.AddComponent<ZNetView>();
        var creature = body.AddComponent<Humanoid>();
        creature.m_name = prefab;
        creature.m_health = health;
        return creature;
    }

    /// <summary>A creature raised by the caster's blood magic spawn ability, with the game's destroy timer.</summary>
    public static Character Summon(Player caster, Vector3 at, float timeout)
    {
        var creature = Creature("Skeleton_Friendly", at, 100f);
        creature.m_tamed = true;
        var timer = creature.gameObject.AddComponent<CharacterTimedDestruction>();
        timer.m_timeoutMin = timer.m_timeoutMax = timeout;
        timer.Trigger(timeout);
        var ability = new GameObject("BloodMagic_Summon").AddComponent<SpawnAbility>();
        ability.m_copySkill = Skills.SkillType.BloodMagic;
        ability.m_owner = caster;
        typeof(SpawnAbility).GetMethod("SetupAoe", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!
            .Invoke(ability, new object[] { creature, Vector3.zero, null });
        return creature;
    }

    /// <summary>A creature a summoner mod raised for the owner, with its lifetime on the ZDO, once its AI has started.</summary>
    public static ZDO SummonerModCreature(Player owner, Vector3 at, float lifetime)
    {
        var creature = Creature("Skeleton_Friendly", at, 100f);
        ZDO zdo = creature.m_nview.GetZDO();
        zdo.Set("VS_OwnerSteamID", UserInfo.GetLocalUser().UserId.ToString());
        zdo.Set("VS_OwnerID", owner.GetPlayerID());
        zdo.Set("vs_decayLifetimeSec", lifetime);
        creature.gameObject.AddComponent<MonsterAI>();
        EngineLoop.Step();
        return zdo;
    }

    /// <summary>An attack with a weapon of the skill (an axe chops for 20), costing 20 health, stamina and eitr.</summary>
    public static Attack Attack(Humanoid character, string prefab, Skills.SkillType skill)
    {
        var weapon = Item(prefab, skill == Skills.SkillType.Axes ? ItemDrop.ItemData.ItemType.OneHandedWeapon : ItemDrop.ItemData.ItemType.TwoHandedWeapon);
        weapon.m_shared.m_skillType = skill;
        if (skill == Skills.SkillType.Axes) weapon.m_shared.m_damages.m_chop = 20f;
        return new Attack { m_character = character, m_weapon = weapon, m_attackHealth = 20f, m_attackStamina = 20f, m_attackEitr = 20f };
    }

    public static float FoodHealth(Player player)
    {
        player.GetTotalFoodValue(out float hp, out _, out _);
        return hp;
    }

    private static float _unexplored = 10000f;

    /// <summary>The map cells a reveal of the radius newly explores, at a place not explored before.</summary>
    public static int Reveal(float radius)
    {
        var explored = (HashSet<(int, int)>)typeof(Minimap).GetField("m_explored", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.GetValue(Minimap.instance)!;
        int before = explored.Count;
        Minimap.instance.Explore(new Vector3(_unexplored += 1000f, 0f, 0f), radius);
        return explored.Count - before;
    }

    /// <summary>The timer of a fresh wet status on the player after the seconds given.</summary>
    public static float Wet(Player player, float seconds)
    {
        var wet = ScriptableObject.CreateInstance<SE_Wet>();
        wet.m_character = player;
        wet.UpdateStatusEffect(seconds);
        return wet.m_time;
    }

    public static HitData Hit(Character attacker, Vector3 at, float slash = 0f, float chop = 0f, float pickaxe = 0f)
    {
        var hit = new HitData { m_attacker = attacker.GetZDOID(), m_point = at };
        hit.m_damage.m_slash = slash; hit.m_damage.m_chop = chop; hit.m_damage.m_pickaxe = pickaxe;
        return hit;
    }

    /// <summary>A hit sent to the creature's owner, as the game's attacks send it.</summary>
    public static void Hit(Character target, Character attacker, float slash) => target.Damage(Hit(attacker, target.transform.position, slash));

    public static T Thing<T>(string prefab, Vector3 at) where T : Component
    {
        var body = new GameObject(prefab);
        body.transform.position = at;
        body.AddComponent<ZNetView>();
        return body.AddComponent<T>();
    }

    public static void Chop(Component target, Character attacker, float chop) =>
        target.GetComponent<ZNetView>().InvokeRPC("RPC_Damage", Hit(attacker, target.transform.position, chop: chop));

    public static MineRock Rock(string prefab, Vector3 at)
    {
        var body = new GameObject(prefab);
        body.transform.position = at;
        new GameObject("area").transform.SetParent(body.transform, false);
        body.AddComponent<ZNetView>();
        var rock = body.AddComponent<MineRock>();
        rock.m_health = 50f;
        return rock;
    }

    public static void Mine(MineRock rock, Character attacker, int area, float pickaxe) =>
        rock.m_nview.InvokeRPC("Hit", Hit(attacker, rock.transform.position, pickaxe: pickaxe), area);

    /// <summary>A fish on the local player's hook, then picked up from the water.</summary>
    public static bool Fish(string prefab, Vector3 at, Player player)
    {
        var fish = Thing<Fish>(prefab, at);
        var drop = fish.gameObject.AddComponent<ItemDrop>();
        drop.m_itemData.m_shared.m_name = "$item_" + prefab.ToLowerInvariant();
        drop.m_itemData.m_shared.m_itemType = ItemDrop.ItemData.ItemType.Fish;
        fish.m_pickupItem = fish.gameObject;
        new GameObject("FishingFloat").AddComponent<FishingFloat>().Catch(fish, player);
        return player.Pickup(fish.gameObject);
    }

    public static Piece Piece(string prefab)
    {
        var body = new GameObject(prefab);
        body.AddComponent<ZNetView>();
        var piece = body.AddComponent<Piece>();
        piece.m_name = "$piece_" + prefab;
        return piece;
    }

    public static ItemDrop.ItemData Item(string prefab, ItemDrop.ItemData.ItemType type)
    {
        var body = new GameObject(prefab);
        var drop = body.AddComponent<ItemDrop>();
        drop.m_itemData.m_shared.m_name = "$item_" + prefab.ToLowerInvariant();
        drop.m_itemData.m_shared.m_description = prefab + " description";
        drop.m_itemData.m_shared.m_itemType = type;
        drop.m_itemData.m_dropPrefab = body;
        return drop.m_itemData;
    }

    /// <summary>
    /// A remote player's connection. It records what the server sends it, as sent: each message's
    /// key and words, and each apply request's mode and amount; an apply request is answered with the
    /// request's id and Level, the level this client reports.
    /// </summary>
    public sealed class Peer : IDisposable
    {
        public readonly ZNetPeer Net;
        public int Level = 1;
        public readonly List<string> Messages = new();
        public readonly List<string> Applied = new();

        public Peer(string name, long uid, string host)
        {
            Net = new ZNetPeer(new GameHost.Socket(host), false) { m_uid = uid, m_playerName = name };
            ZNet.instance.OnNewConnection(Net);
            Net.m_rpc.Register<ZPackage>("VAsc_Admin_Message", (rpc, package) =>
            {
                var words = new List<string> { package.ReadString() };
                for (int count = package.ReadInt(); count > 0; count--) words.Add(package.ReadString());
                Messages.Add(string.Join(" ", words));
            });
            Net.m_rpc.Register<ZPackage>("VAsc_Admin_Apply_2", (rpc, package) =>
            {
                string id = package.ReadString(), mode = package.ReadString();
                Applied.Add(mode + " " + package.ReadInt());
                var reply = new ZPackage(); reply.Write(id); reply.Write(Level);
                rpc.Invoke("VAsc_Admin_Result_2", reply);
            });
        }

        /// <summary>A console command as this client sends it to the server.</summary>
        public void Command(string mode, string name, int amount)
        {
            var package = new ZPackage(); package.Write(mode); package.Write(name); package.Write(amount);
            Net.m_rpc.Invoke("VAsc_Admin_Command", package);
        }

        public void Dispose() => ZNet.instance.Disconnect(Net);
    }
}
