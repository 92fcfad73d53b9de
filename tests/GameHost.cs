// Test helper, the host's part: the plug-in created as the plug-in host creates it (a GameObject with
// the AscensionPlugin component, so Awake runs with its config under the given folder), then the
// game's world objects, and the local player spawned.
using BepInEx;
using UnityEngine;
using VikingsAscension;

public static class GameHost
{
    public static AscensionPlugin Start(string configPath)
    {
        Paths.ConfigPath = configPath;
        System.IO.Directory.CreateDirectory(configPath);
        var plugin = new GameObject("BepInEx_Manager").AddComponent<AscensionPlugin>();
        // The world, loaded after the plug-ins: network, scene, item database and the HUD the mod draws on.
        new GameObject("_NetworkRoot").AddComponent<ZNet>();
        new GameObject("_ZNetScene").AddComponent<ZNetScene>();
        new GameObject("_GameMain").AddComponent<Game>();
        new GameObject("ObjectDB").AddComponent<ObjectDB>();
        new GameObject("Hud").AddComponent<Hud>();
        new GameObject("InventoryGui").AddComponent<InventoryGui>();
        new GameObject("Chat").AddComponent<Chat>();
        new GameObject("Minimap").AddComponent<Minimap>();
        new GameObject("MessageHud").AddComponent<MessageHud>();
        return plugin;
    }

    /// <summary>The local player joins: its object is built as the game's prefab is, then it spawns.</summary>
    public static Player SpawnPlayer()
    {
        var playerObject = new GameObject("Player");
        playerObject.AddComponent<ZNetView>();
        var player = playerObject.AddComponent<Player>();
        Player.m_localPlayer = player;
        player.OnSpawned(false);
        return player;
    }

    /// <summary>A second machine's connection, as a simulated peer holds it: its host name is its platform id.</summary>
    public sealed class Socket : ISocket
    {
        private readonly string _host;
        public Socket(string host) => _host = host;
        public bool IsConnected() => true;
        public string GetHostName() => _host;
    }
}
