// The host's part for the passive trees, the progression windows and the HUD: the HUD pieces the
// game has (canvas, root, health panel, enemy plates, menu), a stored record on the local player,
// then the mod's own HUD bar buttons, tree nodes and window tabs pressed as the player would.
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using VikingsAscension;
using static ProgressionHost;

[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("VikingsAscension.Tests")]

internal static class ProgressionJobs
{
    internal static void Run(Player player)
    {
        System.Console.WriteLine("== Progression: passive trees, windows and HUD ==");
        BuildHud();

        // 1. Load/save: the spawn postfix reads a stored record and trims it to the trees.
        string root = AscensionPlugin.Tree.Nodes.First(n => n.Root).Id;
        Spawn(player, $"1|{AscensionPlugin.Thresholds[3]}|{root},no-such-node");
        System.Console.WriteLine($"Spawn load: level {AscensionProgression.Level}, experience {AscensionProgression.TotalExperience}, learned [{Learned()}]");
        int granted = AscensionAPI.AscensionAddExperience((int)((AscensionPlugin.Thresholds[5] + AscensionPlugin.Thresholds[6]) / 2 - AscensionProgression.TotalExperience));
        System.Console.WriteLine($"Experience +{granted}: level {AscensionProgression.Level}, points combat {AscensionProgression.AvailablePoints(TreeKind.Combat)}, saved \"{player.m_customData[AscensionProgression.DataKey]}\"");

        // 2. HUD: the Hud's update draws the bar and the experience bar, EnemyHud's the plate levels.
        Frames(2);
        var hud = Hud.instance.m_rootObject;
        System.Console.WriteLine($"HUD: bar shown {Shown(hud, "VAsc_Bar")} (level {Text(Find(hud, "VAsc_Bar"), "Value")}), experience bar shown {Shown(hud, "VAsc_ExperienceBar")} (level {Text(Find(hud, "VAsc_ExperienceBar"), "Level")}, fill {Find(Find(hud, "VAsc_ExperienceBar"), "Fill").GetComponent<RectTransform>().anchorMax.x:0.00})");
        var bar = Find(hud, "VAsc_Bar");
        var grip = Find(bar, "Grip").GetComponent<AscensionBarGrip>();
        var from = (Vector2)grip.Bar.position;
        grip.OnBeginDrag(new PointerEventData(null) { position = from });
        grip.OnDrag(new PointerEventData(null) { position = from + new Vector2(480f, 270f) });
        grip.OnEndDrag(new PointerEventData(null) { position = from + new Vector2(480f, 270f) });
        System.Console.WriteLine($"Bar grip dragged: BarPosition {AscensionPlugin.BarPosition.Value}, bar anchors {((RectTransform)bar).anchorMin}");
        AscensionPlugin.UIScale.Value = 1.25f;
        Frames(1);
        System.Console.WriteLine($"UI scale 1.25: bar rebuilt {Find(hud, "VAsc_Bar") != bar}, scale {Find(hud, "VAsc_Bar").localScale.x}");
        AscensionPlugin.UIScale.Value = 1f;
        Creature(player, "Greydwarf", 3f);
        Creature(player, "Troll", 4f);
        Frames(1);
        foreach (var plate in EnemyHud.instance.m_huds.Values)
        {
            var label = Find(plate.m_gui, "VAsc_Level").GetComponent<TMPro.TMP_Text>();
            System.Console.WriteLine($"Enemy plate {plate.m_name.text}: label {label.text} colour {label.color}");
        }

        // 3. Combat tree: the bar's first button opens it; hover, pick, choose attributes, confirm.
        Press(Bar(0));
        Frames(20);
        System.Console.WriteLine($"Bar button 1 pressed: window shown [{Shown()}]");
        var tree = Window(TreeWindow);
        var next = Next(tree);
        next.OnPointerEnter(Left);
        System.Console.WriteLine($"Hover {next.Node.Id}: tooltip shown {Shown(tree, "Tooltip")}");
        next.OnPointerClick(Left);
        PickAttribute(tree, 0);
        var after = Next(tree, next.Node.Id);
        after.OnPointerClick(Left);
        PickAttribute(tree, 1);
        System.Console.WriteLine($"Picked {next.Node.Id}, {after.Node.Id}: points left {Text(Find(tree, "Points"), "Value")}");
        Press(StatsButtons(tree)[0]);
        System.Console.WriteLine($"Confirm: learned [{Learned()}], attributes [{string.Join(",", AscensionProgression.Attributes)}], points {AscensionProgression.AvailablePoints(TreeKind.Combat)}");
        System.Console.WriteLine($"Bonuses: {Bonuses(TreeKind.Combat)}");

        // Attribute change, refund and respec are paid in the configured item.
        GiveCoins(player, 999);
        next.OnPointerClick(Left);
        PickAttribute(tree, 2);
        Press(Find(tree, "AttributeChoice").Find("Choices/Content/Buttons").GetComponentsInChildren<AscensionButton>(true)[0]);
        System.Console.WriteLine($"Change {next.Node.Id} attribute: [{string.Join(",", AscensionProgression.Attributes)}], coins {Coins(player)}");
        after.OnPointerClick(Right);
        after.OnPointerClick(Right);
        System.Console.WriteLine($"Refund {after.Node.Id} (two right clicks): learned [{Learned()}], points {AscensionProgression.AvailablePoints(TreeKind.Combat)}, coins {Coins(player)}");
        var respec = Find(tree, "Respec").GetComponentInChildren<AscensionButton>(true);
        Press(respec);
        Press(respec);
        System.Console.WriteLine($"Respec (two presses): learned [{Learned()}], points {AscensionProgression.AvailablePoints(TreeKind.Combat)}, coins {Coins(player)}, bonuses [{Bonuses(TreeKind.Combat)}]");

        // 4. Exploration tree: the bar's second button swaps the open combat tree for it.
        Press(Bar(1));
        Frames(20);
        tree = Window(TreeWindow);
        System.Console.WriteLine($"Bar button 2 pressed: window shown [{Shown()}], kind {AscensionTree.Kind}, points {Text(Find(tree, "Points"), "Value")}");
        var branch = tree.GetComponentsInChildren<AscensionNodeInput>(true).First(i => i.Node.Root);
        branch.OnPointerClick(Left);
        Press(StatsButtons(tree)[0]);
        System.Console.WriteLine($"Pick {branch.Node.Id} and confirm: learned [{Learned()}], points {AscensionProgression.AvailablePoints(TreeKind.Exploration)}, bonuses [{Bonuses(TreeKind.Exploration)}]");

        // 5. Requirements window through the tree's navigation tab; type and group buttons redraw it.
        AddRequirementItems();
        Press(Tab(tree, "$va_req_title"));
        Frames(20);
        var requirements = Window(RequirementsWindow);
        System.Console.WriteLine($"Requirements tab pressed: window shown [{Shown()}]; {Listing(requirements)}");
        Press(Find(requirements, "Tabs").GetComponentsInChildren<AscensionButton>().First(b => b.Label.text.StartsWith("Bows")));
        Frames(1);
        System.Console.WriteLine($"Group Bows pressed: {Listing(requirements)}");
        Press(Side(requirements, "$va_req_type_armor"));
        Frames(1);
        System.Console.WriteLine($"Type armor pressed: {Listing(requirements)}");

        // 6. Compendium through its tab; its section buttons redraw it. 7. Escape closes the window.
        Press(Tab(requirements, "$va_compendium_title"));
        Frames(20);
        var compendium = Window(CompendiumWindow);
        System.Console.WriteLine($"Compendium tab pressed: window shown [{Shown()}]; {Listing(compendium)}");
        Press(Side(compendium, "$va_compendium_stones"));
        Frames(1);
        System.Console.WriteLine($"Stones section pressed: {Listing(compendium)}");
        Escape();
        System.Console.WriteLine($"Escape: window shown [{Shown()}], game menu shown {Menu.IsVisible()}");
        Press(Bar(4));
        Frames(20);
        System.Console.WriteLine($"Bar compendium button: window shown [{Shown()}]");
        Press(Bar(4));
        Frames(20);
        System.Console.WriteLine($"Bar compendium button again: window shown [{Shown()}]");

        // The record the jobs above saved is what the next spawn loads.
        player.OnSpawned(false);
        System.Console.WriteLine($"Respawn: level {AscensionProgression.Level}, learned [{Learned()}], record \"{player.m_customData[AscensionProgression.DataKey]}\"");
    }

    static string Learned() => string.Join(",", AscensionProgression.AllLearned);

    // The passive bonuses now applied for the effects the learned nodes of a tree grant.
    static string Bonuses(TreeKind kind) => string.Join(", ", AscensionPlugin.Trees(kind).Nodes
        .Where(n => AscensionProgression.Learned(kind).Contains(n.Id)).SelectMany(n => n.Effects.Keys)
        .Concat(PassiveAttributes.Options.Select(PassiveAttributes.Effect)).Distinct()
        .Where(e => AscensionPassives.Get(e) != 0f).Select(e => e + "=" + AscensionPassives.Get(e)));

    // A list window's heading line, its card count and its selected (parchment) side and tab buttons.
    static string Listing(GameObject window) => $"heading {Text(window, "Heading").Split('\n')[0]}, " +
        $"{window.GetComponentsInChildren<Transform>().Count(t => t.name is "Item" or "Entry")} cards, selected [" +
        string.Join(",", window.GetComponentsInChildren<AscensionButton>().Where(b => b.Border.color == AscensionArt.Parchment).Select(b => b.Label.text)) + "]";
}

/// <summary>
/// What the game has and the player does, shared with the tests: the HUD objects, creatures and
/// items the host makes, and the presses, clicks and keys the player gives the mod's UI.
/// </summary>
internal static class ProgressionHost
{
    internal const string TreeWindow = "VikingsAscensionTree", RequirementsWindow = "VikingsAscensionRequirements",
        CompendiumWindow = "VikingsAscensionCompendium";
    internal static readonly PointerEventData Left = new PointerEventData(null) { button = PointerEventData.InputButton.Left };
    internal static readonly PointerEventData Right = new PointerEventData(null) { button = PointerEventData.InputButton.Right };

    /// <summary>The game's HUD canvas: the Hud root and health panel, the inventory screen (whose
    /// texts give the fonts), the event system, the game menu and the enemy plates. Built once.</summary>
    internal static void BuildHud()
    {
        if (Hud.instance.m_rootObject) return;
        var canvas = new GameObject("GUI", typeof(RectTransform)).AddComponent<Canvas>();
        ((RectTransform)canvas.transform).sizeDelta = new Vector2(1920f, 1080f);
        new GameObject("EventSystem").AddComponent<EventSystem>();
        var hud = Hud.instance;
        hud.m_rootObject = new GameObject("hudroot", typeof(RectTransform));
        hud.m_rootObject.transform.SetParent(canvas.transform, false);
        AscensionKit.Stretch((RectTransform)hud.m_rootObject.transform, 0f);
        hud.m_healthPanel = (RectTransform)new GameObject("HealthPanel", typeof(RectTransform)).transform;
        hud.m_healthPanel.SetParent(hud.m_rootObject.transform, false);
        var gui = InventoryGui.instance;
        gui.transform.SetParent(canvas.transform, false);
        gui.m_containerName = new GameObject("ContainerName").AddComponent<TMPro.TextMeshProUGUI>();
        gui.m_containerName.font = ScriptableObject.CreateInstance<TMPro.TMP_FontAsset>();
        gui.m_containerName.transform.SetParent(gui.transform, false);
        new GameObject("Menu").AddComponent<Menu>();
        new GameObject("EnemyHud").AddComponent<EnemyHud>().transform.SetParent(canvas.transform, false);
    }

    /// <summary>The player spawns again with the given stored progression record (null: none).</summary>
    internal static void Spawn(Player player, string record)
    {
        foreach (var key in player.m_customData.Keys.Where(k => k.StartsWith("caldebex.VikingsAscension.")
            && (k.Contains("progress") || k.EndsWith("roadAttributes") || k.EndsWith("primaryClass"))).ToList())
            player.m_customData.Remove(key);
        if (record != null) player.m_customData[AscensionProgression.DataKey] = record;
        player.OnSpawned(false);
    }

    internal static Humanoid Creature(Player player, string prefab, float distance)
    {
        var body = new GameObject(prefab);
        body.AddComponent<ZNetView>();
        var creature = body.AddComponent<Humanoid>();
        creature.m_name = prefab;
        body.transform.position = player.transform.position + new Vector3(distance, 0f, 0f);
        return creature;
    }

    /// <summary>The respec item prefab (added once) and a stack of it in the player's inventory.</summary>
    internal static void GiveCoins(Player player, int amount)
    {
        var prefab = ObjectDB.instance.GetItemPrefab(AscensionPlugin.RespecItem.Value);
        if (!prefab)
        {
            var coins = new GameObject(AscensionPlugin.RespecItem.Value).AddComponent<ItemDrop>();
            coins.m_itemData.m_shared.m_name = "$item_coins";
            coins.m_itemData.m_shared.m_maxStackSize = 999;
            ObjectDB.instance.m_items.Add(prefab = coins.gameObject);
        }
        var stack = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
        stack.m_stack = amount;
        player.GetInventory().AddItem(stack);
    }

    internal static int Coins(Player player) => player.GetInventory().CountItems("$item_coins");

    /// <summary>Item prefabs named in the default requirements, with the skill names the game translates.</summary>
    internal static void AddRequirementItems()
    {
        foreach (var (prefab, type, skill) in new[] { ("BowHuntsman", ItemDrop.ItemData.ItemType.Bow, Skills.SkillType.Bows),
            ("SwordSilver", ItemDrop.ItemData.ItemType.OneHandedWeapon, Skills.SkillType.Swords),
            ("ArmorPaddedCuirass", ItemDrop.ItemData.ItemType.Chest, Skills.SkillType.None) })
        {
            if (ObjectDB.instance.GetItemPrefab(prefab)) continue;
            var item = new GameObject(prefab).AddComponent<ItemDrop>();
            item.m_itemData.m_shared.m_name = "$item_" + prefab.ToLowerInvariant();
            item.m_itemData.m_shared.m_itemType = type;
            item.m_itemData.m_shared.m_skillType = skill;
            ObjectDB.instance.m_items.Add(item.gameObject);
            Localization.instance.AddWord("skill_" + skill.ToString().ToLowerInvariant(), skill.ToString());
        }
    }

    internal static void Frames(int count) { for (int i = 0; i < count; i++) EngineLoop.Step(); }

    /// <summary>Escape pressed for one frame, then the windows' close animations run out.</summary>
    internal static void Escape()
    {
        Input.SimulateKey(KeyCode.Escape);
        Frames(20);
    }

    internal static void Press(AscensionButton button) => button.GetComponent<AscensionPointer>().OnPointerClick(Left);

    /// <summary>The HUD bar's buttons: combat tree, exploration tree, requirements, guilds, compendium.</summary>
    internal static AscensionButton Bar(int index) =>
        Find(Hud.instance.m_rootObject, "VAsc_Bar").GetComponentsInChildren<AscensionButton>(true)[index];

    internal static GameObject Window(string name) =>
        Hud.instance.m_rootObject.GetComponentInParent<Canvas>().rootCanvas.transform.Find(name)?.gameObject;

    /// <summary>The names of the progression windows now shown.</summary>
    internal static string Shown() => string.Join(",", new[] { TreeWindow, RequirementsWindow, CompendiumWindow }
        .Where(name => Window(name) is { activeSelf: true }));

    internal static bool Shown(GameObject parent, string name) => Find(parent, name).gameObject.activeInHierarchy;

    /// <summary>A not yet learned combat node next to a learned one (or to the given node).</summary>
    internal static AscensionNodeInput Next(GameObject tree, string from = null)
    {
        var learned = AscensionProgression.Learned(TreeKind.Combat);
        var links = PassiveGraph.Adjacency(AscensionPlugin.Tree.Nodes);
        return tree.GetComponentsInChildren<AscensionNodeInput>(true).First(i => !learned.Contains(i.Node.Id)
            && (from == null ? links[i.Node.Id].Any(learned.Contains) : links[from].Contains(i.Node.Id)));
    }

    /// <summary>The tree window's confirm and cancel buttons.</summary>
    internal static AscensionButton[] StatsButtons(GameObject tree) =>
        Find(tree, "Stats").Find("Buttons").GetComponentsInChildren<AscensionButton>(true);

    /// <summary>The attribute overlay a road node opens: presses its n-th choice when it is shown.</summary>
    internal static void PickAttribute(GameObject tree, int choice)
    {
        var overlay = Find(tree, "AttributeChoice");
        if (overlay.gameObject.activeSelf)
            Press(overlay.Find("Choices/Content/Attributes").GetComponentsInChildren<AscensionButton>(true)[choice]);
    }

    /// <summary>A window's navigation tab (a button right under the window) by its title key.</summary>
    internal static AscensionButton Tab(GameObject window, string title) => window.transform.Cast<Transform>()
        .Select(t => t.GetComponent<AscensionButton>()).First(b => b && b.Label.text == AscensionKit.L(title));

    /// <summary>A list window's side button by its title key.</summary>
    internal static AscensionButton Side(GameObject window, string title) =>
        Find(window, "Sidebar").GetComponentsInChildren<AscensionButton>().First(b => b.Label.text == AscensionKit.L(title));

    internal static Transform Find(GameObject root, string name) =>
        root.GetComponentsInChildren<Transform>(true).First(t => t.name == name);

    internal static Transform Find(Transform root, string name) => Find(root.gameObject, name);

    internal static string Text(Transform parent, string name) =>
        parent.GetComponentsInChildren<TMPro.TMP_Text>(true).FirstOrDefault(t => t.name == name)?.text;

    internal static string Text(GameObject parent, string name) => Text(parent.transform, name);
}
