/*
 * Before pushback is applied, scales down the local player's push force by the chest rune; other
 * characters keep their full force.
 */
using HarmonyLib;
using UnityEngine;

namespace VikingsAscension;

[HarmonyPatch(typeof(Character), "ApplyPushback", typeof(Vector3), typeof(float))]
internal static class AscensionRuneFirmness
{
	private static void Prefix(Character __instance, ref float pushForce)
	{
		if (__instance is Player player && player == Player.m_localPlayer)
		{
			pushForce = AscensionRunePowers.Pushback(player, pushForce);
		}
	}
}
