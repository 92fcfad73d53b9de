// Weapon, summon, cost, map and weather passives through the game methods the mod patches.
using System.Linq;
using UnityEngine;
using Xunit;

namespace VikingsAscension.Tests;

/// <summary>
/// Most tests take a baseline with an empty path at the top level, then learn one passive and
/// compare the game's value against a formula built from that passive's percentage; every test ends
/// by respawning the player at level 1 with no path, so later tests start from the same record.
/// </summary>
public class ExperiencePassiveTests
{
    /// <summary>
    /// Reuses the local player while it is alive and spawns a new one only when there is none or it
    /// has died, so the tests share one character.
    /// </summary>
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
        // Learn reads Thresholds[level - 1], so Thresholds.Length is the highest level it accepts
        // and places the player at that level's threshold.
        int top = AscensionPlugin.Thresholds.Length;
        var bow = ExperienceHost.Item("TestBow", ItemDrop.ItemData.ItemType.Bow);
        bow.m_shared.m_skillType = Skills.SkillType.Bows;
        var crossbow = ExperienceHost.Item("TestCrossbow", ItemDrop.ItemData.ItemType.TwoHandedWeapon);
        crossbow.m_shared.m_skillType = Skills.SkillType.Crossbows;
        crossbow.m_shared.m_attack.m_requiresReload = true;
        try
        {
            // A null effect stores an empty path at the top level, so this baseline has the level
            // but no passive.
            ExperienceHost.Learn(player, null, top);
            player.m_leftItem = bow;
            player.m_attackDrawTime = 0.5f;
            Assert.Equal(0.5f, player.GetAttackDrawPercentage());
            ExperienceHost.Learn(player, "bowDraw", top);
            // The bonus is read back from the passive table rather than written into the test, so
            // the expected value follows whatever percentage bowDraw has.
            float draw = AscensionRules.Effective("bowDraw", AscensionPassives.Get("bowDraw"));
            Assert.True(draw > 0f);
            // With a 20 percent draw bonus the 0.5 draw becomes 0.5 × 1.2 = 0.6; Math.Min keeps
            // the expectation at a full draw of 1 however large the bonus is.
            Assert.Equal(System.Math.Min(1f, 0.5f * (1f + draw / 100f)), player.GetAttackDrawPercentage(), 4);

            // The bow leaves the left hand first, so only the crossbow in the right hand is
            // equipped while its loading time is read.
            player.m_leftItem = null;
            player.m_rightItem = crossbow;
            Assert.Equal(1f, crossbow.GetWeaponLoadingTime());
            ExperienceHost.Learn(player, "crossbowReload", top);
            float reload = AscensionRules.Effective("crossbowReload", AscensionPassives.Get("crossbowReload"));
            Assert.True(reload > 0f);
            // With a 25 percent reload bonus the 1-second load becomes 1 − 0.25 = 0.75 seconds.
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
        // The snapshot comes before any creature is made, so Sweep in finally destroys only what
        // this test created.
        var made = ExperienceHost.Snapshot();
        try
        {
            ExperienceHost.Learn(player, null, top);
            var summon = ExperienceHost.Summon(player, near, 1f);
            // The wild skeleton has no caster behind it and is the control that must keep a factor
            // of 1.
            var wild = ExperienceHost.Creature("Skeleton", near, 100f);
            Assert.Equal(1f, summon.GetRandomSkillFactor(Skills.SkillType.BloodMagic));
            ExperienceHost.Learn(player, "bloodDamage", top);
            float damage = AscensionPassives.Bonus(player, "bloodDamage");
            Assert.True(damage > 0f);
            // A 15 percent bonus gives the summon a skill factor of 1.15.
            Assert.Equal(1f + damage / 100f, summon.GetRandomSkillFactor(Skills.SkillType.BloodMagic), 4);
            Assert.Equal(1f, wild.GetRandomSkillFactor(Skills.SkillType.BloodMagic));

            ExperienceHost.Learn(player, "summonDuration", top);
            float duration = AscensionRules.Effective("summonDuration", AscensionPassives.Get("summonDuration"));
            // This summon exists while summonDuration is learned, so its 1-second timer should be
            // stretched; brief is made after the passive is dropped and keeps its 1 second.
            var lasting = ExperienceHost.Summon(player, near, 1f);
            ZDO zdo = ExperienceHost.SummonerModCreature(player, near, 300f);
            // The 300-second lifetime on the creature's ZDO is scaled by the same percentage: a 20
            // percent passive gives 360 seconds.
            Assert.Equal(300f * (1f + duration / 100f), zdo.GetFloat("vs_decayLifetimeSec", 0f), 3);
            ExperienceHost.Learn(player, null, top);
            var brief = ExperienceHost.Summon(player, near, 1f);
            EngineLoop.Run(1.1f);
            // Unity's bool conversion is false for a destroyed object, so after 1.1 seconds only
            // the unextended summon is gone.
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
        // Every Attack from ExperienceHost costs 20 health, stamina and eitr, so each baseline
        // below is 20.
        var blood = ExperienceHost.Attack(player, "StaffSkeleton", Skills.SkillType.BloodMagic);
        var chop = ExperienceHost.Attack(player, "AxeBronze", Skills.SkillType.Axes);
        var fire = ExperienceHost.Attack(player, "StaffFireball", Skills.SkillType.ElementalMagic);
        // The same blood staff in a creature's hands shows the cost passive only changes the local
        // player's attacks.
        var stranger = ExperienceHost.Attack((Humanoid)ExperienceHost.Creature("Greydwarf_Shaman", Vector3.zero, 100f), "StaffSkeleton", Skills.SkillType.BloodMagic);
        // Each call replaces the stored path with one leading to that effect alone, so only one
        // passive is active at a time.
        float Passive(string effect) { ExperienceHost.Learn(player, effect, top); return AscensionRules.Effective(effect, AscensionPassives.Get(effect)); }
        try
        {
            ExperienceHost.Learn(player, null, top);
            Assert.Equal(20f, blood.GetAttackHealth());
            Assert.Equal(20f, chop.GetAttackStamina());
            Assert.Equal(20f, fire.GetAttackEitr(player, fire.m_weapon));
            Assert.Equal(player.m_baseHP, ExperienceHost.FoodHealth(player));
            // Reveal moves 1000 units further on every call, so this count and the later one are
            // both taken on unexplored map.
            int plainCells = ExperienceHost.Reveal(200f);
            Assert.Equal(1f, ExperienceHost.Wet(player, 1f));

            float cost = Passive("bloodCost");
            Assert.True(cost > 0f);
            // A 10 percent blood cost turns the 20 health cost into 18.
            Assert.Equal(20f * (1f - cost / 100f), blood.GetAttackHealth(), 4);
            Assert.Equal(20f, stranger.GetAttackHealth());
            float tool = Passive("toolCost");
            Assert.True(tool > 0f);
            Assert.Equal(20f * (100f - tool) / 100f, chop.GetAttackStamina(), 4);
            Assert.True(Passive("elementalCost") > 0f);
            // The eitr saving is capped at 40 percent: a passive of 50 still leaves 20 × 0.6 = 12.
            Assert.Equal(20f * (1f - System.Math.Min(0.4f, AscensionPassives.Get("elementalCost") / 100f)), fire.GetAttackEitr(player, fire.m_weapon), 4);
            Passive("maxHealth");
            // maxHealth adds its raw value to the base food health instead of scaling it by a
            // percentage.
            Assert.Equal(player.m_baseHP + AscensionPassives.Get("maxHealth"), ExperienceHost.FoodHealth(player), 4);
            Passive("exploreRadius");
            Assert.True(ExperienceHost.Reveal(200f) > plainCells);
            float wet = Passive("wetDuration");
            // The wet timer runs faster rather than the status ending sooner: with 20 percent, one
            // second counts as 1 / 0.8 = 1.25 seconds.
            Assert.Equal(1f / (1f - wet / 100f), ExperienceHost.Wet(player, 1f), 4);
        }
        finally
        {
            ExperienceHost.Sweep(made);
            ExperienceHost.Learn(player, null, 1);
        }
    }

    [Fact]
    public void TheFadePassiveSavesFromALethalHitThenIgnoresHitsWhileFading()
    {
        var player = Enter();
        var made = ExperienceHost.Snapshot();
        var troll = ExperienceHost.Creature("Troll", Vector3.zero, 100f);
        try
        {
            ExperienceHost.Learn(player, "fade", AscensionPlugin.Thresholds.Length);
            player.SetHealth(40f);
            // At 40 health the 100-slash hit would kill; the passive is expected to leave exactly
            // 1 health and start the cooldown status.
            ExperienceHost.Hit(player, troll, 100f);
            Assert.Equal(1f, player.GetHealth(), 3);
            Assert.True(player.GetSEMan().HaveStatusEffect("SE_VAsc_FadeCooldown".GetStableHashCode()));
            // A second lethal hit while the fade lasts must change nothing, so health is still 1.
            ExperienceHost.Hit(player, troll, 100f);
            Assert.Equal(1f, player.GetHealth(), 3);
        }
        finally
        {
            // Both fade statuses go and health is refilled, so no later test starts mid-fade at 1
            // health.
            player.GetSEMan().RemoveStatusEffect("SE_VAsc_Fade".GetStableHashCode());
            player.GetSEMan().RemoveStatusEffect("SE_VAsc_FadeCooldown".GetStableHashCode());
            player.SetHealth(player.GetMaxHealth());
            ExperienceHost.Sweep(made);
            ExperienceHost.Learn(player, null, 1);
        }
    }
}
