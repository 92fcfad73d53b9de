/*
 * Three postfixes report equipment changes: after equipment setup, after hand items are shown, and
 * after hand items are hidden if that call returned true. EquipmentChanged then publishes rune
 * grades, and does so only for the local player.
 */
using HarmonyLib;

namespace VikingsAscension;

[HarmonyPatch(typeof(Humanoid), "SetupEquipment")]
internal static class AscensionRuneEquipmentChanged
{
	private static void Postfix(Humanoid __instance)
	{
		AscensionRuneVisuals.EquipmentChanged(__instance);
	}
}

[HarmonyPatch(typeof(Humanoid), "ShowHandItems")]
internal static class AscensionRuneHandsShown
{
	private static void Postfix(Humanoid __instance)
	{
		AscensionRuneVisuals.EquipmentChanged(__instance);
	}
}

[HarmonyPatch(typeof(Humanoid), "HideHandItems")]
internal static class AscensionRuneHandsHidden
{
	private static void Postfix(Humanoid __instance, bool __result)
	{
		if (__result)
		{
			AscensionRuneVisuals.EquipmentChanged(__instance);
		}
	}
}
