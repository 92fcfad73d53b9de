// Test helper: the local player as the listen host in a world of its own, second members joining as
// simulated peers, and the guild window as the player sees it.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using VikingsAscension;

/// <summary>The guild window as the player sees it: its heading, its body texts and its buttons.</summary>
public static class GuildWindowHost
{
    private static T Field<T>(string name) => (T)typeof(AscensionGuildWindow).GetField(name,
        System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!.GetValue(null);

    public static string Heading => Field<TMPro.TMP_Text>("_heading")?.text ?? "";

    /// <summary>The first texts of the body, rich-text tags removed.</summary>
    public static string Text(int count) => string.Join(" / ", Field<RectTransform>("_body").GetComponentsInChildren<TMPro.TMP_Text>()
        .Where(t => t.gameObject.activeInHierarchy && t.text.Length > 0).Take(count)
        .Select(t => System.Text.RegularExpressions.Regex.Replace(t.text, "<[^>]+>", "").Replace("\n", " ")));

    /// <summary>Clicks the first shown button with that label.</summary>
    public static bool Click(string label)
    {
        GameObject root = Field<GameObject>("_root");
        AscensionButton button = root ? root.GetComponentsInChildren<AscensionButton>().FirstOrDefault(b => b.gameObject.activeInHierarchy && b.Label.text == label) : null;
        if (!button) return false;
        button.GetComponent<AscensionPointer>().OnPointerClick(new UnityEngine.EventSystems.PointerEventData(UnityEngine.EventSystems.EventSystem.current));
        return true;
    }
}

/// <summary>Host-side helpers for the guild jobs.</summary>
public static class GuildHost
{
    /// <summary>The status the guild window toasts after the last local command ("$va_g_result_" + status).</summary>
    public static string LastStatus => ((string)typeof(AscensionGuildWindow).GetField("_statusText",
        System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!.GetValue(null)).Replace("$va_g_result_", "");

    /// <summary>The local player's platform user, character id and name, as the game gives them.</summary>
    public static void Identify(Player player, string name, long playerId, string steamId)
    {
        Splatform.PlatformManager.DistributionPlatform ??= new Platform(new User(new Splatform.PlatformUserID(new Splatform.Platform("Steam"), steamId)));
        ZDO zdo = player.m_nview.GetZDO();
        if (zdo.GetLong(ZDOVars.s_playerID, 0L) == 0L) zdo.Set(ZDOVars.s_playerID, playerId);
        zdo.Set(ZDOVars.s_playerName, name);
        var list = ZNet.instance.m_players;
        list.RemoveAll(p => p.m_characterID == player.GetZDOID());
        list.Add(new ZNet.PlayerInfo { m_name = name, m_characterID = player.GetZDOID(),
            m_userInfo = new CrossNetworkUserInfo { m_id = Splatform.PlatformManager.DistributionPlatform.LocalUser.PlatformUserID, m_displayName = name } });
    }

    /// <summary>The local player (spawned once) in a world of its own, so the guild state starts empty.</summary>
    public static Player Enter(string world)
    {
        ProgressionHost.BuildHud();
        Player player = Player.m_localPlayer && !Player.m_localPlayer.IsDead() ? Player.m_localPlayer : GameHost.SpawnPlayer();
        Identify(player, "Astrid", 1001L, "76561190000000001");
        player.SetHealth(player.GetMaxHealth());
        ZNet.instance.m_worldName = world;
        ZNet.instance.m_worldUID = world.GetStableHashCode();
        AscensionGuilds.Send(new GuildCommand { Action = "refresh" });
        EngineLoop.Run(0.3f);
        return player;
    }

    public static Peer AddPeer(string name, long uid, string steamId) => new Peer(name, uid, steamId);

    /// <summary>A local command as the guild window sends it.</summary>
    public static void Send(string action, string target = "", string name = "", string icon = "shield_01", string color = "D6AF68", bool flag = false, string text = "")
    {
        AscensionGuildWindow.Toast("", false);
        AscensionGuilds.Send(new GuildCommand { Action = action, Target = target, Name = name, Icon = icon, Color = color, Flag = flag, Description = text });
    }

    /// <summary>The public registry the server publishes through its ServerSync value.</summary>
    public static Dictionary<string, string> SyncedEntries() =>
        ((ServerSync.CustomSyncedValue<Dictionary<string, string>>)typeof(AscensionGuilds).GetField("_guildEntries",
            System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!.GetValue(null))!.Value;

    /// <summary>A top-level field of a YAML text.</summary>
    public static string Field(string yaml, string key) =>
        yaml.Split('\n').FirstOrDefault(l => l.StartsWith(key + ":"))?.Substring(key.Length + 1).Trim() ?? "";

    /// <summary>A creature of that prefab killed by the player's hit.</summary>
    public static void Kill(Player player, string prefab)
    {
        var go = new GameObject(prefab);
        go.transform.position = player.transform.position + new Vector3(2f, 0f, 0f);
        go.AddComponent<ZNetView>();
        var creature = go.AddComponent<Humanoid>();
        creature.m_name = "$enemy_" + prefab.ToLowerInvariant();
        Hit(player, creature, 1000f);
        UnityEngine.Object.Destroy(go);
    }

    public static void Hit(Character attacker, Character target, float damage)
    {
        var hit = new HitData { m_attacker = attacker.GetZDOID(), m_point = target.transform.position };
        hit.m_damage.m_slash = damage;
        target.Damage(hit);
    }

    /// <summary>An area attack of the attacker (hitting friends too) reaching the target's collider, as the area's update does.</summary>
    public static void AreaHit(Character attacker, Character target, float damage)
    {
        var area = new GameObject("aoe").AddComponent<Aoe>();
        area.m_damage.m_fire = damage;
        typeof(Aoe).GetField("m_owner", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.SetValue(area, attacker);
        Collider collider = target.GetComponent<Collider>() ?? target.gameObject.AddComponent<Collider>();
        typeof(Aoe).GetMethod("OnHit", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!
            .Invoke(area, new object[] { collider, target.transform.position });
        UnityEngine.Object.Destroy(area.gameObject);
    }

    public static string HudRows()
    {
        Transform root = Hud.instance.m_rootObject ? Hud.instance.m_rootObject.transform.Find("VAsc_GuildHud") : null;
        if (!root || !root.gameObject.activeSelf) return "(hidden)";
        return string.Join(" | ", root.GetComponentsInChildren<TMPro.TMP_Text>().Select(t => t.text).Where(t => t.Length > 0));
    }

    /// <summary>The map's pins, marked where the mod gives them the guild icon.</summary>
    public static string Pins() =>
        $"player pins [{string.Join(", ", Minimap.instance.m_tempPlayerInfo.Select(p => p.m_name + (AscensionGuildMap.IsMember(p, out _) ? " (guild)" : "")))}], " +
        $"ping pins [{string.Join(", ", Minimap.instance.m_tempShouts.Select(p => p.m_name + (AscensionGuildMap.IsGuildPing(p) ? " (guild)" : "")))}]";

    public static string NameTag(Character character)
    {
        if (!EnemyHud.instance) new GameObject("EnemyHud").AddComponent<EnemyHud>();
        EngineLoop.Step();
        return EnemyHud.instance.m_huds.TryGetValue(character, out var hud) && hud.m_gui.transform.Find("VAsc_Guild") is { } label && label.gameObject.activeSelf
            ? label.GetComponent<TMPro.TMP_Text>().text : "(none)";
    }

    public static string Members() => AscensionGuilds.Own == null ? "(no guild)" :
        string.Join(", ", AscensionGuilds.Own.Members.Select(m => m.Name + " " + m.Rank));

    private sealed class Platform : Splatform.IDistributionPlatform
    {
        public Platform(Splatform.IUser user) => LocalUser = user;
        public Splatform.IUser LocalUser { get; }
    }

    private sealed class User : Splatform.IUser
    {
        public User(Splatform.PlatformUserID id) => PlatformUserID = id;
        public Splatform.PlatformUserID PlatformUserID { get; }
    }

    /// <summary>
    /// A remote player: connected through ZNet.OnNewConnection, its character ZDO and object made as
    /// ZNetScene makes remote ones. Its commands are encoded as the client's AscensionGuilds writes
    /// them (protocol 4) and arrive on its RPC; the server's replies land in the fields below.
    /// </summary>
    public sealed class Peer : IDisposable
    {
        public readonly ZNetPeer Net;
        public readonly Player Character;
        public readonly List<string> Snapshots = new List<string>();
        public bool Acknowledge = true;
        private string _ack = "";
        private long _request = 1;

        internal Peer(string name, long uid, string steamId)
        {
            var id = new ZDOID(uid, 1);
            ZDO zdo = ZDOMan.instance.CreateNewZDO(id, new Vector3(5f, 0f, 5f));
            zdo.SetOwner(uid);
            zdo.Set(ZDOVars.s_playerID, uid * 10);
            zdo.Set(ZDOVars.s_playerName, name);
            ZNetView.m_useInitZDO = true;
            ZNetView.m_initZDO = zdo;
            var go = new GameObject("Player");
            go.transform.position = new Vector3(5f, 0f, 5f);
            go.AddComponent<ZNetView>();
            Character = go.AddComponent<Player>();
            Net = new ZNetPeer(new GameHost.Socket(steamId), false) { m_uid = uid, m_playerName = name, m_characterID = id, m_refPos = go.transform.position };
            // The remote client's handlers: its view of snapshots and acknowledgements.
            Net.m_rpc.Register<ZPackage>("VAsc_Guild_State", (rpc, package) =>
            {
                long revision = package.ReadLong();
                Snapshots.Add(package.ReadString());
                if (Acknowledge) rpc.Invoke("VAsc_Guild_StateAck", revision);
            });
            Net.m_rpc.Register<long, string>("VAsc_Guild_UpdateAck", (_, _, result) => _ack = result);
            ZNet.instance.OnNewConnection(Net);
            ZNet.instance.m_players.Add(new ZNet.PlayerInfo { m_name = name, m_characterID = id,
                m_userInfo = new CrossNetworkUserInfo { m_id = new Splatform.PlatformUserID(new Splatform.Platform("Steam"), steamId), m_displayName = name } });
        }

        /// <summary>The member id the server keeps for this character (from the guild catalog or the host's player list).</summary>
        public string MemberId => AscensionGuilds.Snapshot.Players.Concat(AscensionGuilds.Own?.Members ?? new List<GuildMemberView>())
            .FirstOrDefault(m => m.Name == Net.m_playerName)?.Id ?? "";

        public long CharacterId => Character.GetPlayerID();

        /// <summary>Sends a command and returns the server's acknowledgement; a request id given again is a resend.</summary>
        public string Send(string action, string target = "", string name = "", string icon = "shield_01", string color = "D6AF68", bool flag = false, long request = 0)
        {
            _ack = "";
            var package = new ZPackage();
            package.Write(4);
            package.Write(request > 0 ? request : ++_request);
            package.Write(CharacterId);
            package.Write(0);
            package.Write(target);
            package.Write(flag);
            package.Write(0);
            package.Write(0f); package.Write(0f);
            package.Write(0f); package.Write(0f); package.Write(0f);
            if (action == "create")
                package.Write(AscensionYaml.Writer.Serialize(new GuildRecord { Name = name, Icon = icon, Color = color, Recruiting = flag,
                    Members = { new GuildMember { Account = "Steam_" + Net.m_socket.GetHostName(), Character = CharacterId, Name = Net.m_playerName, Rank = GuildRank.Leader } } }));
            Net.m_rpc.Invoke("VAsc_Guild_" + action, package);
            return _ack;
        }

        /// <summary>The peer disconnects and its character leaves the scene.</summary>
        public void Dispose()
        {
            ZNet.instance.Disconnect(Net);
            ZNet.instance.m_players.RemoveAll(p => p.m_characterID == Net.m_characterID);
            UnityEngine.Object.Destroy(Character.gameObject);
            EngineLoop.Step();
        }

        /// <summary>A routed call from this peer (heartbeat, health) as it arrives on its connection.</summary>
        public void Routed(string method, ZPackage argument)
        {
            var data = new ZRoutedRpc.RoutedRPCData { m_msgID = Net.m_uid + _request++, m_senderPeerID = Net.m_uid,
                m_targetPeerID = ZNet.GetUID(), m_methodHash = method.GetStableHashCode() };
            data.m_parameters.Write(argument);
            var package = new ZPackage();
            data.Serialize(package);
            Net.m_rpc.Invoke("RoutedRPC", package);
        }

        /// <summary>The heartbeat and health the client sends every tick.</summary>
        public void Heartbeat(float health, float maxHealth, bool share = true)
        {
            foreach ((string method, float current, float maximum, bool sharing) in new[] { ("VAsc_Guild_UpdatePosition", 0f, 0f, share), ("VAsc_Guild_UpdateHealth", health, maxHealth, false) })
            {
                var package = new ZPackage();
                package.Write(4); package.Write(0L); package.Write(CharacterId); package.Write(0); package.Write("");
                package.Write(sharing); package.Write(5); package.Write(current); package.Write(maximum);
                Vector3 p = Character.transform.position;
                package.Write(sharing ? p.x : 0f); package.Write(sharing ? p.y : 0f); package.Write(sharing ? p.z : 0f);
                Routed(method, package);
            }
        }
    }
}
