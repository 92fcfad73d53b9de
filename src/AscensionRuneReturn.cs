/*
 * Before a projectile spawns its hit result, gives the thrown item's return rune its chance.
 */
using HarmonyLib;

namespace VikingsAscension;

[HarmonyPatch(typeof(Projectile), "SpawnOnHit")]
internal static class AscensionRuneReturn
{
	private static void Prefix(Projectile __instance)
	{
		AscensionRunePowers.Return(__instance);
	}
}
