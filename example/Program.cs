// The host's part and no more: the plug-in started as the plug-in host starts it, the world loaded,
// the local player spawned and frames run; then the player kills a boar (a creature of the default
// creature table) through the game's damage path, and the level and experience are printed.
using System.IO;
using System.Linq;
using BepInEx;
using UnityEngine;
using VikingsAscension;

string run = Path.GetFullPath("example-run");
if (Directory.Exists(run)) Directory.Delete(run, true);
Paths.ConfigPath = Path.Combine(run, "config");
Directory.CreateDirectory(Paths.ConfigPath);
new GameObject("BepInEx_Manager").AddComponent<AscensionPlugin>();
System.Console.WriteLine($"Plug-in started: {HarmonyLib.Harmony.GetAllPatchedMethods().Count()} game methods patched.");

// The world, loaded after the plug-ins: network, scene, game, item database and messages.
new GameObject("_NetworkRoot").AddComponent<ZNet>();
new GameObject("_ZNetScene").AddComponent<ZNetScene>();
new GameObject("_GameMain").AddComponent<Game>();
new GameObject("ObjectDB").AddComponent<ObjectDB>();
new GameObject("MessageHud").AddComponent<MessageHud>();

var playerObject = new GameObject("Player");
playerObject.AddComponent<ZNetView>();
var player = playerObject.AddComponent<Player>();
Player.m_localPlayer = player;
player.OnSpawned(false);
EngineLoop.Run(3f);
string State() => $"level {AscensionProgression.Level}, experience {AscensionProgression.TotalExperience}";
System.Console.WriteLine($"Player spawned: {State()}.");

var boar = new GameObject("Boar");
boar.transform.position = player.transform.position + new Vector3(2f, 0f, 0f);
boar.AddComponent<ZNetView>();
var creature = boar.AddComponent<Humanoid>();
creature.m_name = "$enemy_boar";
creature.m_health = 10f;
var hit = new HitData { m_attacker = player.GetZDOID(), m_point = boar.transform.position };
hit.m_damage.m_slash = 30f;
creature.Damage(hit);
EngineLoop.Run(1f);
var reward = AscensionPlugin.Experience.Sources["creatures"].Prefabs["Boar"];
System.Console.WriteLine($"Boar killed (creatures.yml: {reward.Min}-{reward.Max} experience): {State()}.");
