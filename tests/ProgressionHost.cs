// Test helper: the HUD objects, creatures and items the game has, and the presses, clicks and keys
// the player gives the mod's UI.
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using VikingsAscension;

/// <summary>
/// What the game has and the player does: the HUD objects, creatures and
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

    internal static string Text(Transform parent, string name) =>
        parent.GetComponentsInChildren<TMPro.TMP_Text>(true).FirstOrDefault(t => t.name == name)?.text;

    internal static string Text(GameObject parent, string name) => Text(parent.transform, name);
}
