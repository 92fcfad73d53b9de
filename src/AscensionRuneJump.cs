/*
 * Skips the game's jump for the local player whenever AirJump handles it, including a midair
 * attempt without enough stamina.
 */
using HarmonyLib;
using UnityEngine;

namespace VikingsAscension;

[HarmonyPatch(typeof(Character), "Jump")]
internal static class AscensionRuneJump
{
	private static bool Prefix(Character __instance)
	{
		return !(__instance is Player player) || player != Player.m_localPlayer || !AscensionRunePowers.AirJump(player);
	}
}
