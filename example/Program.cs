// The host's part and no more: the plug-in started as the plug-in host starts it, the local player
// spawned, then the game events the mod hooks driven, printing what the mod did.
using System.IO;
using System.Linq;
using UnityEngine;
using VikingsAscension;

string run = Path.GetFullPath("example-run");
if (Directory.Exists(run)) Directory.Delete(run, true);
var plugin = GameHost.Start(Path.Combine(run, "config"));
var patched = HarmonyLib.Harmony.GetAllPatchedMethods().Count();
System.Console.WriteLine($"Plug-in started: {Directory.GetFiles(Path.Combine(run, "config")).Length} config file(s), {patched} game methods patched.");

var player = GameHost.SpawnPlayer();
EngineLoop.Run(3f);
System.Console.WriteLine($"Player spawned: level {AscensionProgression.Level}, experience {AscensionProgression.TotalExperience}.");

// The jobs of each part of the mod, driven as the game would drive them.
ExperienceJobs.Run(player);
ProgressionJobs.Run(player);
RuneJobs.Run(player);
GuildJobs.Run(player);
