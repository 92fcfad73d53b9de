// Experience sources, tables, admin commands, item requirements, settings sync and the
// marketplace tick, driven as the game drives them: the game's damage/hit/pick/pickup/place
// calls, the console, files saved in the config folders while the engine loop runs.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using UnityEngine;
using Xunit;

namespace VikingsAscension.Tests;

/// <summary>
/// xUnit builds a new instance for every test, so each test gets its own snapshot of the world and
/// Dispose sweeps whatever that test left behind.
/// </summary>
public class ExperienceTests : IDisposable
{
    /// <summary>
    /// The field initializer starts the host before taking the snapshot, so the snapshot predates
    /// every object the test creates.
    /// </summary>
    readonly HashSet<GameObject> _world = Host.Start() ? ExperienceHost.Snapshot() : null;
    public void Dispose() => ExperienceHost.Sweep(_world);

    static readonly Vector3 Near = new Vector3(3f, 0f, 0f);
    /// <summary>
    /// Folder points inside the mod's folder under the BepInEx config path, where the reload tests
    /// write and restore their files.
    /// </summary>
    static string Folder(string name) => Path.Combine(Paths.ConfigPath, AscensionPlugin.ModName, name);

    /// <summary>The plug-in up and the local player spawned fresh at level 1 with no experience.</summary>
    static Player Start()
    {
        Host.Start();
        var player = Player.m_localPlayer && !Player.m_localPlayer.IsDead() ? Player.m_localPlayer : GameHost.SpawnPlayer();
        ExperienceHost.Identify(player, "Astrid", 1001L);
        // At the origin the player is 3 units from Near, where most test objects are placed.
        player.transform.position = Vector3.zero;
        // With the bypass on, item requirements do not block the tests; the requirement tests
        // switch it off themselves and turn it back on in finally.
        AscensionPlugin.AdminBypass.Value = true;
        // Same record shape as Learn writes, with 0 experience and an empty path, so each test
        // starts at level 1.
        ProgressionHost.Spawn(player, "1|0|");
        return player;
    }

    /// <summary>Steps the engine until the condition holds (file watcher events arrive on another thread).</summary>
    static bool Until(Func<bool> condition, double seconds = 10)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        // Polls every 5 ms and steps the engine between checks; the final check after the deadline
        // means a false result says the condition never held in time.
        while (DateTime.UtcNow < end) { if (condition()) return true; EngineLoop.Step(); System.Threading.Thread.Sleep(5); }
        return condition();
    }

    static long Gain(Action job)
    {
        // Gain is the change in total experience across the job, so 0 means the job gave nothing.
        long before = AscensionProgression.TotalExperience;
        job();
        return AscensionProgression.TotalExperience - before;
    }

    [Fact]
    public void KillingACreatureThroughTheDamagePathGivesItsTableExperience()
    {
        var player = Start();
        var greydwarf = ExperienceHost.Creature("Greydwarf", Near, 40f);

        // The greydwarf has 40 health: the first 25-point hit leaves 15 and gives nothing, and the
        // second kills it and pays the table's reward.
        long first = Gain(() => ExperienceHost.Hit(greydwarf, player, 25f));
        long kill = Gain(() => ExperienceHost.Hit(greydwarf, player, 25f));

        Assert.Equal(0, first);
        Assert.InRange(kill, 25, 35);
        // A rabbit killed by one hit must add no experience at all.
        Assert.Equal(0, Gain(() => ExperienceHost.Hit(ExperienceHost.Creature("Rabbit", Near, 5f), player, 30f)));
    }

    [Theory]
    [InlineData("trees", 5, 8)]
    [InlineData("logs", 3, 5)]
    [InlineData("mining", 10, 14)]
    [InlineData("mining areas", 8, 12)]
    [InlineData("gathering", 2, 2)]
    [InlineData("fishing", 15, 20)]
    [InlineData("building", 20, 20)]
    public void EachActivityGivesItsTableExperience(string source, int min, int max)
    {
        var player = Start();
        // Each case goes through the game's own entry point: damage RPCs on trees, logs and rocks,
        // the pick RPC, a fishing catch and pickup, and PlacePiece.
        Action job = source switch
        {
            "trees" => () => ExperienceHost.Chop(ExperienceHost.Thing<TreeBase>("Beech1", Near), player, 60f),
            "logs" => () => ExperienceHost.Chop(ExperienceHost.Thing<TreeLog>("beech_log", Near), player, 60f),
            "mining" => () => ExperienceHost.Mine(ExperienceHost.Rock("rock4_copper", Near), player, 0, 60f),
            "mining areas" => () => Rock5("MineRock_Tin").m_nview.InvokeRPC("Damage", ExperienceHost.Hit(player, Near, pickaxe: 60f), 0),
            "gathering" => () => ExperienceHost.Thing<Pickable>("Pickable_Mushroom", Near).m_nview.InvokeRPC("RPC_Pick", 0),
            "fishing" => () => ExperienceHost.Fish("Fish1", Near, player),
            _ => () => player.PlacePiece(ExperienceHost.Piece("piece_workbench"), Near, Quaternion.identity, true, false),
        };

        // Gathering and building have min equal to max, so their reward is pinned exactly.
        Assert.InRange(Gain(job), min, max);
    }

    /// <summary>A rock of hit areas (one here) as the game's larger rocks are, its damage arriving over the network.</summary>
    static MineRock5 Rock5(string prefab)
    {
        var rock = ExperienceHost.Thing<MineRock5>(prefab, Near);
        new GameObject("area").transform.SetParent(rock.transform, false);
        return rock;
    }

    [Theory]
    [InlineData("Wood")]
    [InlineData("CopperOre")]
    public void AGathererWithTheDropPassiveGetsExtraDropsFromFelledTreesAndMinedRocks(string item)
    {
        var player = Start();
        // The drop always yields a stack of exactly 2, so 50 breaks without the passive give
        // exactly 100 items.
        var data = new DropTable.DropData { m_item = new GameObject(item).AddComponent<ItemDrop>().gameObject, m_stackMin = 2, m_stackMax = 2 };
        int Break(int count)
        {
            // Spawned drops are Unity clones whose names end in "(Clone)", so matching the name
            // plus "(" counts spawned drops and skips the template object.
            int before = UnityEngine.Object.FindObjectsOfType<ItemDrop>().Count(d => d.name.StartsWith(item + "("));
            for (int i = 0; i < count; i++)
                if (item == "Wood") { var tree = ExperienceHost.Thing<TreeBase>("Beech1", Near); tree.m_dropWhenDestroyed.m_drops.Add(data); ExperienceHost.Chop(tree, player, 60f); }
                else { var rock = ExperienceHost.Rock("rock4_copper", Near); rock.m_dropItems.m_drops.Add(data); ExperienceHost.Mine(rock, player, 0, 60f); }
            return UnityEngine.Object.FindObjectsOfType<ItemDrop>().Count(d => d.name.StartsWith(item + "(")) - before;
        }

        try
        {
            Assert.Equal(100, Break(50));
            ExperienceHost.Learn(player, "drop" + item, 30);
            // The passive must add at least one item and no more than double the plain 100.
            Assert.InRange(Break(50), 101, 200);
        }
        // Each break asked the server for its experience: the next tests wait out this second's 128 requests.
        finally { System.Threading.Thread.Sleep(1000); }
    }

    [Fact]
    public void HitsOnCreaturesFarAboveThePlayerAreCappedAndLifeStealHeals()
    {
        var player = Start();
        // A fresh 1000-health creature each time keeps the health lost equal to the damage of the
        // single 20-point hit.
        float Loss(string prefab)
        {
            var creature = ExperienceHost.Creature(prefab, Near, 1000f);
            ExperienceHost.Hit(creature, player, 20f);
            return 1000f - creature.GetHealth();
        }

        Assert.Equal(20f, Loss("Greydwarf"));
        // Against a troll the 20-point hit is expected to land for 2, a tenth of its value.
        Assert.Equal(2f, Loss("Troll"), 3);
        ExperienceHost.Learn(player, "lifeSteal", 40);
        // Health starts at 10, well below the maximum, so a heal from life steal is visible.
        player.SetHealth(10f);
        Loss("Greydwarf");
        Assert.True(player.GetHealth() > 10f);
        player.SetHealth(player.GetMaxHealth());
    }

    [Fact]
    public void AnEatenOrbGivesItsExperienceAndAPotionRaisesKillExperience()
    {
        var player = Start();
        int hash = "SE_VAsc_XpBoost_meadows".GetStableHashCode();
        try
        {
            // The meadows orb pays exactly 300 and starts the orb cooldown, which finally removes
            // along with the potion's boost.
            Assert.Equal(300, Gain(() => player.ConsumeItem(player.GetInventory(), ExperienceHost.Consumable("va_orb_meadows"))));
            Assert.True(player.ConsumeItem(player.GetInventory(), ExperienceHost.Consumable("va_xppotion_meadows")));
            Assert.Equal(1.1, AscensionPotions.Multiplier(player), 3);
            // The plain greydwarf kill range of 25 to 35 scaled by 1.1 gives about 27.5 to 38.5,
            // hence 28 to 39.
            Assert.InRange(Gain(() => ExperienceHost.Hit(ExperienceHost.Creature("Greydwarf", Near, 10f), player, 30f)), 28, 39);
        }
        finally
        {
            player.GetSEMan().RemoveStatusEffect(hash);
            player.GetSEMan().RemoveStatusEffect("SE_VAsc_OrbCooldown".GetStableHashCode());
        }
    }

    [Fact]
    public void WhileAnOrbsCooldownRunsNoOrbIsEatenAndEachTierKeepsItsOwnLength()
    {
        var player = Start();
        int cooldown = "SE_VAsc_OrbCooldown".GetStableHashCode();
        // A 2-second meadows cooldown keeps the wait short; finally restores 60.
        AscensionPlugin.OrbCooldown["meadows"].Value = 2;
        try
        {
            Assert.Equal(300, Gain(() => player.ConsumeItem(player.GetInventory(), ExperienceHost.Consumable("va_orb_meadows"))));
            var orb = ExperienceHost.Consumable("va_orb_blackforest");
            // The black forest orb is refused while the meadows cooldown runs, so the cooldown
            // blocks every tier and nothing is consumed or paid.
            Assert.Equal(0, Gain(() => Assert.False(player.ConsumeItem(player.GetInventory(), orb))));
            // Three 1-second steps outlast the 2-second cooldown.
            for (int second = 0; second < 3; second++) EngineLoop.Step(1f);
            Assert.Equal(600, Gain(() => player.ConsumeItem(player.GetInventory(), orb)));
            // The new cooldown is expected to last 60 seconds, not the 2 set for meadows, so the
            // length comes from the orb just eaten.
            Assert.Equal(60f, player.GetSEMan().GetStatusEffect(cooldown).m_ttl);
        }
        finally
        {
            AscensionPlugin.OrbCooldown["meadows"].Value = 60;
            player.GetSEMan().RemoveStatusEffect(cooldown);
        }
    }

    [Fact]
    public void TheSamePieceBuiltAgainWithinTheCooldownGivesNothing()
    {
        var player = Start();
        var wall = ExperienceHost.Piece("woodwall");

        // The first placement pays 1; the same piece placed again right away pays 0.
        Assert.Equal(1, Gain(() => player.PlacePiece(wall, Near, Quaternion.identity, true, false)));
        Assert.Equal(0, Gain(() => player.PlacePiece(wall, Near, Quaternion.identity, true, false)));
    }

    [Theory]
    [InlineData("creatures:\n  Boar: { level: 1, xp: 20-10 }\n")]
    public void ATableWithOneBadEntryIsRejectedWhole(string bad)
    {
        // a.yml is valid, but b.yml has a range with its minimum above its maximum; Parse must
        // throw for the whole set instead of keeping a.yml.
        var files = new Dictionary<string, string> { ["a.yml"] = "trees:\n  Beech1: { level: 1, xp: 5-8 }\n", ["b.yml"] = bad };

        Assert.Throws<ArgumentException>(() => AscensionTables.Parse(files, AscensionYaml.Reader, new List<string>()));
    }

    [Fact]
    public void ASenderGetsAtMost128RequestsPerSecond()
    {
        var budget = new ExperienceRequestBudget();
        var now = new DateTime(2026, 1, 1);

        // Sender 7 gets 128 takes at one instant and the 129th fails 999 ms later; sender 8 has a
        // separate budget, and a full second later sender 7 is allowed again.
        Assert.All(Enumerable.Range(0, 128), _ => Assert.True(budget.Take(7, now)));
        Assert.False(budget.Take(7, now.AddMilliseconds(999)));
        Assert.True(budget.Take(8, now));
        Assert.True(budget.Take(7, now.AddSeconds(1)));
    }

    [Fact]
    public void AnEditedTableIsReloadedAfterItsDelayAndABadEditKeepsTheLastAccepted()
    {
        var player = Start();
        string file = Path.Combine(Folder("Experience"), "creatures.yml");
        // The original text is kept so finally can restore the table and wait for Boar's maximum
        // to return to 12.
        string original = File.ReadAllText(file);
        try
        {
            // Replace only works while the file holds that exact Boar line; otherwise the edit
            // changes nothing and Until times out.
            File.WriteAllText(file, original.Replace("Boar: { level: 1, xp: 8-12 }", "Boar: { level: 1, xp: 500 }"));
            Assert.True(Until(() => AscensionPlugin.Experience.Sources["creatures"].Prefabs["Boar"].Max == 500));
            // Boar's 700 is valid, but the Wraith range 9-1 is not, so the whole edit must be
            // rejected and Boar stay at 500.
            File.WriteAllText(file, original.Replace("Boar: { level: 1, xp: 8-12 }", "Boar: { level: 1, xp: 700 }\n  Wraith: { level: 1, xp: 9-1 }"));
            Assert.False(Until(() => AscensionPlugin.Experience.Sources["creatures"].Prefabs["Boar"].Max == 700, 2));

            // The kill pays exactly 500, the single value of the last accepted table.
            Assert.Equal(500, Gain(() => ExperienceHost.Hit(ExperienceHost.Creature("Boar", Near, 10f), player, 30f)));
        }
        finally
        {
            File.WriteAllText(file, original);
            Until(() => AscensionPlugin.Experience.Sources["creatures"].Prefabs["Boar"].Max == 12);
        }
    }

    [Fact]
    public void AChangedSyncedSettingRebuildsTheThresholdsAfterItsDelay()
    {
        Start();
        // The entry is looked up by section and key in the plug-in's config and cast to its int
        // type.
        var entry = (BepInEx.Configuration.ConfigEntry<int>)AscensionPlugin.Instance.Config["08 - Experience", "BaseExperience"];
        long before = AscensionPlugin.Thresholds[1];
        try
        {
            entry.Value = 1000;
            // Right after the change the thresholds are unchanged; the rebuild happens only after
            // a delay, which 0.3 seconds of engine time covers.
            Assert.Equal(before, AscensionPlugin.Thresholds[1]);
            EngineLoop.Run(0.3f);
            Assert.Equal(1000, AscensionPlugin.Experience.BaseExperience);
            // Raising the base from 300 to 1000 moves the level-2 threshold up by the same 700;
            // finally sets 300 back and waits again.
            Assert.Equal(before + 700, AscensionPlugin.Thresholds[1]);
        }
        finally { entry.Value = 300; EngineLoop.Run(0.3f); }
    }

    /// <summary>
    /// The lowercase name in the first case still finds the player, so names match regardless of
    /// case; 3 added to level 1 gives 4, and every refused command leaves the level at 1.
    /// </summary>
    [Theory]
    [InlineData("va_level_add astrid 3", 4, "Astrid is now level 4.")]
    [InlineData("va_level_add Nobody 2", 1, "No player named Nobody.")]
    [InlineData("va_level_add Astrid", 1, "Usage: va_level_add <player> <amount>")]
    [InlineData("va_level_add Astrid 1001", 1, "The amount must be from 1 to 1000.")]
    public void ConsoleCommandsChangeTheNamedPlayersLevel(string line, int level, string reply)
    {
        Start();
        var console = Console.instance ? Console.instance : new GameObject("Console").AddComponent<Console>();
        // Only lines printed after this count are examined, and the last of them is the command's
        // reply.
        int printed = console.m_chatBuffer.Count;

        console.TryRunCommand(line);

        Assert.Equal(level, AscensionProgression.Level);
        Assert.Equal(reply, console.m_chatBuffer.Skip(printed).Last());
    }

    [Fact]
    public void ARemoteAdminsCommandIsSentToTheTargetsClientAndANonAdminIsRefused()
    {
        Start();
        using var admin = new ExperienceHost.Peer("Bjorn", 2002L, "host-bjorn");
        // Both peers connect through the server's normal new-connection path; the target reports
        // level 9 in its replies to apply requests.
        using var target = new ExperienceHost.Peer("Carl", 3003L, "host-carl") { Level = 9 };

        // The first command is sent before the admin's host is on the admin list and must be
        // refused without reaching the target.
        admin.Command("add", "Carl", 2);
        // The admin list holds the host given to the peer's socket; finally removes it so later
        // tests see no extra admin.
        ZNet.instance.m_adminList.Add("host-bjorn");
        try { admin.Command("add", "Carl", 2); }
        finally { ZNet.instance.m_adminList.Remove("host-bjorn"); }

        Assert.Equal(new[] { "add 2" }, target.Applied);
        // The refusal comes first, then the done message with the level the target reported, then
        // the sent notice.
        Assert.Equal(new[] { "$va_cmd_notadmin", "$va_cmd_done Carl 9", "$va_cmd_sent Carl" }, admin.Messages);
    }

    [Fact]
    public void AClientAppliesTheServersLevelChangeAndRepliesWithItsNewLevel()
    {
        Start();
        var server = new ZNetPeer(new GameHost.Socket("host-server"), true) { m_uid = 4004L };
        var replies = new List<string>();
        string id = Guid.NewGuid().ToString("N");
        // With the server flag off this instance acts as a client receiving the server's request;
        // finally restores it to server.
        ZNet.instance.m_isServer = false;
        try
        {
            ZNet.instance.OnNewConnection(server);
            server.m_rpc.Register<ZPackage>("VAsc_Admin_Result_2", (_, package) => replies.Add(package.ReadString() + " " + package.ReadInt()));
            // Same layout the Peer handler reads: request id, mode, amount.
            var apply = new ZPackage(); apply.Write(id); apply.Write("add"); apply.Write(2);
            server.m_rpc.Invoke("VAsc_Admin_Apply_2", apply);
        }
        finally { ZNet.instance.Disconnect(server); ZNet.instance.m_isServer = true; }

        Assert.Equal(3, AscensionProgression.Level);
        // Level 1 plus 2 gives 3, and the reply carries back the request's id with that new level.
        Assert.Equal(new[] { id + " 3" }, replies);
    }

    [Fact]
    public void EquippingAnItemWithUnmetRequirementsIsRefusedWithADenial()
    {
        var player = Start();
        var bow = ExperienceHost.Item("BowHuntsman", ItemDrop.ItemData.ItemType.Bow);
        player.GetInventory().AddItem(bow);
        try
        {
            // With the bypass off the bow is refused with a denial message and its tooltip names
            // the requirement; turning the bypass on lets the same bow be equipped.
            AscensionPlugin.AdminBypass.Value = false;
            Assert.False(player.EquipItem(bow));
            Assert.Equal("Requires Hunter 20.", player.m_messages.Last());
            Assert.Contains("Hunter", ItemDrop.ItemData.GetTooltip(bow, 1, false, 0f, -1, false));
            AscensionPlugin.AdminBypass.Value = true;
            Assert.True(player.EquipItem(bow));
        }
        finally { player.UnequipItem(bow); player.GetInventory().RemoveItem(bow); AscensionPlugin.AdminBypass.Value = true; }
    }

    [Fact]
    public void ARequirementFileEditIsReloadedAndABadFileKeepsThePreviousRules()
    {
        var player = Start();
        string file = Path.Combine(Folder("Requirements"), "zz_test.yml");
        var wall = ExperienceHost.Piece("stone_wall_2x1");
        AscensionPlugin.AdminBypass.Value = false;
        try
        {
            // A blocked rule for the wall must make it unbuildable once the watcher reloads the
            // file.
            File.WriteAllText(file, "items:\n  stone_wall_2x1: { blocked: true }\n");
            Assert.True(Until(() => !player.HaveRequirements(wall, Player.RequirementMode.CanBuild)));
            // This second version of the file is expected to be rejected, so within 2 seconds no
            // unblocked rule appears and the wall stays unbuildable.
            File.WriteAllText(file, "items:\n  stone_wall_2x1: { classes: [nobody] }\n");
            Assert.False(Until(() => AscensionRequirements.Items.TryGetValue("stone_wall_2x1", out var rule) && !rule.Blocked, 2));
            Assert.False(player.HaveRequirements(wall, Player.RequirementMode.CanBuild));
        }
        finally
        {
            // Deleting the file and waiting until the rule is gone keeps the block from reaching
            // later tests.
            File.Delete(file);
            Until(() => !AscensionRequirements.Items.ContainsKey("stone_wall_2x1"));
            AscensionPlugin.AdminBypass.Value = true;
        }
    }

    [Fact]
    public void TheMarketplaceTickAppliesPendingRewardsAndPublishesTheLevel()
    {
        var player = Start();
        // An empty PluginInfo under the marketplace plug-in's id makes the mod treat that plug-in
        // as installed; finally removes it.
        BepInEx.Bootstrap.Chainloader.PluginInfos["MarketplaceAndServerNPCs"] = new PluginInfo();
        try
        {
            // A pending reward of 2 levels; after 2.1 seconds of engine time the tick has applied
            // it, removed the pending key and published level 3.
            player.m_customData["kgMarketplaceValue@AscensionLevel_Add"] = "2";
            EngineLoop.Run(2.1f);
            Assert.Equal(3, AscensionProgression.Level);
            Assert.False(player.m_customData.ContainsKey("kgMarketplaceValue@AscensionLevel_Add"));
            Assert.Equal("3", player.m_customData["kgMarketplaceValue@AscensionLevel"]);
        }
        finally { BepInEx.Bootstrap.Chainloader.PluginInfos.Remove("MarketplaceAndServerNPCs"); }
    }
}
