/*
 * Saves the cooldown before activation and calls Blessing only when it rose from zero or less, so
 * the helmet rune acts only on an activation that started a cooldown for the local player.
 */
using HarmonyLib;

namespace VikingsAscension;

[HarmonyPatch(typeof(Player), "ActivateGuardianPower")]
internal static class AscensionRuneBlessing
{
	private static void Prefix(Player __instance, out float __state)
	{
		__state = __instance.m_guardianPowerCooldown;
	}

	private static void Postfix(Player __instance, float __state)
	{
		if (__instance == Player.m_localPlayer && __state <= 0f && __instance.m_guardianPowerCooldown > 0f)
		{
			AscensionRunePowers.Blessing(__instance);
		}
	}
}
