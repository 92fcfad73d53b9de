using System.Linq;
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
        Assert.True(plugin.Config.Count > 0);
        Assert.True(System.IO.File.Exists(plugin.Config.ConfigFilePath));
        Assert.Contains(Harmony.GetAllPatchedMethods(), method => method.DeclaringType == typeof(Player) && method.Name == "OnSpawned");
    }
}
