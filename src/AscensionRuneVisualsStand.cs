/*
 * After an item stand updates its visual, reapplies or clears the rune glow on the shown item.
 */
using HarmonyLib;

namespace VikingsAscension;

[HarmonyPatch(typeof(ItemStand), "UpdateVisual")]
internal static class AscensionRuneVisualsStand
{
	private static void Postfix(ItemStand __instance)
	{
		AscensionRuneVisuals.RefreshStand(__instance);
	}
}
