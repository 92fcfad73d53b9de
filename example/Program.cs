// The host's part and no more: the game's singletons, then the plug-in created as the plug-in host
// creates it (a GameObject with the AscensionPlugin component, so Awake runs), then the local
// player spawned and the game events the mod hooks driven, printing what the mod did.
using System;
using System.IO;
using System.Linq;
using BepInEx;
using UnityEngine;
using VikingsAscension;

string run = Path.GetFullPath("example-run");
if (Directory.Exists(run)) Directory.Delete(run, true);
Paths.ConfigPath = Path.Combine(run, "config");
Directory.CreateDirectory(Paths.ConfigPath);

// The game's world: network, scene, item database and the HUD the mod draws on.
new GameObject("_NetworkRoot").AddComponent<ZNet>();
new GameObject("_ZNetScene").AddComponent<ZNetScene>();
new GameObject("_GameMain").AddComponent<Game>();
new GameObject("ObjectDB").AddComponent<ObjectDB>();
new GameObject("Hud").AddComponent<Hud>();
new GameObject("InventoryGui").AddComponent<InventoryGui>();
new GameObject("Chat").AddComponent<Chat>();
new GameObject("Minimap").AddComponent<Minimap>();
new GameObject("MessageHud").AddComponent<MessageHud>();

// The plug-in host creates the plug-in.
var plugin = new GameObject("BepInEx_Manager").AddComponent<AscensionPlugin>();
var patched = HarmonyLib.Harmony.GetAllPatchedMethods().Count();
System.Console.WriteLine($"Plug-in started: {Directory.GetFiles(Paths.ConfigPath).Length} config file(s), {patched} game methods patched.");

// The local player joins.
var playerObject = new GameObject("Player");
playerObject.AddComponent<ZNetView>();
var player = playerObject.AddComponent<Player>();
Player.m_localPlayer = player;
player.OnSpawned(false);
EngineLoop.Run(3f);
System.Console.WriteLine($"Player spawned: level {AscensionProgression.Level}, experience {AscensionProgression.TotalExperience}.");
