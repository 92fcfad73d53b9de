// Weapon, summon, cost, map and weather passives through the game methods the mod patches.
using System.Linq;
using UnityEngine;
using Xunit;

namespace VikingsAscension.Tests;

public class ExperiencePassiveTests
{
    private static Player Enter()
    {
        Host.Start();
        var player = Player.m_localPlayer && !Player.m_localPlayer.IsDead() ? Player.m_localPlayer : GameHost.SpawnPlayer();
        GuildHost.Identify(player, "Astrid", 1001L, "76561190000000001");
        return player;
    }

    [Fact]
    public void BowDrawAndCrossbowReloadFollowTheirPassives()
    {
        var player = Enter();
        int top = AscensionPlugin.Thresholds.Length;
        var bow = ExperienceHost.Item("TestBow", ItemDrop.ItemData.ItemType.Bow);
        bow.m_shared.m_skillType = Skills.SkillType.Bows;
        var crossbow = ExperienceHost.Item("TestCrossbow", ItemDrop.ItemData.ItemType.TwoHandedWeapon);
        crossbow.m_shared.m_skillType = Skills.SkillType.Crossbows;
        crossbow.m_shared.m_attack.m_requiresReload = true;
        try
        {
            ExperienceHost.Learn(player, null, top);
            player.m_leftItem = bow;
            player.m_attackDrawTime = 0.5f;
            Assert.Equal(0.5f, player.GetAttackDrawPercentage());
            ExperienceHost.Learn(player, "bowDraw", top);
            float draw = AscensionRules.Effective("bowDraw", AscensionPassives.Get("bowDraw"));
            Assert.True(draw > 0f);
            Assert.Equal(System.Math.Min(1f, 0.5f * (1f + draw / 100f)), player.GetAttackDrawPercentage(), 4);

            player.m_leftItem = null;
            player.m_rightItem = crossbow;
            Assert.Equal(1f, crossbow.GetWeaponLoadingTime());
            ExperienceHost.Learn(player, "crossbowReload", top);
            float reload = AscensionRules.Effective("crossbowReload", AscensionPassives.Get("crossbowReload"));
            Assert.True(reload > 0f);
            Assert.Equal(1f - reload / 100f, crossbow.GetWeaponLoadingTime(), 4);
        }
        finally
        {
            player.m_leftItem = player.m_rightItem = null;
            player.m_attackDrawTime = 0f;
            ExperienceHost.Learn(player, null, 1);
        }
    }

    [Fact]
    public void SummonsFollowTheCastersBloodDamageAndDuration()
    {
        var player = Enter();
        int top = AscensionPlugin.Thresholds.Length;
        Vector3 near = player.transform.position + new Vector3(3f, 0f, 0f);
        var made = ExperienceHost.Snapshot();
        try
        {
            ExperienceHost.Learn(player, null, top);
            var summon = ExperienceHost.Summon(player, near, 1f);
            var wild = ExperienceHost.Creature("Skeleton", near, 100f);
            Assert.Equal(1f, summon.GetRandomSkillFactor(Skills.SkillType.BloodMagic));
            ExperienceHost.Learn(player, "bloodDamage", top);
            float damage = AscensionPassives.Bonus(player, "bloodDamage");
            Assert.True(damage > 0f);
            Assert.Equal(1f + damage / 100f, summon.GetRandomSkillFactor(Skills.SkillType.BloodMagic), 4);
            Assert.Equal(1f, wild.GetRandomSkillFactor(Skills.SkillType.BloodMagic));

            ExperienceHost.Learn(player, "summonDuration", top);
            float duration = AscensionRules.Effective("summonDuration", AscensionPassives.Get("summonDuration"));
            var lasting = ExperienceHost.Summon(player, near, 1f);
            var other = ExperienceHost.Creature("Skeleton_Friendly", near, 100f);
            ZDO zdo = other.m_nview.GetZDO();
            zdo.Set("VS_OwnerSteamID", UserInfo.GetLocalUser().UserId.ToString());
            zdo.Set("VS_OwnerID", player.GetPlayerID());
            zdo.Set("vs_decayLifetimeSec", 300f);
            other.gameObject.AddComponent<MonsterAI>();
            EngineLoop.Step();
            Assert.Equal(300f * (1f + duration / 100f), zdo.GetFloat("vs_decayLifetimeSec", 0f), 3);
            ExperienceHost.Learn(player, null, top);
            var brief = ExperienceHost.Summon(player, near, 1f);
            EngineLoop.Run(1.1f);
            Assert.False(brief);
            Assert.True(lasting);
        }
        finally
        {
            ExperienceHost.Sweep(made);
            ExperienceHost.Learn(player, null, 1);
        }
    }

    [Fact]
    public void CostPoolMapAndWetPassivesScaleTheLocalPlayersValues()
    {
        var player = Enter();
        int top = AscensionPlugin.Thresholds.Length;
        var made = ExperienceHost.Snapshot();
        var staff = ExperienceHost.Item("StaffSkeleton", ItemDrop.ItemData.ItemType.TwoHandedWeapon);
        staff.m_shared.m_skillType = Skills.SkillType.BloodMagic;
        var embers = ExperienceHost.Item("StaffFireball", ItemDrop.ItemData.ItemType.TwoHandedWeapon);
        embers.m_shared.m_skillType = Skills.SkillType.ElementalMagic;
        var axe = ExperienceHost.Item("AxeBronze", ItemDrop.ItemData.ItemType.OneHandedWeapon);
        axe.m_shared.m_damages.m_chop = 20f;
        var blood = new Attack { m_character = player, m_weapon = staff, m_attackHealth = 20f };
        var chop = new Attack { m_character = player, m_weapon = axe, m_attackStamina = 20f };
        var fire = new Attack { m_character = player, m_weapon = embers, m_attackEitr = 20f };
        float Food() { player.GetTotalFoodValue(out float hp, out _, out _); return hp; }
        var stranger = new Attack { m_character = (Humanoid)ExperienceHost.Creature("Greydwarf_Shaman", Vector3.zero, 100f), m_weapon = staff, m_attackHealth = 20f };
        var explored = (System.Collections.Generic.HashSet<(int, int)>)typeof(Minimap).GetField("m_explored",
            System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.GetValue(Minimap.instance)!;
        float spot = 20000f;
        int Reveal() { int before = explored.Count; Minimap.instance.Explore(new Vector3(spot += 1000f, 0f, 5000f), 200f); return explored.Count - before; }
        float Wet() { var wet = ScriptableObject.CreateInstance<SE_Wet>(); wet.m_character = player; wet.UpdateStatusEffect(1f); return wet.m_time; }
        float Passive(string effect) { ExperienceHost.Learn(player, effect, top); return AscensionRules.Effective(effect, AscensionPassives.Get(effect)); }
        try
        {
            ExperienceHost.Learn(player, null, top);
            Assert.Equal(20f, blood.GetAttackHealth());
            Assert.Equal(20f, chop.GetAttackStamina());
            Assert.Equal(20f, fire.GetAttackEitr(player, embers));
            Assert.Equal(player.m_baseHP, Food());
            int plainCells = Reveal();
            Assert.Equal(1f, Wet());

            float cost = Passive("bloodCost");
            Assert.True(cost > 0f);
            Assert.Equal(20f * (1f - cost / 100f), blood.GetAttackHealth(), 4);
            Assert.Equal(20f, stranger.GetAttackHealth());
            float tool = Passive("toolCost");
            Assert.True(tool > 0f);
            Assert.Equal(20f * (100f - tool) / 100f, chop.GetAttackStamina(), 4);
            Assert.True(Passive("elementalCost") > 0f);
            Assert.Equal(20f * (1f - System.Math.Min(0.4f, AscensionPassives.Get("elementalCost") / 100f)), fire.GetAttackEitr(player, embers), 4);
            Passive("maxHealth");
            Assert.Equal(player.m_baseHP + AscensionPassives.Get("maxHealth"), Food(), 4);
            Passive("exploreRadius");
            Assert.True(Reveal() > plainCells);
            float wet = Passive("wetDuration");
            Assert.Equal(1f / (1f - wet / 100f), Wet(), 4);
        }
        finally
        {
            ExperienceHost.Sweep(made);
            ExperienceHost.Learn(player, null, 1);
        }
    }
}
