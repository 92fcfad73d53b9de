// The host's part for the tests: the game's singletons and the plug-in, started once per test run.
using System;
using System.IO;
using BepInEx;
using UnityEngine;
using VikingsAscension;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace VikingsAscension.Tests;

internal static class Host
{
    private static AscensionPlugin _plugin;

    internal static AscensionPlugin Start()
    {
        if (_plugin) return _plugin;
        Paths.ConfigPath = Path.Combine(Path.GetTempPath(), "va-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Paths.ConfigPath);
        new GameObject("_NetworkRoot").AddComponent<ZNet>();
        new GameObject("_ZNetScene").AddComponent<ZNetScene>();
        new GameObject("_GameMain").AddComponent<Game>();
        new GameObject("ObjectDB").AddComponent<ObjectDB>();
        new GameObject("Hud").AddComponent<Hud>();
        new GameObject("InventoryGui").AddComponent<InventoryGui>();
        new GameObject("Chat").AddComponent<Chat>();
        new GameObject("Minimap").AddComponent<Minimap>();
        new GameObject("MessageHud").AddComponent<MessageHud>();
        _plugin = new GameObject("BepInEx_Manager").AddComponent<AscensionPlugin>();
        return _plugin;
    }
}
