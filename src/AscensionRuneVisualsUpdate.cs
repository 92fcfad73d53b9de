/*
 * After equipment visuals update, brings glow materials in line with the grades read for each
 * slot.
 */
using HarmonyLib;

namespace VikingsAscension;

[HarmonyPatch(typeof(VisEquipment), "UpdateEquipmentVisuals")]
internal static class AscensionRuneVisualsUpdate
{
	private static void Postfix(VisEquipment __instance)
	{
		AscensionRuneVisuals.Refresh(__instance);
	}
}
