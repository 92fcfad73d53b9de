/*
 * Before the game adds adrenaline, scales the local player's positive gains by the rune on the
 * current weapon.
 */
using HarmonyLib;

namespace VikingsAscension;

[HarmonyPatch(typeof(Player), "AddAdrenaline")]
internal static class AscensionRuneAdrenaline
{
	private static void Prefix(Player __instance, ref float v)
	{
		if (__instance == Player.m_localPlayer)
		{
			v = AscensionRunePowers.Adrenaline(__instance, v);
		}
	}
}
