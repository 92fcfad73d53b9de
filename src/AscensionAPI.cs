/*
 * The small public surface other mods call (the marketplace add-on through
 * AscensionMarketplaceCompatibility): the local player's level and guild number, and grants of
 * experience or levels. Each call goes to the local progression or guild state; the grants
 * expect the local player, whom the caller checks first.
 */
using UnityEngine;

namespace VikingsAscension;

public static class AscensionAPI
{
    /// <summary>
    /// The local player's level, 1 at least.
    /// </summary>
    public static int AscensionGetLevel() => AscensionProgression.Level;

    /// <summary>
    /// The numeric id of the local player's guild (AscensionGuilds.NumericId), or 0 with no guild
    /// or while guilds are off.
    /// </summary>
    public static int AscensionGetOwnGuildId() => AscensionGuilds.OwnGuildId();

    /// <summary>
    /// Grants experience to the local player at the player's position and returns the amount
    /// granted, which is 0 for a value of 0 or less, a dead player, or a full bar.
    /// </summary>
    public static int AscensionAddExperience(int experience) =>
        AscensionProgression.AddExperience(experience, Player.m_localPlayer.transform.position);

    /// <summary>
    /// Raises the local player's level by the given number of levels, clamped to the maximum, and
    /// returns the new level, which is the maximum when the level is already there.
    /// </summary>
    public static int AscensionAddLevel(int levels)
    {
        // Adding in long keeps a huge grant from wrapping below the current level.
        long target = (long)AscensionProgression.Level + levels;
        return AscensionProgression.SetLevel((int)System.Math.Min(int.MaxValue, target));
    }
}
