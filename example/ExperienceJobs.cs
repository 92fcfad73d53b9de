// The host's part for experience: creatures, trees, rocks, plants, fish and pieces the game builds,
// hit and used through the game's own methods (those the mod patches), the YAML tables and
// requirement files edited in the config folder while the game runs, the admin console commands
// typed in the game's console, and the marketplace add-on's values on the player.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using UnityEngine;
using VikingsAscension;

internal static class ExperienceJobs
{
    static string State() => $"level {AscensionProgression.Level}, experience {AscensionProgression.TotalExperience}";
    static string Folder(string name) => Path.Combine(Paths.ConfigPath, AscensionPlugin.ModName, name);

    internal static void Run(Player player)
    {
        System.Console.WriteLine("== Experience: sources, requirements, admin commands, settings ==");
        ExperienceHost.Identify(player, "Astrid", 1001L);
        var world = ExperienceHost.Snapshot();
        Sources(player);
        Drops(player);
        Combat(player);
        Passives(player);
        Tables(player);
        Admin(player);
        Requirements(player);
        Settings();
        Marketplace(player);
        ExperienceHost.Sweep(world);
    }

    // 1. Experience sources, each reward read from the seeded YAML tables.
    static void Sources(Player player)
    {
        System.Console.WriteLine($"Seeded Experience folder: {string.Join(", ", Directory.GetFiles(Folder("Experience")).Select(Path.GetFileName))}");
        Vector3 near = player.transform.position + new Vector3(3f, 0f, 0f);
        Report("Kill Greydwarf (2 hits)", () => { var c = ExperienceHost.Creature("Greydwarf", near, 40f); ExperienceHost.Hit(c, player, slash: 25f); ExperienceHost.Hit(c, player, slash: 25f); });
        Report("Kill Boar", () => ExperienceHost.Hit(ExperienceHost.Creature("Boar", near, 10f), player, slash: 30f));
        Report("Kill Rabbit (not in the table)", () => ExperienceHost.Hit(ExperienceHost.Creature("Rabbit", near, 5f), player, slash: 30f));
        Report("Fell tree Beech1", () => ExperienceHost.Chop(ExperienceHost.Thing<TreeBase>("Beech1", near), player, 60f));
        Report("Split log beech_log", () => ExperienceHost.Chop(ExperienceHost.Thing<TreeLog>("beech_log", near), player, 60f));
        Report("Mine rock4_copper area 0", () => ExperienceHost.Mine(ExperienceHost.Rock("rock4_copper", near), player, 0, 60f));
        Report("Pick Pickable_Mushroom", () => ExperienceHost.Thing<Pickable>("Pickable_Mushroom", near).m_nview.InvokeRPC("RPC_Pick", 0));
        Report("Catch and pick up Fish1", () => ExperienceHost.Fish("Fish1", near, player));
        var workbench = ExperienceHost.Piece("piece_workbench");
        Report("Build piece_workbench", () => player.PlacePiece(workbench, near, Quaternion.identity, true, false));
        Report("Build piece_workbench again (cooldown)", () => player.PlacePiece(workbench, near, Quaternion.identity, true, false));
        var potion = ExperienceHost.Consumable("va_xppotion_meadows");
        System.Console.WriteLine($"Drink va_xppotion_meadows: consumed {potion != null && player.ConsumeItem(player.GetInventory(), potion)}, XP multiplier now {AscensionPotions.Multiplier(player)}");
        Report("Kill Greydwarf under the potion", () => { var c = ExperienceHost.Creature("Greydwarf", near, 10f); ExperienceHost.Hit(c, player, 25f); });
        player.GetSEMan().RemoveStatusEffect("SE_VAsc_XpBoost_meadows".GetStableHashCode());
        Report("Eat va_orb_meadows", () => { player.ConsumeItem(player.GetInventory(), ExperienceHost.Consumable("va_orb_meadows")); });
    }

    // 2. Extra drops: a woodcutter with the exploration passive that gives extra Wood fells trees.
    static void Drops(Player player)
    {
        var wood = new GameObject("Wood").AddComponent<ItemDrop>();
        int Fell(int trees)
        {
            int before = UnityEngine.Object.FindObjectsOfType<ItemDrop>().Count(d => d.name.StartsWith("Wood("));
            for (int i = 0; i < trees; i++)
            {
                var tree = ExperienceHost.Thing<TreeBase>("Beech1", player.transform.position + new Vector3(3f, 0f, 0f));
                tree.m_dropWhenDestroyed.m_drops.Add(new DropTable.DropData { m_item = wood.gameObject, m_stackMin = 2, m_stackMax = 2 });
                ExperienceHost.Chop(tree, player, 60f);
            }
            return UnityEngine.Object.FindObjectsOfType<ItemDrop>().Count(d => d.name.StartsWith("Wood(")) - before;
        }
        int plain = Fell(20);
        string learned = ExperienceHost.Learn(player, "dropWood", 30);
        System.Console.WriteLine($"20 trees felled (2 Wood each): {plain} Wood; learned [{learned}] (dropWood {AscensionPassives.Bonus(player, "dropWood")}%), 20 more: {Fell(20)} Wood");
        ExperienceHost.Learn(player, null, 1);
    }

    // 2. Combat passives and the level damage cap on the game's damage path.
    static void Combat(Player player)
    {
        float Loss(string prefab, float slash)
        {
            var creature = ExperienceHost.Creature(prefab, player.transform.position + new Vector3(3f, 0f, 0f), 1000f);
            ExperienceHost.Hit(creature, player, slash);
            return 1000f - creature.GetHealth();
        }
        ExperienceHost.Learn(player, null, 1);
        float greydwarf = Loss("Greydwarf", 20f), troll = Loss("Troll", 20f);
        string learned = ExperienceHost.Learn(player, "lifeSteal", 40);
        player.SetHealth(10f);
        float boosted = Loss("Greydwarf", 20f);
        System.Console.WriteLine($"Level 1 hits for 20 slash: Greydwarf (level 8) loses {greydwarf:0.#}, Troll (level 20, capped) loses {troll:0.#}; " +
            $"learned [{learned}] (lifeSteal {AscensionPassives.Bonus(player, "lifeSteal")}%): Greydwarf loses {boosted:0.#}, player health 10 -> {player.GetHealth():0.#}");
        player.SetHealth(player.GetMaxHealth());

        // Sailing: the player takes the helm; the ship's physics step reads its sail force.
        var ship = ExperienceHost.Thing<Ship>("Karve", player.transform.position);
        ship.m_shipControlls = ship.gameObject.AddComponent<ShipControlls>();
        ship.m_shipControlls.m_nview = ship.GetComponent<ZNetView>();
        ship.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_user, player.GetPlayerID());
        var sailForce = typeof(Ship).GetMethod("GetSailForce", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!;
        ExperienceHost.Learn(player, null, 1);
        var plainForce = (Vector3)sailForce.Invoke(ship, new object[] { 1f, 0.02f })!;
        learned = ExperienceHost.Learn(player, "sailSpeed", 40);
        var boostedForce = (Vector3)sailForce.Invoke(ship, new object[] { 1f, 0.02f })!;
        System.Console.WriteLine($"At the helm, sail force {plainForce.magnitude:0.###}; learned [{learned}] (sailSpeed {AscensionPassives.Bonus(player, "sailSpeed")}%): {boostedForce.magnitude:0.###}");
        ExperienceHost.Learn(player, null, 1);
    }

    // 2b. Summon, cost, map and weather passives through the game methods the mod patches.
    static void Passives(Player player)
    {
        GuildHost.Identify(player, "Astrid", 1001L, "76561190000000001");
        Vector3 near = player.transform.position + new Vector3(3f, 0f, 0f);
        string Learn(string effect) => $"learned [{ExperienceHost.Learn(player, effect, 40)}] ({effect} {AscensionPassives.Bonus(player, effect)}%)";
        ExperienceHost.Learn(player, null, 1);
        float factor = ExperienceHost.Summon(player, near, 1f).GetRandomSkillFactor(Skills.SkillType.BloodMagic);
        string learned = Learn("bloodDamage");
        System.Console.WriteLine($"Blood magic summon's damage factor {factor:0.##}; {learned}: {ExperienceHost.Summon(player, near, 1f).GetRandomSkillFactor(Skills.SkillType.BloodMagic):0.##}");
        learned = Learn("summonDuration");
        var lasting = ExperienceHost.Summon(player, near, 1f);
        ZDO other = ExperienceHost.SummonerModCreature(player, near, 300f);
        ExperienceHost.Learn(player, null, 1);
        var brief = ExperienceHost.Summon(player, near, 1f);
        EngineLoop.Run(1.1f);
        System.Console.WriteLine($"Summons with a 1 s timer, after 1.1 s: plain {(brief ? "alive" : "gone")}, {learned}: {(lasting ? "alive" : "gone")}; " +
            $"a summoner mod's creature lifetime 300 s -> {other.GetFloat("vs_decayLifetimeSec", 0f)} s");

        var blood = ExperienceHost.Attack(player, "StaffSkeleton", Skills.SkillType.BloodMagic);
        var chop = ExperienceHost.Attack(player, "AxeBronze", Skills.SkillType.Axes);
        var fire = ExperienceHost.Attack(player, "StaffFireball", Skills.SkillType.ElementalMagic);
        (string, Func<string>)[] passives = {
            ("bloodCost", () => $"blood magic health cost 20 -> {blood.GetAttackHealth():0.##}"),
            ("toolCost", () => $"axe stamina cost 20 -> {chop.GetAttackStamina():0.##}"),
            ("elementalCost", () => $"fire staff eitr cost 20 -> {fire.GetAttackEitr(player, fire.m_weapon):0.##}"),
            ("maxHealth", () => $"health from food {player.m_baseHP} -> {ExperienceHost.FoodHealth(player):0.##}"),
            ("exploreRadius", () => $"map cells revealed in 200 m -> {ExperienceHost.Reveal(200f)}"),
            ("wetDuration", () => $"wet timer after 1 s -> {ExperienceHost.Wet(player, 1f):0.##} s") };
        foreach (var (effect, show) in passives)
        {
            ExperienceHost.Learn(player, null, 1);
            string plain = show();
            System.Console.WriteLine($"{plain}; {Learn(effect)}: {show().Split(" -> ")[1]}");
        }
        ExperienceHost.Learn(player, null, 1);
    }

    static void Report(string what, Action job)
    {
        string before = State();
        job();
        System.Console.WriteLine($"{what}: {before} -> {State()}");
    }

    // The tables: a bad entry rejects the edited set whole, a good edit is taken after its delay.
    static void Tables(Player player)
    {
        string file = Path.Combine(Folder("Experience"), "creatures.yml");
        string original = File.ReadAllText(file);
        Vector3 near = player.transform.position + new Vector3(3f, 0f, 0f);
        File.WriteAllText(file, original.Replace("Boar: { level: 1, xp: 8-12 }", "Boar: { level: 1, xp: 900-1000 }\n  Wraith: { level: 2, xp: 20-10 }"));
        EngineLoop.Run(1f);
        Report("Bad creatures.yml (Wraith 20-10) saved, Boar 900-1000 in it; kill Boar", () => ExperienceHost.Hit(ExperienceHost.Creature("Boar", near, 10f), player, slash: 30f));
        File.WriteAllText(file, original.Replace("Boar: { level: 1, xp: 8-12 }", "Boar: { level: 1, xp: 900-1000 }"));
        EngineLoop.Run(1f);
        Report("Good creatures.yml (Boar 900-1000) saved; kill Boar", () => ExperienceHost.Hit(ExperienceHost.Creature("Boar", near, 10f), player, slash: 30f));
        File.WriteAllText(file, original);
        EngineLoop.Run(1f);
    }

    // 4. Admin console commands, typed into the game's console on the host.
    static void Admin(Player player)
    {
        var console = Console.instance ? Console.instance : new GameObject("Console").AddComponent<Console>();
        foreach (string line in new[] { "va_level_add Astrid 3", "va_level_remove astrid 1", "va_level_set Astrid 10", "va_level_add Nobody 2", "va_level_add Astrid", "va_character_recalculate Astrid", "va_character_reset Astrid" })
        {
            string before = State();
            int printed = console.m_chatBuffer.Count;
            console.TryRunCommand(line);
            System.Console.WriteLine($"> {line}: {before} -> {State()} | {string.Join(" / ", console.m_chatBuffer.Skip(printed))}");
        }
        // A remote admin's command and a remote target answer over their connections.
        using var admin = new ExperienceHost.Peer("Bjorn", 2002L, "76561190000000002");
        using var target = new ExperienceHost.Peer("Carl", 3003L, "76561190000000003") { Level = 7 };
        admin.Command("add", "Carl", 2);
        ZNet.instance.m_adminList.Add("76561190000000002");
        admin.Command("add", "Carl", 2);
        admin.Command("set", "Zed", 5);
        ZNet.instance.m_adminList.Remove("76561190000000002");
        System.Console.WriteLine($"Bjorn (not admin, then admin) adds 2 to Carl (level 7), then sets Zed: Carl got [{string.Join(", ", target.Applied)}], Bjorn read [{string.Join(" / ", admin.Messages)}]");
    }

    // 3. Item requirements: equip and craft gated for the local player, build denied, a bad file rejected.
    static void Requirements(Player player)
    {
        AscensionPlugin.AdminBypass.Value = false;
        AscensionProgression.SetLevel(1);
        var bow = ExperienceHost.Item("BowHuntsman", ItemDrop.ItemData.ItemType.Bow);
        ((Humanoid)player).GetInventory().AddItem(bow);
        bool equipped = player.EquipItem(bow);
        System.Console.WriteLine($"Equip BowHuntsman (hunter 20 needed): equipped {equipped}, message \"{player.m_messages.LastOrDefault()}\"");
        System.Console.WriteLine($"Tooltip: {ItemDrop.ItemData.GetTooltip(bow, 1, false, 0f, -1, false).Replace("\n", " ").Trim()}");
        ExperienceHost.Recipe(ExperienceHost.Item("SwordSilver", ItemDrop.ItemData.ItemType.OneHandedWeapon), player);
        var gui = InventoryGui.instance;
        gui.UpdateCraftingPanel();
        typeof(InventoryGui).GetMethod("UpdateRecipe", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.Invoke(gui, new object[] { player, 0f });
        System.Console.WriteLine($"Crafting SwordSilver: {gui.m_recipeDecription.text.Replace("\n", " ")}");

        string folder = Folder("Requirements");
        File.WriteAllText(Path.Combine(folder, "zz_bad.yml"), "items:\n  woodwall: { classes: [nobody] }\n");
        EngineLoop.Run(1f);
        var wall = ExperienceHost.Piece("woodwall");
        System.Console.WriteLine($"Bad zz_bad.yml (unknown class) saved: woodwall gated {!player.HaveRequirements(wall, Player.RequirementMode.CanBuild)}, BowHuntsman still gated {!player.EquipItem(bow)}");
        File.WriteAllText(Path.Combine(folder, "zz_bad.yml"), "items:\n  woodwall: { blocked: true }\n");
        EngineLoop.Run(1f);
        player.m_selectedPiece = wall;
        player.UpdatePlacement(true, 0f);
        player.m_selectedPiece = null;
        System.Console.WriteLine($"Good zz_bad.yml (woodwall blocked) saved: can build woodwall {player.HaveRequirements(wall, Player.RequirementMode.CanBuild)}, placing it says \"{player.m_messages.LastOrDefault()}\"");
        File.Delete(Path.Combine(folder, "zz_bad.yml"));
        EngineLoop.Run(1f);
        AscensionPlugin.AdminBypass.Value = true;
        System.Console.WriteLine($"Admin bypass back on: equip BowHuntsman {player.EquipItem(bow)}");
        player.UnequipItem(bow);
        ((Humanoid)player).GetInventory().RemoveItem(bow);
    }

    // 5. A synced setting changed: ExperienceSettings and the thresholds rebuilt after the delay.
    static void Settings()
    {
        long before = AscensionPlugin.Thresholds[2];
        var entry = (BepInEx.Configuration.ConfigEntry<int>)AscensionPlugin.Instance.Config[new BepInEx.Configuration.ConfigDefinition("08 - Experience", "BaseExperience")];
        entry.Value = 1000;
        long pending = AscensionPlugin.Thresholds[2];
        EngineLoop.Run(0.5f);
        System.Console.WriteLine($"BaseExperience 300 -> 1000: level 3 at {before} XP, right after the change {pending}, after the delay {AscensionPlugin.Thresholds[2]} ({AscensionPlugin.Experience.BaseExperience}); {State()}");
        entry.Value = 300;
        EngineLoop.Run(0.5f);
    }

    // 6. The marketplace add-on leaves rewards in the player's custom data; the service tick applies them.
    static void Marketplace(Player player)
    {
        BepInEx.Bootstrap.Chainloader.PluginInfos["MarketplaceAndServerNPCs"] = new PluginInfo();
        player.m_customData["kgMarketplaceValue@AscensionExp"] = "500";
        player.m_customData["kgMarketplaceValue@AscensionLevel_Add"] = "2";
        string before = State();
        EngineLoop.Run(2.1f);
        System.Console.WriteLine($"Marketplace rewards 500 XP + 2 levels: {before} -> {State()}, published level {player.m_customData.GetValueOrDefault("kgMarketplaceValue@AscensionLevel")}, guild {player.m_customData.GetValueOrDefault("kgMarketplaceValue@AscensionGuild")}");
        BepInEx.Bootstrap.Chainloader.PluginInfos.Remove("MarketplaceAndServerNPCs");
    }
}

/// <summary>The game's objects as its prefabs build them, and the game's own calls on them.</summary>
public static class ExperienceHost
{
    /// <summary>The local player's character id and name, as the game gives them.</summary>
    public static void Identify(Player player, string name, long id)
    {
        ZDO zdo = player.m_nview.GetZDO();
        if (zdo.GetLong(ZDOVars.s_playerID, 0L) == 0L) zdo.Set(ZDOVars.s_playerID, id);
        zdo.Set(ZDOVars.s_playerName, name);
    }

    /// <summary>
    /// The player spawns with a stored record at the level given, holding the exploration path from
    /// a root to the first node with the effect (combat tree first) (none when effect is null); returns the path.
    /// </summary>
    public static string Learn(Player player, string effect, int level)
    {
        var nodes = AscensionPlugin.Tree.Nodes.Any(n => n.Effects.ContainsKey(effect ?? "")) ? AscensionPlugin.Tree.Nodes : AscensionPlugin.Exploration.Nodes;
        var links = PassiveGraph.Adjacency(nodes);
        var from = nodes.Where(n => n.Root).ToDictionary(n => n.Id, n => (string)null);
        var queue = new Queue<string>(from.Keys);
        string target = effect == null ? null : nodes.First(n => n.Effects.ContainsKey(effect)).Id;
        while (target != null && queue.Count > 0 && !from.ContainsKey(target))
        {
            string id = queue.Dequeue();
            foreach (string next in links[id]) if (!from.ContainsKey(next)) { from[next] = id; queue.Enqueue(next); }
        }
        var path = new List<string>();
        for (string id = target; id != null; id = from[id]) path.Insert(0, id);
        player.m_customData[AscensionProgression.DataKey] = $"1|{AscensionPlugin.Thresholds[level - 1]}|{string.Join(",", path)}";
        player.OnSpawned(false);
        return string.Join(",", path);
    }

    /// <summary>One of the mod's consumables, as the network scene holds its prefab, in the local player's inventory.</summary>
    public static ItemDrop.ItemData Consumable(string prefab)
    {
        var item = ZNetScene.instance.GetPrefab(prefab).GetComponent<ItemDrop>().m_itemData.Clone();
        return Player.m_localPlayer.GetInventory().AddItem(item) ? item : null;
    }

    /// <summary>The world objects (creatures, resources, items, pieces, ships) alive now.</summary>
    public static HashSet<GameObject> Snapshot() => new(UnityEngine.Object.FindObjectsOfType<GameObject>(true).Where(g => !g.GetComponent<Player>() &&
        (g.GetComponent<Character>() || g.GetComponent<ItemDrop>() || g.GetComponent<TreeBase>() || g.GetComponent<TreeLog>() || g.GetComponent<MineRock>() ||
         g.GetComponent<Pickable>() || g.GetComponent<Fish>() || g.GetComponent<FishingFloat>() || g.GetComponent<Piece>() || g.GetComponent<Ship>())));

    /// <summary>Removes the world objects made since the snapshot, as the game unloads them.</summary>
    public static void Sweep(HashSet<GameObject> before)
    {
        foreach (GameObject made in Snapshot()) if (!before.Contains(made)) UnityEngine.Object.Destroy(made);
        EngineLoop.Step();
    }

    public static Character Creature(string prefab, Vector3 at, float health)
    {
        var body = new GameObject(prefab);
        body.transform.position = at;
        body.AddComponent<ZNetView>();
        var creature = body.AddComponent<Humanoid>();
        creature.m_name = prefab;
        creature.m_health = health;
        return creature;
    }

    /// <summary>A creature raised by the caster's blood magic spawn ability, with the game's destroy timer.</summary>
    public static Character Summon(Player caster, Vector3 at, float timeout)
    {
        var creature = Creature("Skeleton_Friendly", at, 100f);
        creature.m_tamed = true;
        var timer = creature.gameObject.AddComponent<CharacterTimedDestruction>();
        timer.m_timeoutMin = timer.m_timeoutMax = timeout;
        timer.Trigger(timeout);
        var ability = new GameObject("BloodMagic_Summon").AddComponent<SpawnAbility>();
        ability.m_copySkill = Skills.SkillType.BloodMagic;
        ability.m_owner = caster;
        typeof(SpawnAbility).GetMethod("SetupAoe", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!
            .Invoke(ability, new object[] { creature, Vector3.zero, null });
        return creature;
    }

    /// <summary>A creature a summoner mod raised for the owner, with its lifetime on the ZDO, once its AI has started.</summary>
    public static ZDO SummonerModCreature(Player owner, Vector3 at, float lifetime)
    {
        var creature = Creature("Skeleton_Friendly", at, 100f);
        ZDO zdo = creature.m_nview.GetZDO();
        zdo.Set("VS_OwnerSteamID", UserInfo.GetLocalUser().UserId.ToString());
        zdo.Set("VS_OwnerID", owner.GetPlayerID());
        zdo.Set("vs_decayLifetimeSec", lifetime);
        creature.gameObject.AddComponent<MonsterAI>();
        EngineLoop.Step();
        return zdo;
    }

    /// <summary>An attack with a weapon of the skill (an axe chops for 20), costing 20 health, stamina and eitr.</summary>
    public static Attack Attack(Humanoid character, string prefab, Skills.SkillType skill)
    {
        var weapon = Item(prefab, skill == Skills.SkillType.Axes ? ItemDrop.ItemData.ItemType.OneHandedWeapon : ItemDrop.ItemData.ItemType.TwoHandedWeapon);
        weapon.m_shared.m_skillType = skill;
        if (skill == Skills.SkillType.Axes) weapon.m_shared.m_damages.m_chop = 20f;
        return new Attack { m_character = character, m_weapon = weapon, m_attackHealth = 20f, m_attackStamina = 20f, m_attackEitr = 20f };
    }

    public static float FoodHealth(Player player)
    {
        player.GetTotalFoodValue(out float hp, out _, out _);
        return hp;
    }

    private static float _unexplored = 10000f;

    /// <summary>The map cells a reveal of the radius newly explores, at a place not explored before.</summary>
    public static int Reveal(float radius)
    {
        var explored = (HashSet<(int, int)>)typeof(Minimap).GetField("m_explored", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.GetValue(Minimap.instance)!;
        int before = explored.Count;
        Minimap.instance.Explore(new Vector3(_unexplored += 1000f, 0f, 0f), radius);
        return explored.Count - before;
    }

    /// <summary>The timer of a fresh wet status on the player after the seconds given.</summary>
    public static float Wet(Player player, float seconds)
    {
        var wet = ScriptableObject.CreateInstance<SE_Wet>();
        wet.m_character = player;
        wet.UpdateStatusEffect(seconds);
        return wet.m_time;
    }

    public static HitData Hit(Character attacker, Vector3 at, float slash = 0f, float chop = 0f, float pickaxe = 0f)
    {
        var hit = new HitData { m_attacker = attacker.GetZDOID(), m_point = at };
        hit.m_damage.m_slash = slash; hit.m_damage.m_chop = chop; hit.m_damage.m_pickaxe = pickaxe;
        return hit;
    }

    /// <summary>A hit sent to the creature's owner, as the game's attacks send it.</summary>
    public static void Hit(Character target, Character attacker, float slash) => target.Damage(Hit(attacker, target.transform.position, slash));

    public static T Thing<T>(string prefab, Vector3 at) where T : Component
    {
        var body = new GameObject(prefab);
        body.transform.position = at;
        body.AddComponent<ZNetView>();
        return body.AddComponent<T>();
    }

    public static void Chop(Component target, Character attacker, float chop) =>
        target.GetComponent<ZNetView>().InvokeRPC("RPC_Damage", Hit(attacker, target.transform.position, chop: chop));

    public static MineRock Rock(string prefab, Vector3 at)
    {
        var body = new GameObject(prefab);
        body.transform.position = at;
        new GameObject("area").transform.SetParent(body.transform, false);
        body.AddComponent<ZNetView>();
        var rock = body.AddComponent<MineRock>();
        rock.m_health = 50f;
        return rock;
    }

    public static void Mine(MineRock rock, Character attacker, int area, float pickaxe) =>
        rock.m_nview.InvokeRPC("Hit", Hit(attacker, rock.transform.position, pickaxe: pickaxe), area);

    /// <summary>A fish on the local player's hook, then picked up from the water.</summary>
    public static bool Fish(string prefab, Vector3 at, Player player)
    {
        var fish = Thing<Fish>(prefab, at);
        var drop = fish.gameObject.AddComponent<ItemDrop>();
        drop.m_itemData.m_shared.m_name = "$item_" + prefab.ToLowerInvariant();
        drop.m_itemData.m_shared.m_itemType = ItemDrop.ItemData.ItemType.Fish;
        fish.m_pickupItem = fish.gameObject;
        new GameObject("FishingFloat").AddComponent<FishingFloat>().Catch(fish, player);
        return player.Pickup(fish.gameObject);
    }

    public static Piece Piece(string prefab)
    {
        var body = new GameObject(prefab);
        body.AddComponent<ZNetView>();
        var piece = body.AddComponent<Piece>();
        piece.m_name = "$piece_" + prefab;
        return piece;
    }

    public static ItemDrop.ItemData Item(string prefab, ItemDrop.ItemData.ItemType type)
    {
        var body = new GameObject(prefab);
        var drop = body.AddComponent<ItemDrop>();
        drop.m_itemData.m_shared.m_name = "$item_" + prefab.ToLowerInvariant();
        drop.m_itemData.m_shared.m_description = prefab + " description";
        drop.m_itemData.m_shared.m_itemType = type;
        drop.m_itemData.m_dropPrefab = body;
        return drop.m_itemData;
    }

    /// <summary>A recipe for the item the player knows, and the crafting panel's description text.</summary>
    public static Recipe Recipe(ItemDrop.ItemData item, Player player)
    {
        var recipe = ScriptableObject.CreateInstance<Recipe>();
        recipe.name = "Recipe_" + item.m_dropPrefab.name;
        recipe.m_item = item.m_dropPrefab.GetComponent<ItemDrop>();
        ObjectDB.instance.m_recipes.Add(recipe);
        player.m_knownRecipes.Add(item.m_shared.m_name);
        if (!InventoryGui.instance.m_recipeDecription) InventoryGui.instance.m_recipeDecription = new GameObject("RecipeDescription").AddComponent<TMPro.TextMeshProUGUI>();
        return recipe;
    }

    /// <summary>
    /// A remote player's connection. Its client side is played here: the messages the server sends
    /// it are read back, and a level change the server asks for is applied to Level and answered.
    /// </summary>
    public sealed class Peer : IDisposable
    {
        public readonly ZNetPeer Net;
        public int Level = 1;
        public readonly System.Collections.Generic.List<string> Messages = new();
        public readonly System.Collections.Generic.List<string> Applied = new();

        public Peer(string name, long uid, string host)
        {
            Net = new ZNetPeer(new GameHost.Socket(host), false) { m_uid = uid, m_playerName = name };
            ZNet.instance.OnNewConnection(Net);
            Net.m_rpc.Register<ZPackage>("VAsc_Admin_Message", (rpc, package) =>
            {
                string key = package.ReadString();
                string[] words = new string[package.ReadInt()];
                for (int i = 0; i < words.Length; i++) words[i] = package.ReadString();
                Messages.Add(AscensionKit.L(key, words));
            });
            Net.m_rpc.Register<ZPackage>("VAsc_Admin_Apply_2", (rpc, package) =>
            {
                string id = package.ReadString(), mode = package.ReadString();
                int amount = package.ReadInt();
                Level = mode == "add" ? Level + amount : mode == "remove" ? Math.Max(1, Level - amount) : mode == "set" ? amount : Level;
                Applied.Add(mode + " " + amount + " -> " + Level);
                var reply = new ZPackage(); reply.Write(id); reply.Write(Level);
                rpc.Invoke("VAsc_Admin_Result_2", reply);
            });
        }

        /// <summary>A console command as this client sends it to the server.</summary>
        public void Command(string mode, string name, int amount)
        {
            var package = new ZPackage(); package.Write(mode); package.Write(name); package.Write(amount);
            Net.m_rpc.Invoke("VAsc_Admin_Command", package);
        }

        public void Dispose() => ZNet.instance.Disconnect(Net);
    }
}
