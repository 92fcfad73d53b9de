/*
 * Trades values with the marketplace add-on through the local player's custom data. Each Tick
 * first takes and removes pending experience and level rewards, applying only positive amounts. It
 * then writes the current level and guild id under prefixed keys. It does nothing until that
 * add-on is loaded and progression is ready.
 */
namespace VikingsAscension;

using BepInEx.Bootstrap;

internal static class AscensionMarketplaceCompatibility
{
    private const string Guid = "MarketplaceAndServerNPCs";
    private const string Prefix = "kgMarketplaceValue@";
    private const string LevelKey = Prefix + "AscensionLevel";
    private const string GuildKey = Prefix + "AscensionGuild";
    private const string ExperienceRewardKey = Prefix + "AscensionExp";
    private const string LevelRewardKey = Prefix + "AscensionLevel_Add";

    internal static void Tick()
    {
        if (!Chainloader.PluginInfos.ContainsKey(Guid) || !AscensionProgression.Ready)
        {
            return;
        }

        var player = Player.m_localPlayer;
        if (player.IsDead())
        {
            return;
        }

        ConsumeRewards(player);
        Publish(player, LevelKey, AscensionAPI.AscensionGetLevel());
        Publish(player, GuildKey, AscensionAPI.AscensionGetOwnGuildId());
    }

    private static void ConsumeRewards(Player player)
    {
        var experience = Take(player, ExperienceRewardKey);
        if (experience > 0)
        {
            AscensionAPI.AscensionAddExperience(experience);
        }

        var level = Take(player, LevelRewardKey);
        if (level > 0)
        {
            AscensionAPI.AscensionAddLevel(level);
        }
    }

    /// <summary>
    /// Removes the key even when its text does not parse as an integer, so a bad value is dropped
    /// once and yields 0.
    /// </summary>
    private static int Take(Player player, string key)
    {
        if (!player.m_customData.TryGetValue(key, out var text))
        {
            return 0;
        }

        player.m_customData.Remove(key);
        return int.TryParse(text, out var value) ? value : 0;
    }

    /// <summary>
    /// Writes only when the stored text differs, leaving unchanged values alone each tick.
    /// </summary>
    private static void Publish(Player player, string key, int value)
    {
        var text = value.ToString();
        if (player.m_customData.TryGetValue(key, out var current) && current == text)
        {
            return;
        }

        player.m_customData[key] = text;
    }
}
