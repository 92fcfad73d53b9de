// The passive trees, progression windows and HUD, driven as the game drives them: the player's
// spawn with a stored record, the Hud and EnemyHud updates, the HUD bar's buttons, the tree nodes,
// the windows' tabs and the Escape key.
using System.Linq;
using UnityEngine;
using Xunit;
using static ProgressionHost;

namespace VikingsAscension.Tests;

public class ProgressionTests
{
    /// <summary>
    /// Experience that reaches the given level: level 1 reads Thresholds[0], so Threshold(4) is
    /// Thresholds[3]. Host.Start() is tested as a Unity object first, so the plug-in is up before
    /// Thresholds is read; the result is 0 only if no plug-in comes back.
    /// </summary>
    static long Threshold(int level) => Host.Start() ? AscensionPlugin.Thresholds[level - 1] : 0;
    /// <summary>
    /// Id of the first root node in the combat tree's list, used as the learned starting point in
    /// most records.
    /// </summary>
    static string Root => AscensionPlugin.Tree.Nodes.First(n => n.Root).Id;
    /// <summary>
    /// Stored progression string: a leading 1, the experience, then node ids joined by commas, so
    /// Record(4, Root, "no-such-node") gives "1|&lt;Thresholds[3]&gt;|&lt;root
    /// id&gt;,no-such-node".
    /// </summary>
    static string Record(int level, params string[] ids) => $"1|{Threshold(level)}|{string.Join(",", ids)}";

    /// <summary>The plug-in and HUD up, no window open, the local player spawned with the record.</summary>
    static Player Start(string record)
    {
        Host.Start();
        BuildHud();
        // Reuses the local player from an earlier test while it is alive, so a new player is
        // spawned only when none is usable.
        var player = Player.m_localPlayer && !Player.m_localPlayer.IsDead() ? Player.m_localPlayer : GameHost.SpawnPlayer();
        // Closes any window an earlier test left open, so Shown() starts empty.
        if (AscensionUI.IsOpen) Escape();
        // Every test starts holding no coins; the refused-refund test relies on this.
        player.GetInventory().RemoveItem("$item_coins", int.MaxValue);
        Spawn(player, record);
        // A settings rebuild another test left pending (0.2 s) runs before any window opens.
        Frames(15);
        return player;
    }

    static GameObject OpenTree(int button)
    {
        // Bar index 0 opens the combat tree and 1 the exploration tree; the 20 frames let the
        // window come up before it is looked up by name.
        Press(Bar(button));
        Frames(20);
        return Window(TreeWindow);
    }

    [Fact]
    public void SpawnLoadsTheRecordDropsUnknownNodesAndSavesIt()
    {
        // Experience equal to Threshold(4) must give exactly level 4, the unknown id is dropped on
        // load, and the rewritten record holds only the root.
        var player = Start(Record(4, Root, "no-such-node"));

        Assert.Equal(4, AscensionProgression.Level);
        Assert.Equal(new[] { Root }, AscensionProgression.AllLearned);
        Assert.Equal(Record(4, Root), player.m_customData[AscensionProgression.DataKey]);
    }

    [Theory]
    [InlineData("2|10|")]
    public void SpawnWithABadRecordKeepsABackupAndStartsFresh(string record)
    {
        // A record the mod rejects is copied under DataKey + ".backup" and replaced by the fresh
        // "1|0|" with zero experience.
        var player = Start(record);

        Assert.Equal(record, player.m_customData[AscensionProgression.DataKey + ".backup"]);
        Assert.Equal(0, AscensionProgression.TotalExperience);
        Assert.Equal("1|0|", player.m_customData[AscensionProgression.DataKey]);
    }

    [Fact]
    public void SpawnTrimsLearnedNodesToTheLevelBudget()
    {
        var links = PassiveGraph.Adjacency(AscensionPlugin.Tree.Nodes);
        // Builds a 12-node path outward from the root, each node adjacent to the previous one,
        // skipping ids already taken and any containing "entry".
        var chain = new[] { Root }.ToList();
        while (chain.Count < 12) chain.Add(links[chain[^1]].First(id => !chain.Contains(id) && !id.Contains("entry")));
        // The chain is stored at level 1, and the assertions check what is kept against the
        // level-1 point budget.
        Start(Record(1, chain.ToArray()));

        Assert.Contains(Root, AscensionProgression.AllLearned);
        Assert.True(AscensionProgression.LearnedCost(TreeKind.Combat) <= AscensionRules.PointBudget(1));
        // Sorting the kept ids by chain position must give a prefix of the chain, so trimming
        // removes from the far end and never a node between the root and a kept one.
        Assert.Equal(chain.Take(AscensionProgression.AllLearned.Count()), AscensionProgression.AllLearned.OrderBy(chain.IndexOf));
    }

    [Fact]
    public void ExperienceRaisesTheLevelAtEachThresholdAndStopsAtTheLast()
    {
        var player = Start(Record(2));

        // From level 2, adding exactly Threshold(3) - Threshold(2) returns the full amount and
        // lands on level 3; with no learned nodes, the available combat points equal the whole
        // level-3 budget.
        Assert.Equal((int)(Threshold(3) - Threshold(2)), AscensionAPI.AscensionAddExperience((int)(Threshold(3) - Threshold(2))));
        Assert.Equal(3, AscensionProgression.Level);
        Assert.Equal(AscensionRules.PointBudget(3), AscensionProgression.AvailablePoints(TreeKind.Combat));
        long last = AscensionPlugin.Thresholds[^1];
        // int.MaxValue is capped: only the gap to the last threshold is added and returned. After
        // that, further experience returns 0 and the record stays at the last threshold.
        Assert.Equal((int)(last - Threshold(3)), AscensionAPI.AscensionAddExperience(int.MaxValue));
        Assert.Equal(0, AscensionAPI.AscensionAddExperience(1));
        Assert.Equal($"1|{last}|", player.m_customData[AscensionProgression.DataKey]);
    }

    [Fact]
    public void HudShowsTheBarTheExperienceBarAndEnemyLevels()
    {
        var player = Start(Record(5));
        // A creature named Troll two units beside the player; the two frames let Hud and EnemyHud
        // run their updates.
        var troll = Creature(player, "Troll", 2f);
        Frames(2);

        var hud = Hud.instance.m_rootObject;
        Assert.True(Shown(hud, "VAsc_Bar"));
        Assert.Equal("5", Text(Find(hud, "VAsc_Bar"), "Value"));
        Assert.True(Shown(hud, "VAsc_ExperienceBar"));
        // The enemy plate shows the troll's level in brackets and, against a level-5 player, the
        // Above colour.
        var label = Find(EnemyHud.instance.m_huds[troll].m_gui, "VAsc_Level").GetComponent<TMPro.TMP_Text>();
        Assert.Equal("[20]", label.text);
        Assert.Equal(AscensionEnemyLevel.Above, label.color);
        // The troll is destroyed and a frame stepped so the creature is gone before later tests.
        Object.Destroy(troll.gameObject);
        Frames(1);
    }

    [Fact]
    public void CombatTreePicksConfirmsAndAppliesTheBonuses()
    {
        Start(Record(6, Root));
        var tree = OpenTree(0);
        Assert.Equal(TreeWindow, Shown());

        // Next picks an unlearned node adjacent to a learned one. Hovering shows the tooltip, a
        // left click picks the node, PickAttribute answers the overlay only if it opened, and the
        // first stats button confirms.
        var next = Next(tree);
        next.OnPointerEnter(Left);
        Assert.True(Shown(tree, "Tooltip"));
        next.OnPointerClick(Left);
        PickAttribute(tree, 0);
        Press(StatsButtons(tree)[0]);

        Assert.Contains(next.Node.Id, AscensionProgression.Learned(TreeKind.Combat));
        // The 1 subtracted stands for the root learned in the record, so the root is taken to cost
        // one point.
        Assert.Equal(AscensionRules.PointBudget(6) - 1 - next.Node.Cost, AscensionProgression.AvailablePoints(TreeKind.Combat));
        // A road node chosen with the first attribute must raise strength; any other node must
        // make each of its effect keys positive.
        Assert.All(next.Node.Travel ? new[] { "strength" } : next.Node.Effects.Keys.ToArray(),
            effect => Assert.True(AscensionPassives.Get(effect) > 0f));
    }

    [Fact]
    public void ANodeBeyondThePointsIsNotPicked()
    {
        Start(Record(1, Root));
        var tree = OpenTree(0);

        // A keystone in the root's group, clicked at level 1 with only the root learned;
        // confirming must change nothing and leave the confirm button disabled.
        var far = tree.GetComponentsInChildren<AscensionNodeInput>(true).First(i => i.Node.Keystone && i.Node.Group == AscensionPlugin.Tree.Nodes.First(n => n.Id == Root).Group);
        far.OnPointerClick(Left);
        Press(StatsButtons(tree)[0]);

        Assert.Equal(new[] { Root }, AscensionProgression.AllLearned);
        Assert.False(StatsButtons(tree)[0].Interactable);
    }

    [Fact]
    public void AttributeChangeRefundAndRespecArePaidAndUnlearn()
    {
        var player = Start(Record(6, Root));
        var tree = OpenTree(0);
        // A road node adjacent to the root is learned with the first attribute; the coins are
        // given only afterwards, so paid counts just the later change.
        var road = tree.GetComponentsInChildren<AscensionNodeInput>(true).First(i => i.Node.Travel && PassiveGraph.Adjacency(AscensionPlugin.Tree.Nodes)[Root].Contains(i.Node.Id));
        road.OnPointerClick(Left);
        PickAttribute(tree, 0);
        Press(StatsButtons(tree)[0]);
        GiveCoins(player, 999);

        // Clicking the learned road again reopens the overlay. Choosing the third attribute and
        // pressing the first of its buttons changes it to Intelligence, and the coins paid must
        // equal Price for the combat tree at the node's cost.
        road.OnPointerClick(Left);
        PickAttribute(tree, 2);
        Press(Find(tree, "AttributeChoice").Find("Choices/Content/Buttons").GetComponentsInChildren<AscensionButton>(true)[0]);
        Assert.Equal(PassiveAttribute.Intelligence, AscensionProgression.Attributes[road.Node.Id]);
        int paid = 999 - Coins(player);
        Assert.Equal(AscensionRespec.Price(TreeKind.Combat, road.Node.Cost), paid);

        // One right click leaves the node learned; only the second unlearns it, and the
        // intelligence passive it gave drops back to 0.
        road.OnPointerClick(Right);
        Assert.Contains(road.Node.Id, AscensionProgression.AllLearned);
        road.OnPointerClick(Right);
        Assert.Equal(new[] { Root }, AscensionProgression.AllLearned);
        Assert.Equal(0f, AscensionPassives.Get("intelligence"));

        // The respec button also needs two presses; it clears every learned node and the primary
        // class, and is then disabled.
        var respec = Find(tree, "Respec").GetComponentInChildren<AscensionButton>(true);
        Press(respec);
        Press(respec);
        Assert.Empty(AscensionProgression.AllLearned);
        Assert.Equal("", AscensionProgression.PrimaryClass);
        Assert.False(respec.Interactable);
    }

    [Fact]
    public void RefundWithoutTheItemIsRefused()
    {
        var player = Start(Record(6, Root));
        var tree = OpenTree(0);
        var next = Next(tree);
        next.OnPointerClick(Left);
        PickAttribute(tree, 0);
        Press(StatsButtons(tree)[0]);

        next.OnPointerClick(Right);
        next.OnPointerClick(Right);

        // Start emptied the coins, so the price is blocked and both right clicks leave the node
        // learned.
        Assert.Equal(0, Coins(player));
        Assert.NotEqual(RespecBlock.None, AscensionRespec.Block(AscensionRespec.Price(TreeKind.Combat, next.Node.Cost)));
        Assert.Contains(next.Node.Id, AscensionProgression.AllLearned);
    }

    [Fact]
    public void ExplorationTreeOpensFromTheBarAndConfirmsABranch()
    {
        Start(Record(3));
        // Bar index 1 sets the tree window to the exploration kind.
        var tree = OpenTree(1);
        Assert.Equal(TreeKind.Exploration, AscensionTree.Kind);

        // A root branch is confirmed without an attribute choice: only it is learned, the
        // exploration data owns it, and its cost comes out of the level-3 exploration budget.
        var branch = tree.GetComponentsInChildren<AscensionNodeInput>(true).First(i => i.Node.Root);
        branch.OnPointerClick(Left);
        Press(StatsButtons(tree)[0]);

        Assert.Equal(new[] { branch.Node.Id }, AscensionProgression.Learned(TreeKind.Exploration));
        Assert.True(AscensionExplorationData.Owns(branch.Node.Id));
        Assert.Equal(AscensionRules.ExplorationBudget(3) - branch.Node.Cost, AscensionProgression.AvailablePoints(TreeKind.Exploration));
    }

    [Fact]
    public void RequirementsWindowRedrawsOnTypeAndGroupSelection()
    {
        Start(Record(1));
        // AddRequirementItems adds a bow, a sword and a padded cuirass. Cards counts only active
        // Item entries, because the lookup leaves out inactive children.
        AddRequirementItems();
        Press(Bar(2));
        Frames(20);
        var window = Window(RequirementsWindow);
        int Cards() => window.GetComponentsInChildren<Transform>().Count(t => t.name == "Item");
        Assert.Equal(RequirementsWindow, Shown());
        Press(Side(window, "$va_req_type_weapons"));
        Frames(1);
        // The weapons type shows the bow and the sword, the tab whose label starts with Bows
        // narrows this to one, and armor shows the cuirass under an uppercased heading; one frame
        // follows each press for the redraw.
        Assert.Equal(2, Cards());

        Press(Find(window, "Tabs").GetComponentsInChildren<AscensionButton>().First(b => b.Label.text.StartsWith("Bows")));
        Frames(1);
        Assert.Equal(1, Cards());
        Press(Side(window, "$va_req_type_armor"));
        Frames(1);
        Assert.StartsWith(AscensionKit.L("$va_req_type_armor").ToUpperInvariant(), Text(window, "Heading"));
        Assert.Equal(1, Cards());
    }

    [Fact]
    public void CompendiumOpensFromTheBarAndSwitchesSections()
    {
        Start(Record(1));
        Press(Bar(4));
        Frames(20);
        var window = Window(CompendiumWindow);
        Assert.Equal(CompendiumWindow, Shown());

        Press(Side(window, "$va_compendium_stones"));
        Frames(1);
        Assert.Equal(AscensionKit.L("$va_compendium_stones").ToUpperInvariant(), Text(window, "Heading"));
        // The stones section lists one Entry per evolution stone, and a second press of bar button
        // 4 closes the compendium again.
        Assert.Equal(AscensionEvolutionStones.Count, window.GetComponentsInChildren<Transform>().Count(t => t.name == "Entry"));
        Press(Bar(4));
        Frames(20);
        Assert.Equal("", Shown());
    }

    [Fact]
    public void TabsSwitchWindowsAndEscapeClosesThemBeforeTheGameMenu()
    {
        Start(Record(1));
        var tree = OpenTree(0);

        Press(Tab(tree, "$va_compendium_title"));
        // Switching is already true right after the tab press, before the frames that finish the
        // swap.
        Assert.True(AscensionScreen.Switching);
        Frames(20);
        Assert.Equal(CompendiumWindow, Shown());
        Press(Tab(Window(CompendiumWindow), "$va_exploration"));
        Frames(20);
        Assert.Equal(TreeWindow, Shown());
        Assert.Equal(TreeKind.Exploration, AscensionTree.Kind);

        // The first Escape closes the progression windows without opening the game menu; the
        // second opens the menu and the third closes it.
        Escape();
        Assert.Equal("", Shown());
        Assert.False(AscensionUI.IsOpen);
        Assert.False(Menu.IsVisible());
        Escape();
        Assert.True(Menu.IsVisible());
        Escape();
        Assert.False(Menu.IsVisible());
    }
}
