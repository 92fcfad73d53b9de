// Stand-in for the game's network layer (one process plays the listen host) (global namespace of the game assembly).
// Only the members the mod reads, writes, calls or patches; no game logic is rebuilt beyond that.
// There is no other machine. ZNet.Awake makes this process the server with a local client
// (IsServer true, not dedicated) and creates ZRoutedRpc.instance and ZDOMan.instance. The host
// side may add peers for simulated remote players: build a ZNetPeer(socket, false) with its own
// ISocket, set m_uid (non-zero = ready), m_playerName, m_characterID, then call
// ZNet.instance.OnNewConnection(peer); fill ZNet.instance.m_players for the player list. A peer's
// character ZDO is made with ZDOMan.CreateNewZDO(new ZDOID(peer uid, n), ..) and its object built
// with ZNetView.m_useInitZDO/m_initZDO set, as ZNetScene does for remote objects.
// - ZRpc.Invoke delivers to the handlers registered on that same ZRpc (a loop-back), after the
//   arguments were written into and read back from a ZPackage.
// - ZRoutedRpc.InvokeRoutedRPC serializes the arguments; a call for Everybody, the local id or
//   (on the host) the server runs the local handler with sender = local id; a call for a host-added
//   peer (also every peer for Everybody) is kept in that peer's m_routedRpcs list for the host to
//   read. A peer's routed call to this process arrives as the "RoutedRPC" ZRpc call on the peer's
//   m_rpc (registered by OnNewConnection), carrying a serialized ZRoutedRpc.RoutedRPCData.
// - ZNetView RPCs run the local handlers directly with the given argument objects.
// - ZNet time advances by Time.deltaTime in ZNet.Update.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using UnityEngine;

public enum OnlineBackendType { Steamworks, PlayFab }

/// <summary>A connection's socket; the host implements it for its simulated peers.</summary>
public interface ISocket
{
    bool IsConnected();
    string GetHostName();
}

/// <summary>A user's platform identity as the game shows it in the player list.</summary>
public struct CrossNetworkUserInfo
{
    public Splatform.PlatformUserID m_id;
    public string m_displayName;
}

public class UserInfo
{
    public string Name;
    public Splatform.PlatformUserID UserId;

    /// <summary>The local user, taken from Splatform.PlatformManager.DistributionPlatform.</summary>
    public static UserInfo GetLocalUser()
    {
        Splatform.IUser user = Splatform.PlatformManager.DistributionPlatform?.LocalUser;
        return new UserInfo { Name = Player.m_localPlayer ? Player.m_localPlayer.GetPlayerName() : "", UserId = user?.PlatformUserID ?? default };
    }
}

/// <summary>ZDO keys the game uses (hashes of their names).</summary>
public static class ZDOVars
{
    public static readonly int s_health = "health".GetStableHashCode();
    public static readonly int s_playerID = "playerID".GetStableHashCode();
    public static readonly int s_playerName = "playerName".GetStableHashCode();
    public static readonly int s_spawnTime = "spawn_time".GetStableHashCode();
    public static readonly int s_user = "user".GetStableHashCode();
}

public class ZNet : MonoBehaviour
{
    public struct PlayerInfo
    {
        public string m_name;
        public ZDOID m_characterID;
        public CrossNetworkUserInfo m_userInfo;
        public Vector3 m_position;
    }

    public static ZNet instance;
    public static OnlineBackendType m_onlineBackend = OnlineBackendType.Steamworks;
    private static long s_uid;

    public Splatform.Platform m_steamPlatform = new Splatform.Platform("Steam");
    /// <summary>Held values the host may change: this process is the listen host unless set otherwise.</summary>
    public bool m_isServer = true;
    public bool m_isDedicated;
    public string m_worldName = "World";
    public long m_worldUID = 1L;
    public double m_netTime;
    public Vector3 m_referencePosition;
    /// <summary>Host names (platform user ids) of the admins.</summary>
    public List<string> m_adminList = new List<string>();
    public List<PlayerInfo> m_players = new List<PlayerInfo>();
    private readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    private ZRoutedRpc m_routedRpc;
    private ZDOMan m_zdoMan;

    private void Awake()
    {
        instance = this;
        m_zdoMan = new ZDOMan();
        m_routedRpc = new ZRoutedRpc(m_isServer);
    }

    private void Update() => m_netTime += Time.deltaTime;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnDestroy()
    {
        if (ZRoutedRpc.instance == m_routedRpc) ZRoutedRpc.instance = null;
        if (ZDOMan.instance == m_zdoMan) ZDOMan.instance = null;
        if (instance == this) instance = null;
    }

    /// <summary>This process's session id (also ZDOMan.m_sessionID and ZRoutedRpc.m_id); non-zero, fixed per process.</summary>
    public static long GetUID()
    {
        if (s_uid == 0L) s_uid = System.Random.Shared.NextInt64(1L, long.MaxValue);
        return s_uid;
    }

    public bool IsServer() => m_isServer;
    public bool IsDedicated() => m_isDedicated;
    public string GetWorldName() => m_worldName;
    public long GetWorldUID() => m_worldUID;
    public double GetTimeSeconds() => m_netTime;
    public DateTime GetTime() => new DateTime((long)(m_netTime * 1000.0) * 10000L);
    /// <summary>The local player's position when there is one, otherwise the held reference position.</summary>
    public Vector3 GetReferencePosition() => Player.m_localPlayer ? Player.m_localPlayer.transform.position : m_referencePosition;

    public List<ZNetPeer> GetPeers() => m_peers;
    public List<ZNetPeer> GetConnectedPeers() => m_peers.Where(peer => peer.IsReady()).ToList();
    public ZNetPeer GetPeer(long uid) => m_peers.FirstOrDefault(peer => peer.m_uid == uid);
    /// <summary>Null on the server; on a client the first peer is the server.</summary>
    public ZNetPeer GetServerPeer() => m_isServer || m_peers.Count == 0 ? null : m_peers[0];
    public ZRpc GetServerRPC() => GetServerPeer()?.m_rpc;
    public List<PlayerInfo> GetPlayerList() => m_players;

    public bool ListContainsId(List<string> list, string id) => list != null && id != null && list.Contains(id);
    public bool LocalPlayerIsAdminOrHost() => IsServer() || ListContainsId(m_adminList, UserInfo.GetLocalUser().UserId.ToString());

    /// <summary>Adds a peer the host created (see file header).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnNewConnection(ZNetPeer peer)
    {
        m_peers.Add(peer);
        m_routedRpc?.AddPeer(peer);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Disconnect(ZNetPeer peer)
    {
        m_routedRpc?.RemovePeer(peer);
        m_peers.Remove(peer);
        peer.m_connected = false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Shutdown(bool save = true)
    {
        foreach (ZNetPeer peer in m_peers.ToArray()) Disconnect(peer);
    }
}

public class ZNetPeer
{
    public ZRpc m_rpc;
    public ISocket m_socket;
    public long m_uid;
    public bool m_server;
    public Vector3 m_refPos;
    public ZDOID m_characterID = ZDOID.None;
    public string m_playerName = "";
    internal bool m_connected = true;
    /// <summary>Routed RPCs sent to this peer (host side; see file header).</summary>
    public readonly List<ZRoutedRpc.RoutedRPCData> m_routedRpcs = new List<ZRoutedRpc.RoutedRPCData>();

    public ZNetPeer(ISocket socket, bool server)
    {
        m_socket = socket;
        m_rpc = new ZRpc(socket);
        m_server = server;
    }

    public bool IsReady() => m_uid != 0L && m_connected;
}

public class ZRpc
{
    private readonly ISocket m_socket;
    private readonly Dictionary<string, Action<ZRpc, ZPackage>> m_functions = new Dictionary<string, Action<ZRpc, ZPackage>>();

    public ZRpc(ISocket socket) => m_socket = socket;

    public ISocket GetSocket() => m_socket;

    public void Register<T>(string name, Action<ZRpc, T> f) =>
        m_functions[name] = (rpc, pkg) => f(rpc, (T)pkg.ReadObject(typeof(T)));
    public void Register<T, U>(string name, Action<ZRpc, T, U> f) =>
        m_functions[name] = (rpc, pkg) => f(rpc, (T)pkg.ReadObject(typeof(T)), (U)pkg.ReadObject(typeof(U)));
    public void Unregister(string name) => m_functions.Remove(name);

    /// <summary>Loop-back: runs this ZRpc's own handler for the method with the arguments read back from a package.</summary>
    public void Invoke(string method, params object[] parameters)
    {
        var pkg = new ZPackage();
        foreach (object parameter in parameters ?? Array.Empty<object>()) pkg.WriteObject(parameter);
        if (!m_functions.TryGetValue(method, out Action<ZRpc, ZPackage> function)) return;
        pkg.SetPos(0);
        function(this, pkg);
    }
}

public class ZRoutedRpc
{
    public class RoutedRPCData
    {
        public long m_msgID;
        public long m_senderPeerID;
        public long m_targetPeerID;
        public ZDOID m_targetZDO;
        public int m_methodHash;
        public ZPackage m_parameters = new ZPackage();

        public void Serialize(ZPackage pkg)
        {
            pkg.Write(m_msgID);
            pkg.Write(m_senderPeerID);
            pkg.Write(m_targetPeerID);
            pkg.Write(m_targetZDO);
            pkg.Write(m_methodHash);
            pkg.Write(m_parameters);
        }

        public void Deserialize(ZPackage pkg)
        {
            m_msgID = pkg.ReadLong();
            m_senderPeerID = pkg.ReadLong();
            m_targetPeerID = pkg.ReadLong();
            m_targetZDO = pkg.ReadZDOID();
            m_methodHash = pkg.ReadInt();
            m_parameters = pkg.ReadPackage();
        }
    }

    public static ZRoutedRpc instance;
    public static long Everybody = 0L;
    public long m_id;
    private readonly bool m_server;
    private long m_rpcMsgID = 1L;
    private readonly Dictionary<int, Action<long, ZPackage>> m_functions = new Dictionary<int, Action<long, ZPackage>>();

    public ZRoutedRpc(bool server)
    {
        m_server = server;
        m_id = ZNet.GetUID();
        instance = this;
    }

    public void Register<T>(string name, Action<long, T> f) =>
        m_functions[name.GetStableHashCode()] = (sender, pkg) => f(sender, (T)pkg.ReadObject(typeof(T)));

    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters) =>
        InvokeRoutedRPC(targetPeerID, ZDOID.None, methodName, parameters);

    public void InvokeRoutedRPC(long targetPeerID, ZDOID targetZDO, string methodName, params object[] parameters)
    {
        var data = new RoutedRPCData
        {
            m_msgID = m_id + m_rpcMsgID++,
            m_senderPeerID = m_id,
            m_targetPeerID = targetPeerID,
            m_targetZDO = targetZDO,
            m_methodHash = methodName.GetStableHashCode()
        };
        foreach (object parameter in parameters ?? Array.Empty<object>()) data.m_parameters.WriteObject(parameter);
        Route(data);
    }

    private void Route(RoutedRPCData data)
    {
        List<ZNetPeer> peers = ZNet.instance ? ZNet.instance.GetPeers() : new List<ZNetPeer>();
        foreach (ZNetPeer peer in peers.ToArray())
            if (peer.IsReady() && peer.m_uid != data.m_senderPeerID && (data.m_targetPeerID == Everybody || data.m_targetPeerID == peer.m_uid))
                peer.m_routedRpcs.Add(Copy(data));
        if (data.m_targetPeerID == Everybody || data.m_targetPeerID == m_id) Handle(data);
    }

    private static RoutedRPCData Copy(RoutedRPCData data)
    {
        var pkg = new ZPackage();
        data.Serialize(pkg);
        pkg.SetPos(0);
        var copy = new RoutedRPCData();
        copy.Deserialize(pkg);
        return copy;
    }

    private void Handle(RoutedRPCData data)
    {
        if (!m_functions.TryGetValue(data.m_methodHash, out Action<long, ZPackage> function)) return;
        ZPackage parameters = new ZPackage(data.m_parameters.GetArray());
        function(data.m_senderPeerID, parameters);
    }

    internal void AddPeer(ZNetPeer peer) => peer.m_rpc.Register<ZPackage>("RoutedRPC", RPC_RoutedRPC);
    internal void RemovePeer(ZNetPeer peer) => peer.m_rpc.Unregister("RoutedRPC");

    /// <summary>A routed call arriving from a peer: runs here when meant for this process, else is passed on.</summary>
    private void RPC_RoutedRPC(ZRpc rpc, ZPackage pkg)
    {
        var data = new RoutedRPCData();
        data.Deserialize(pkg);
        Route(data);
    }
}

/// <summary>A byte buffer written and read in the game's binary layout (little-endian, strings UTF-8 with 7-bit length).</summary>
public class ZPackage
{
    private MemoryStream m_stream = new MemoryStream();
    private BinaryWriter m_writer;
    private BinaryReader m_reader;

    public ZPackage()
    {
        m_writer = new BinaryWriter(m_stream, Encoding.UTF8, true);
        m_reader = new BinaryReader(m_stream, Encoding.UTF8, true);
    }

    public ZPackage(byte[] data) : this() => Load(data);

    public void Load(byte[] data)
    {
        Clear();
        m_stream.Write(data, 0, data.Length);
        m_stream.Position = 0L;
    }

    public void Clear()
    {
        m_writer.Flush();
        m_stream.SetLength(0L);
        m_stream.Position = 0L;
    }

    public void Write(int data) => m_writer.Write(data);
    public void Write(uint data) => m_writer.Write(data);
    public void Write(long data) => m_writer.Write(data);
    public void Write(ulong data) => m_writer.Write(data);
    public void Write(short data) => m_writer.Write(data);
    public void Write(byte data) => m_writer.Write(data);
    public void Write(char data) => m_writer.Write(data);
    public void Write(float data) => m_writer.Write(data);
    public void Write(double data) => m_writer.Write(data);
    public void Write(bool data) => m_writer.Write(data);
    public void Write(string data) => m_writer.Write(data ?? "");
    public void Write(byte[] array)
    {
        m_writer.Write(array.Length);
        m_writer.Write(array);
    }
    public void Write(ZPackage pkg) => Write(pkg.GetArray());
    public void Write(ZDOID id)
    {
        m_writer.Write(id.UserID);
        m_writer.Write(id.ID);
    }
    public void Write(Vector3 v3)
    {
        m_writer.Write(v3.x);
        m_writer.Write(v3.y);
        m_writer.Write(v3.z);
    }
    public void Write(Vector2 v2)
    {
        m_writer.Write(v2.x);
        m_writer.Write(v2.y);
    }
    public void Write(Quaternion q)
    {
        m_writer.Write(q.x);
        m_writer.Write(q.y);
        m_writer.Write(q.z);
        m_writer.Write(q.w);
    }
    public void Write(List<string> list)
    {
        m_writer.Write(list.Count);
        foreach (string item in list) m_writer.Write(item ?? "");
    }

    public int ReadInt() => m_reader.ReadInt32();
    public uint ReadUInt() => m_reader.ReadUInt32();
    public long ReadLong() => m_reader.ReadInt64();
    public ulong ReadULong() => m_reader.ReadUInt64();
    public short ReadShort() => m_reader.ReadInt16();
    public byte ReadByte() => m_reader.ReadByte();
    public char ReadChar() => m_reader.ReadChar();
    public float ReadSingle() => m_reader.ReadSingle();
    public double ReadDouble() => m_reader.ReadDouble();
    public bool ReadBool() => m_reader.ReadBoolean();
    public string ReadString() => m_reader.ReadString();
    public byte[] ReadByteArray() => m_reader.ReadBytes(m_reader.ReadInt32());
    public ZPackage ReadPackage() => new ZPackage(ReadByteArray());
    public ZDOID ReadZDOID() => new ZDOID(m_reader.ReadInt64(), m_reader.ReadUInt32());
    public Vector3 ReadVector3() => new Vector3(m_reader.ReadSingle(), m_reader.ReadSingle(), m_reader.ReadSingle());
    public Vector2 ReadVector2() => new Vector2(m_reader.ReadSingle(), m_reader.ReadSingle());
    public Quaternion ReadQuaternion() => new Quaternion(m_reader.ReadSingle(), m_reader.ReadSingle(), m_reader.ReadSingle(), m_reader.ReadSingle());
    public void ReadStringList(List<string> list)
    {
        int count = ReadInt();
        for (int i = 0; i < count; i++) list.Add(ReadString());
    }

    public byte[] GetArray()
    {
        m_writer.Flush();
        return m_stream.ToArray();
    }

    public void SetPos(int pos)
    {
        m_writer.Flush();
        m_stream.Position = pos;
    }

    public int GetPos() => (int)m_stream.Position;

    public int Size()
    {
        m_writer.Flush();
        return (int)m_stream.Length;
    }

    /// <summary>Writes one RPC argument by its runtime type (the types RPC handlers are registered with).</summary>
    internal void WriteObject(object value)
    {
        switch (value)
        {
            case int v: Write(v); break;
            case uint v: Write(v); break;
            case long v: Write(v); break;
            case ulong v: Write(v); break;
            case short v: Write(v); break;
            case byte v: Write(v); break;
            case char v: Write(v); break;
            case float v: Write(v); break;
            case double v: Write(v); break;
            case bool v: Write(v); break;
            case string v: Write(v); break;
            case byte[] v: Write(v); break;
            case ZPackage v: Write(v); break;
            case ZDOID v: Write(v); break;
            case Vector3 v: Write(v); break;
            case Vector2 v: Write(v); break;
            case Quaternion v: Write(v); break;
            case List<string> v: Write(v); break;
            case Enum v: Write(Convert.ToInt32(v)); break;
            default: throw new NotSupportedException("Cannot serialize RPC argument of type " + (value?.GetType().Name ?? "null"));
        }
    }

    internal object ReadObject(Type type)
    {
        if (type == typeof(int)) return ReadInt();
        if (type == typeof(uint)) return ReadUInt();
        if (type == typeof(long)) return ReadLong();
        if (type == typeof(ulong)) return ReadULong();
        if (type == typeof(short)) return ReadShort();
        if (type == typeof(byte)) return ReadByte();
        if (type == typeof(char)) return ReadChar();
        if (type == typeof(float)) return ReadSingle();
        if (type == typeof(double)) return ReadDouble();
        if (type == typeof(bool)) return ReadBool();
        if (type == typeof(string)) return ReadString();
        if (type == typeof(byte[])) return ReadByteArray();
        if (type == typeof(ZPackage)) return ReadPackage();
        if (type == typeof(ZDOID)) return ReadZDOID();
        if (type == typeof(Vector3)) return ReadVector3();
        if (type == typeof(Vector2)) return ReadVector2();
        if (type == typeof(Quaternion)) return ReadQuaternion();
        if (type == typeof(List<string>)) { var list = new List<string>(); ReadStringList(list); return list; }
        if (type.IsEnum) return Enum.ToObject(type, ReadInt());
        throw new NotSupportedException("Cannot deserialize RPC argument of type " + type.Name);
    }
}

public struct ZDOID : IEquatable<ZDOID>
{
    public static readonly ZDOID None = new ZDOID(0L, 0U);

    public ZDOID(long userID, uint id)
    {
        UserID = userID;
        ID = id;
    }

    public long UserID { get; }
    public uint ID { get; }

    public bool IsNone() => UserID == 0L && ID == 0U;
    public bool Equals(ZDOID other) => UserID == other.UserID && ID == other.ID;
    public override bool Equals(object obj) => obj is ZDOID other && Equals(other);
    public override int GetHashCode() => UserID.GetHashCode() ^ ID.GetHashCode();
    public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);
    public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);
    public override string ToString() => UserID + ":" + ID;
}

/// <summary>A networked object's data: typed values by key hash (string keys are hashed with GetStableHashCode).</summary>
public class ZDO
{
    public ZDOID m_uid;
    private long m_owner;
    private int m_prefab;
    private Vector3 m_position;
    private readonly Dictionary<int, float> m_floats = new Dictionary<int, float>();
    private readonly Dictionary<int, int> m_ints = new Dictionary<int, int>();
    private readonly Dictionary<int, long> m_longs = new Dictionary<int, long>();
    private readonly Dictionary<int, string> m_strings = new Dictionary<int, string>();

    public ZDO(ZDOID id, Vector3 position)
    {
        m_uid = id;
        m_position = position;
    }

    /// <summary>Counts every change of a value.</summary>
    public uint DataRevision { get; set; }

    public bool IsValid() => !m_uid.IsNone();
    public long GetOwner() => m_owner;
    public void SetOwner(long uid) => m_owner = uid;
    public bool IsOwner() => m_owner == ZNet.GetUID();
    public void SetPrefab(int prefab) => m_prefab = prefab;

    private void Store<TValue>(Dictionary<int, TValue> values, int hash, TValue value)
    {
        if (values.TryGetValue(hash, out TValue old) && EqualityComparer<TValue>.Default.Equals(old, value)) return;
        values[hash] = value;
        DataRevision++;
    }

    public void Set(string name, float value) => Set(name.GetStableHashCode(), value);
    public void Set(int hash, float value) => Store(m_floats, hash, value);
    public void Set(string name, int value) => Set(name.GetStableHashCode(), value);
    public void Set(int hash, int value) => Store(m_ints, hash, value);
    public void Set(string name, bool value) => Set(name.GetStableHashCode(), value ? 1 : 0);
    public void Set(int hash, bool value) => Set(hash, value ? 1 : 0);
    public void Set(string name, long value) => Set(name.GetStableHashCode(), value);
    public void Set(int hash, long value) => Store(m_longs, hash, value);
    public void Set(string name, string value) => Set(name.GetStableHashCode(), value);
    public void Set(int hash, string value) => Store(m_strings, hash, value ?? "");

    public float GetFloat(string name, float defaultValue = 0f) => GetFloat(name.GetStableHashCode(), defaultValue);
    public float GetFloat(int hash, float defaultValue = 0f) => m_floats.TryGetValue(hash, out float value) ? value : defaultValue;
    public int GetInt(string name, int defaultValue = 0) => GetInt(name.GetStableHashCode(), defaultValue);
    public int GetInt(int hash, int defaultValue = 0) => m_ints.TryGetValue(hash, out int value) ? value : defaultValue;
    public bool GetBool(string name, bool defaultValue = false) => GetBool(name.GetStableHashCode(), defaultValue);
    public bool GetBool(int hash, bool defaultValue = false) => m_ints.TryGetValue(hash, out int value) ? value != 0 : defaultValue;
    public long GetLong(string name, long defaultValue = 0L) => GetLong(name.GetStableHashCode(), defaultValue);
    public long GetLong(int hash, long defaultValue = 0L) => m_longs.TryGetValue(hash, out long value) ? value : defaultValue;
    public string GetString(string name, string defaultValue = "") => GetString(name.GetStableHashCode(), defaultValue);
    public string GetString(int hash, string defaultValue = "") => m_strings.TryGetValue(hash, out string value) ? value : defaultValue;
}

/// <summary>Holds this process's ZDOs by id (created by ZNet.Awake).</summary>
public class ZDOMan
{
    public static ZDOMan instance;
    public long m_sessionID;
    private uint m_nextUid = 1U;
    private readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();

    public ZDOMan()
    {
        m_sessionID = ZNet.GetUID();
        instance = this;
    }

    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        var zdo = new ZDO(new ZDOID(m_sessionID, m_nextUid++), position);
        zdo.SetOwner(m_sessionID);
        zdo.SetPrefab(prefabHash);
        m_objectsByID[zdo.m_uid] = zdo;
        return zdo;
    }

    /// <summary>A ZDO under a given id, as one received from another machine (the host's simulated peers' characters).</summary>
    public ZDO CreateNewZDO(ZDOID uid, Vector3 position, int prefabHashIn = 0)
    {
        var zdo = new ZDO(uid, position);
        zdo.SetPrefab(prefabHashIn);
        m_objectsByID[uid] = zdo;
        return zdo;
    }

    public ZDO GetZDO(ZDOID id) => id.IsNone() ? null : m_objectsByID.TryGetValue(id, out ZDO zdo) ? zdo : null;

    public void DestroyZDO(ZDO zdo) => m_objectsByID.Remove(zdo.m_uid);

    /// <summary>Would send the object's data to the peers at once; nothing to send in one process.</summary>
    public void ForceSendZDO(ZDOID id) { }
}

/// <summary>
/// Gives its GameObject a ZDO in Awake (kept by ZDOMan.instance when there is one) owned by this
/// process. RPCs are delivered to this view's own handlers with the argument objects unchanged.
/// </summary>
public class ZNetView : MonoBehaviour
{
    public static long Everybody = 0L;
    private ZDO m_zdo;
    private static uint s_standaloneIds = 1U;
    private readonly Dictionary<string, Action<long, object[]>> m_functions = new Dictionary<string, Action<long, object[]>>();

    /// <summary>Set before creating an object for an existing ZDO (as ZNetScene does for a remote object); Awake takes it.</summary>
    public static bool m_useInitZDO;
    public static ZDO m_initZDO;

    private void Awake()
    {
        int prefab = Utils.GetPrefabName(gameObject.name).GetStableHashCode();
        if (m_useInitZDO && m_initZDO != null) { m_zdo = m_initZDO; m_initZDO = null; m_useInitZDO = false; return; }
        m_zdo = ZDOMan.instance != null
            ? ZDOMan.instance.CreateNewZDO(transform.position, prefab)
            : new ZDO(new ZDOID(ZNet.GetUID(), 0x80000000U + s_standaloneIds++), transform.position);
        if (m_zdo.GetOwner() == 0L) m_zdo.SetOwner(ZNet.GetUID());
        m_zdo.SetPrefab(prefab);
    }

    private void OnDestroy()
    {
        if (m_zdo == null) return;
        ZDOMan.instance?.DestroyZDO(m_zdo);
        m_zdo = null;
    }

    public ZDO GetZDO() => m_zdo;
    public bool IsValid() => m_zdo != null && m_zdo.IsValid();
    public bool IsOwner() => m_zdo != null && m_zdo.IsOwner();
    public void ClaimOwnership()
    {
        if (m_zdo != null) m_zdo.SetOwner(ZNet.GetUID());
    }

    public void Register(string name, Action<long> f) => m_functions[name] = (sender, args) => f(sender);
    public void Register<T>(string name, Action<long, T> f) => m_functions[name] = (sender, args) => f(sender, (T)args[0]);
    public void Register<T, U>(string name, Action<long, T, U> f) => m_functions[name] = (sender, args) => f(sender, (T)args[0], (U)args[1]);

    /// <summary>Runs the handler here when the target is Everybody or this process; another target receives nothing.</summary>
    public void InvokeRPC(long targetID, string method, params object[] parameters)
    {
        long local = ZNet.GetUID();
        if (targetID != Everybody && targetID != local) return;
        if (m_functions.TryGetValue(method, out Action<long, object[]> function)) function(local, parameters ?? Array.Empty<object>());
    }

    /// <summary>Sent to the object's owner, as the game does.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void InvokeRPC(string method, params object[] parameters) => InvokeRPC(m_zdo != null ? m_zdo.GetOwner() : Everybody, method, parameters);
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();
    public List<GameObject> m_nonNetViewPrefabs = new List<GameObject>();
    private readonly Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();

    /// <summary>Indexes m_prefabs and m_nonNetViewPrefabs by name hash.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        instance = this;
        foreach (GameObject prefab in m_prefabs.Concat(m_nonNetViewPrefabs))
            if (prefab) m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());
    public GameObject GetPrefab(int hash) => m_namedPrefabs.TryGetValue(hash, out GameObject prefab) && prefab ? prefab : null;

    /// <summary>The live object whose ZNetView holds the ZDO with this id.</summary>
    public GameObject FindInstance(ZDOID id)
    {
        if (id.IsNone()) return null;
        foreach (ZNetView view in FindObjectsOfType<ZNetView>())
            if (view.GetZDO() != null && view.GetZDO().m_uid == id) return view.gameObject;
        return null;
    }
}
