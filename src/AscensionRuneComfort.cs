/*
 * Adds the shoulder rune's comfort bonus to the computed comfort level of any non-null player.
 */
using HarmonyLib;

namespace VikingsAscension;

[HarmonyPatch(typeof(SE_Rested), "CalculateComfortLevel", typeof(Player))]
internal static class AscensionRuneComfort
{
	private static void Postfix(Player player, ref int __result)
	{
		if (player)
		{
			__result += AscensionRunePowers.Comfort(player);
		}
	}
}
