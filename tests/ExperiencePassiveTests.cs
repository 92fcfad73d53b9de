// Weapon passives through the game methods the mod patches: bow draw and crossbow reload.
using System.Linq;
using Xunit;

namespace VikingsAscension.Tests;

public class ExperiencePassiveTests
{
    [Fact]
    public void BowDrawAndCrossbowReloadFollowTheirPassives()
    {
        Host.Start();
        var player = Player.m_localPlayer && !Player.m_localPlayer.IsDead() ? Player.m_localPlayer : GameHost.SpawnPlayer();
        ExperienceHost.Identify(player, "Astrid", 1001L);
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
}
