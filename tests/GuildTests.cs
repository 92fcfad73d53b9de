// The guild jobs as the game drives them: the local player (the listen host) in a world of its
// own per test, a second member as a simulated peer, commands through AscensionGuilds.Send and the
// peer's RPCs, the engine stepped so the plug-in's TickServices runs.
using System;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

namespace VikingsAscension.Tests;

public class GuildTests
{
    static Player Enter(string world)
    {
        // Host.Start runs first; GuildHost.Enter then builds the HUD and reuses the living local
        // player or spawns a new one, so the tests in this class share one player.
        Host.Start();
        // The world name gets the first six hex characters of a new Guid, such as
        // "commands-3f9a1c". GuildHost.Enter takes both m_worldName and m_worldUID from it, so
        // every call lands in a fresh world with an empty guild folder and no guild state carried
        // over from an earlier test.
        return GuildHost.Enter(world + "-" + Guid.NewGuid().ToString("N")[..6]);
    }

    static void CreateWolves(bool hud = false)
    {
        // The local player creates the guild with Recruiting set by flag. Most tests expect the
        // name Wolves, the colour 3366CC and Astrid as leader.
        GuildHost.Send("create", name: "Wolves", icon: "shield_03", color: "3366CC", flag: true);
        // The guild HUD is only drawn after show_hud. Without it GuildHost.HudRows returns
        // "(hidden)".
        if (hud) GuildHost.Send("show_hud", flag: true);
    }

    static void Join(GuildHost.Peer peer)
    {
        // The peer's MemberId must already be known from the snapshot's player list.
        // AscensionGuilds.Own must be set, so call this only after a guild exists.
        GuildHost.Send("invite", target: peer.MemberId);
        peer.Send("acceptinvite", target: AscensionGuilds.Own.Id);
    }

    /// <summary>
    /// The folder follows the current world name passed through GuildFiles.Clean. Renaming the
    /// world therefore points this at another folder.
    /// </summary>
    static string Folder => Path.Combine(AscensionPlugin.GuildDirectory, GuildFiles.Clean(ZNet.instance.GetWorldName()));

    [Fact]
    public void CommandsChangeTheRosterWithTheirStatus()
    {
        Enter("commands");
        using var bjorn = GuildHost.AddPeer("Bjorn", 2002L, "76561190000000002");
        // A blank name is refused before anything is created, and the status reports the length
        // rule.
        GuildHost.Send("create", name: " ");
        Assert.Equal("The name needs 3 to 32 characters and the description at most 400, without < or >.", GuildHost.LastStatus);
        CreateWolves();
        Assert.Equal("Done.", GuildHost.LastStatus);
        Assert.Equal("ok", bjorn.Send("apply", target: AscensionGuilds.Own.Id));
        GuildHost.Send("accept", target: AscensionGuilds.Own.Applications.Single().Id);
        // One promotion takes Bjorn from his joining rank to Veteran.
        GuildHost.Send("promote", target: bjorn.MemberId);
        Assert.Equal("Astrid Leader, Bjorn Veteran", GuildHost.Members());
        // Snapshot.Self is Astrid's member id. Bjorn, a Veteran, may not kick her.
        Assert.Equal("permission", bjorn.Send("kick", target: AscensionGuilds.Snapshot.Self));
        GuildHost.Send("leave");
        // While another member remains, the leader cannot leave without first handing over the
        // lead.
        Assert.Equal("Make another member leader first.", GuildHost.LastStatus);
        GuildHost.Send("kick", target: bjorn.MemberId);
        Assert.Equal("Astrid Leader", GuildHost.Members());
        // A kicked member can be invited again, and accepting brings the roster back to two.
        GuildHost.Send("invite", target: bjorn.MemberId);
        Assert.Equal("Invitation sent.", GuildHost.LastStatus);
        Assert.Equal("ok", bjorn.Send("acceptinvite", target: AscensionGuilds.Own.Id));
        Assert.Equal(2, AscensionGuilds.Own.Members.Count);
    }

    [Fact]
    public void GuildsAreSavedPerWorldAndReloaded()
    {
        Enter("files");
        string world = ZNet.instance.m_worldName;
        CreateWolves();
        string file = Directory.GetFiles(Folder, "*.yml").Single();
        Assert.Contains("name: Wolves", File.ReadAllText(file));

        // Changing both the name and the UID and running past two seconds lets the plug-in notice
        // the new world and unload the guilds. Restoring both values loads them back from the
        // files.
        ZNet.instance.m_worldName = world + "-other";
        ZNet.instance.m_worldUID++;
        EngineLoop.Run(2.1f);
        Assert.Null(AscensionGuilds.Own);
        Assert.Empty(AscensionGuilds.Catalog);

        ZNet.instance.m_worldName = world;
        ZNet.instance.m_worldUID--;
        EngineLoop.Run(2.1f);
        Assert.Equal("Wolves", AscensionGuilds.Own?.Name);
        GuildHost.Send("leave");
        // When the last member leaves, the guild's file is deleted as well.
        Assert.False(File.Exists(file));
    }

    [Fact]
    public void SnapshotsGoThroughTheSyncedValueAndAreResentUntilAcknowledged()
    {
        Enter("snapshots");
        using var bjorn = GuildHost.AddPeer("Bjorn", 2002L, "76561190000000002");
        EngineLoop.Run(2.1f); // Astrid's first heartbeat gives her level
        // With acknowledgements off, the peer still records each snapshot but never sends
        // VAsc_Guild_StateAck.
        bjorn.Acknowledge = false;
        Assert.Equal("ok", bjorn.Send("create", name: "Ravens", icon: "shield_07", color: "AA2222"));
        int sent = bjorn.Snapshots.Count;
        Assert.Contains(GuildHost.SyncedEntries().Values, entry => entry.Contains("name: Ravens"));
        Assert.Equal("Bjorn", AscensionGuilds.Catalog.Values.Single().Leader);

        EngineLoop.Run(2.1f);
        // An unacknowledged snapshot is not resent within 2.1 seconds of engine time.
        Assert.Equal(sent, bjorn.Snapshots.Count);
        bjorn.Acknowledge = true;
        // The resend comes only after this 4.1 seconds of real sleep. The resent snapshot is
        // acknowledged, so the further 4.2 seconds bring no more.
        System.Threading.Thread.Sleep(4100);
        EngineLoop.Run(2.1f);
        Assert.Equal(sent + 1, bjorn.Snapshots.Count);
        EngineLoop.Run(4.2f);
        Assert.Equal(sent + 1, bjorn.Snapshots.Count);
        // The last snapshot's top-level "guild" field holds the id of the only guild in the
        // catalog.
        Assert.Equal(AscensionGuilds.Catalog.Keys.Single(), GuildHost.Field(bjorn.Snapshots.Last(), "guild"));
    }

    [Fact]
    public void WindowTabsDrawFromTheSnapshot()
    {
        Enter("window");
        CreateWolves();
        AscensionGuildWindow.Open();
        EngineLoop.Run(1f); // a window still open closes first
        try
        {
            Assert.True(AscensionGuildWindow.IsOpen);
            Assert.True(GuildWindowHost.Click("All guilds"));
            EngineLoop.Step();
            Assert.Contains("Wolves", GuildWindowHost.Text(3));
            Assert.True(GuildWindowHost.Click("My guild"));
            EngineLoop.Step();
            Assert.Equal("MY GUILD", GuildWindowHost.Heading);
            Assert.True(GuildWindowHost.Click("Quests"));
            EngineLoop.Step();
            Assert.Contains("0/2", GuildWindowHost.Text(1));
            Assert.True(GuildWindowHost.Click("Start"));
            Assert.Equal("Done.", GuildHost.LastStatus);
        }
        finally { AscensionGuildWindow.Close(); }
    }

    [Fact]
    public void WindowOffersTheActionsTheRosterAllowsEachRank()
    {
        Enter("ranks");
        using var bjorn = GuildHost.AddPeer("Bjorn", 2002L, "76561190000000002");
        using var erik = GuildHost.AddPeer("Erik", 3003L, "76561190000000003");
        CreateWolves();
        // Stepping the engine before each click lets the window redraw after the previous command,
        // so buttons reflect the current ranks.
        bool Click(string label) { EngineLoop.Step(); return GuildWindowHost.Click(label); }
        Join(bjorn);
        AscensionGuildWindow.Open();
        EngineLoop.Run(1f);
        try
        {
            Assert.True(Click("My guild"));
            Assert.False(Click("Demote"));
            // Three promotions take Bjorn through Veteran and Officer to CoLeader. Promote stays
            // offered until then.
            for (int i = 0; i < 3; i++) Assert.True(Click("Promote"));
            Assert.Equal("Astrid Leader, Bjorn CoLeader", GuildHost.Members());

            // Astrid steps down to officer, then to veteran, with Erik below her.
            Join(erik);
            // The transfer makes Bjorn leader, so the demotions of Astrid that follow are his
            // commands, sent over his RPC.
            GuildHost.Send("transfer", target: bjorn.MemberId);
            Assert.Equal("ok", bjorn.Send("demote", target: AscensionGuilds.Snapshot.Self));
            Assert.False(Click("Kick"));
            Assert.False(Click("Edit guild"));
            Assert.Equal("ok", bjorn.Send("demote", target: AscensionGuilds.Snapshot.Self));
            Assert.True(Click("Quests"));
            Assert.False(Click("Start"));
        }
        finally { AscensionGuildWindow.Close(); }
    }

    [Fact]
    public void QuestCountsKillsAndCompletesWithPointsAndCooldown()
    {
        var player = Enter("quests");
        CreateWolves();
        GuildHost.Send("quest_start", target: "boar_hunt");
        // Nineteen kills leave the hunt one short, so it is still open.
        for (int i = 0; i < 19; i++) GuildHost.Kill(player, "Boar");
        EngineLoop.Run(2.1f); // counts reach the snapshot with the next publish
        Assert.Equal(19, AscensionGuilds.Snapshot.Quests.Single(q => q.Id == "boar_hunt").Targets.Single().Count);
        // The twentieth kill completes the quest at once, without a publish. It adds 10 points and
        // puts the quest on cooldown.
        GuildHost.Kill(player, "Boar");
        Assert.Equal(10, AscensionGuilds.Own.Points);
        Assert.Equal("cooldown", AscensionGuilds.Snapshot.Quests.Single(q => q.Id == "boar_hunt").State);
        GuildHost.Send("quest_start", target: "boar_hunt");
        Assert.Equal("That quest is still recharging.", GuildHost.LastStatus);
    }

    [Fact]
    public void ChatCommandIsShownToTheGuild()
    {
        Enter("chat");
        // The game console is reused if it exists, otherwise created, because the g command runs
        // through it.
        var console = Console.instance ? Console.instance : new GameObject("Console").AddComponent<Console>();
        console.TryRunCommand("g hello");
        Assert.Equal("You are not in a guild.", console.m_chatBuffer.Last());
        CreateWolves();
        // The message body loses its < and > characters, so "<b>the</b>" reaches chat as "bthe/b".
        // Only the prefix keeps markup, coloured with the guild colour.
        console.TryRunCommand("g Meet at <b>the</b> longhouse");
        EngineLoop.Step();
        Assert.Equal("<color=#3366CC>[Wolves] Astrid</color>: Meet at bthe/b longhouse", Chat.instance.m_chatBuffer.Last());
    }

    [Fact]
    public void HudListsGuildmatesAndTheMapMarksGuildPinsAndPings()
    {
        Enter("hud");
        using var bjorn = GuildHost.AddPeer("Bjorn", 2002L, "76561190000000002");
        CreateWolves(hud: true);
        Join(bjorn);
        // The heartbeat shares Bjorn's position and reports 80 of 120 health, which the HUD row
        // then shows.
        bjorn.Heartbeat(80f, 120f);
        EngineLoop.Run(2.1f);
        Assert.Equal("Wolves | Bjorn | 80 / 120", GuildHost.HudRows());
        Assert.Equal("<Wolves>", GuildHost.NameTag(bjorn.Character));

        // Holding Left Shift while pinging makes it a guild ping. It is marked on Astrid's map and
        // routed once to Bjorn as VAsc_Guild_MapPing.
        Input.SimulateKey(KeyCode.LeftShift, true);
        Chat.instance.SendPing(new Vector3(40f, 0f, 60f));
        Input.ReleaseKey(KeyCode.LeftShift);
        EngineLoop.Step();
        Assert.Contains("Bjorn (guild)", GuildHost.Pins());
        Assert.EndsWith("ping pins [Astrid (guild)]", GuildHost.Pins());
        Assert.Single(bjorn.Net.m_routedRpcs, r => r.m_methodHash == "VAsc_Guild_MapPing".GetStableHashCode());
    }

    [Theory]
    [InlineData(false, 0f)]
    [InlineData(true, 15f)]
    public void GuildmatesHitEachOtherOnlyWithFriendlyFireOrAreaAttacks(bool friendlyFire, float lost)
    {
        var player = Enter("pvp");
        using var bjorn = GuildHost.AddPeer("Bjorn", 2002L, "76561190000000002");
        CreateWolves();
        Join(bjorn);
        float health = player.GetHealth();
        // The setting is static and shared by all tests, so the finally block always turns it off
        // again.
        AscensionPlugin.GuildFriendlyFire.Value = friendlyFire;
        // A direct 15 slash hit costs Astrid health only when friendly fire is on, giving 0 or 15
        // in the two cases.
        try { GuildHost.Hit(bjorn.Character, player, 15f); }
        finally { AscensionPlugin.GuildFriendlyFire.Value = false; }
        Assert.Equal(health - lost, player.GetHealth());
        // The area attack lands either way, so the expected health drops by another 5.
        GuildHost.AreaHit(bjorn.Character, player, 5f);
        Assert.Equal(health - lost - 5f, player.GetHealth());
    }

    [Fact]
    public void ApiReportsLevelAndGuildAndGrants()
    {
        Enter("api");
        // Without a guild the API reports id 0.
        Assert.Equal(0, AscensionAPI.AscensionGetOwnGuildId());
        CreateWolves();
        Assert.Equal(AscensionGuilds.NumericId(AscensionGuilds.Own.Id), AscensionAPI.AscensionGetOwnGuildId());
        int level = AscensionAPI.AscensionGetLevel();
        Assert.Equal(level + 1, AscensionAPI.AscensionAddLevel(1));
        // A negative experience amount returns 0.
        Assert.Equal(0, AscensionAPI.AscensionAddExperience(-5));
    }

    [Fact]
    public void ResentCommandReplaysItsResultWithoutRunningAgain()
    {
        Enter("resend");
        using var bjorn = GuildHost.AddPeer("Bjorn", 2002L, "76561190000000002");
        // Request ids 77 and 78 are fixed, so the third call repeats request 77.
        Assert.Equal("ok", bjorn.Send("create", name: "Ravens", icon: "shield_07", color: "AA2222", request: 77));
        Assert.Equal("ok", bjorn.Send("leave", request: 78));
        // The server replays the stored "ok" for request 77 without creating Ravens again. The
        // catalog stays empty after the leave.
        Assert.Equal("ok", bjorn.Send("create", name: "Ravens", icon: "shield_07", color: "AA2222", request: 77));
        Assert.Empty(AscensionGuilds.Catalog);
    }

    // The roster's rank and capacity rules, straight on a full roster (capacity 4): leader a,
    // co-leader b, officer c, veteran e; d has no guild and an expired invitation.
    [Theory]
    [InlineData("b", "promote", "c", "permission")] // a co-leader cannot make another co-leader
    [InlineData("a", "promote", "b", "permission")] // nobody is promoted to leader
    [InlineData("a", "demote", "c", "ok")]
    [InlineData("a", "demote", "e", "permission")] // veterans are not demoted further
    [InlineData("c", "kick", "e", "permission")] // officers cannot manage
    [InlineData("b", "kick", "c", "ok")]
    [InlineData("d", "apply", "guild", "unavailable")] // the guild is full
    [InlineData("d", "acceptinvite", "guild", "expired")]
    [InlineData("b", "share_xp", "", "permission")] // leader only
    public void RosterChecksRankAndCapacity(string actor, string action, string target, string status)
    {
        // Capacity 4 with four members makes the roster full, which is why d's application is
        // refused.
        var roster = new GuildRoster { Capacity = 4 };
        // Character takes the id's first char as a number, so "a" gives 97.
        GuildMember Member(string id, GuildRank rank) => new GuildMember { Id = id, Account = "Steam_" + id, Character = id[0], Name = id, Rank = rank };
        var guild = new GuildRecord { Id = "guild", Name = "Wolves", Icon = "shield_01", Color = "3366CC", Recruiting = true,
            Members = { Member("a", GuildRank.Leader), Member("b", GuildRank.CoLeader), Member("c", GuildRank.Officer), Member("e", GuildRank.Veteran) } };
        roster.Data.Guilds.Add(guild);
        // The invitation expired one second ago, so accepting it returns expired.
        roster.Invitations["d"] = new GuildInvitation { Guild = "guild", Expires = DateTime.UtcNow.AddSeconds(-1) };
        // An actor outside the guild, here only d, is given a fresh record of rank Member.
        GuildMember self = guild.Members.Find(m => m.Id == actor) ?? Member(actor, GuildRank.Member);
        Assert.Equal(status, roster.Apply(self, new GuildCommand { Action = action, Target = target, Flag = true }, DateTime.UtcNow));
    }
}
