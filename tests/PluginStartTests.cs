/*
 * Starts the plug-in once through Host.Start and checks what its start-up leaves: the static
 * Instance set to it, three config entries read with their expected values, and a Harmony patch
 * registered on Player.OnSpawned.
 */
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using Xunit;

namespace VikingsAscension.Tests;

public class PluginStartTests
{
    [Fact]
    public void AwakeBindsSettingsAndAppliesPatches()
    {
        AscensionPlugin plugin = Host.Start();

        Assert.Same(plugin, AscensionPlugin.Instance);
        Assert.True(((ConfigEntry<bool>)plugin.Config["01 - General", "LockConfiguration"]).Value);
        Assert.Equal(1f, ((ConfigEntry<float>)plugin.Config["02 - Interface", "UIScale"]).Value);
        Assert.Equal(50, ((ConfigEntry<int>)plugin.Config["12 - Guilds", "MemberLimit"]).Value);
        Assert.Contains(Harmony.GetAllPatchedMethods(), method => method.DeclaringType == typeof(Player) && method.Name == "OnSpawned");
    }
}
