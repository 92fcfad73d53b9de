/*
 * Applies sailing passives of the player at a ship's helm through patches on sail force, paddle
 * force, wind angle factor and hull damage. Each bonus is capped per effect and is 0 when nobody
 * is steering. The paddle patch raises the ship's backward force only for one CustomFixedUpdate
 * call and restores it afterwards.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace VikingsAscension;

// Sailing passives come from whoever is at the helm; an empty helm counts for nothing.
internal static class AscensionSailing
{
    /// <summary>
    /// Null when the ship, its controls or a valid user is missing, or when the user id matches no
    /// live Player.
    /// </summary>
    internal static Player? Captain(Ship ship)
    {
        if (!ship || !ship.m_shipControlls || !ship.m_shipControlls.HaveValidUser()) return null;
        var player = Player.GetPlayer(ship.m_shipControlls.GetUser());
        return player ? player : null;
    }

    internal static float Bonus(Ship ship, string effect, float cap)
    {
        var captain = Captain(ship);
        // The captain's bonus is clamped to the cap: sailSpeed 130 with a cap of 100 gives 100,
        // doubling sail force.
        return captain ? Math.Min(cap, AscensionPassives.Bonus(captain!, effect)) : 0f;
    }
}

[HarmonyPatch(typeof(Ship), "GetSailForce")]
internal static class AscensionSailForce
{
    [HarmonyPostfix]
    private static void Postfix(Ship __instance, ref Vector3 __result)
    {
        var bonus = AscensionSailing.Bonus(__instance, "sailSpeed", 100f);
        if (bonus > 0f) __result *= 1f + bonus / 100f;
    }
}

[HarmonyPatch(typeof(Ship), "CustomFixedUpdate")]
internal static class AscensionPaddleForce
{
    [HarmonyPrefix]
    private static void Prefix(Ship __instance, out float __state)
    {
        // The original value is saved so scaling the field each fixed update never compounds.
        __state = __instance.m_backwardForce;
        var bonus = AscensionSailing.Bonus(__instance, "sailSpeed", 100f);
        if (bonus > 0f) __instance.m_backwardForce *= 1f + bonus / 100f;
    }

    [HarmonyFinalizer]
    private static Exception? Finalizer(Ship __instance, float __state, Exception? __exception)
    {
        // Restores the field even when the update throws; returning the exception leaves it
        // propagating unchanged.
        __instance.m_backwardForce = __state;
        return __exception;
    }
}

// GetWindAngleFactor is a 0..1 quality of the current sheet; windControl raises a poorly trimmed
// sail toward the optimal reading.
[HarmonyPatch(typeof(Ship), "GetWindAngleFactor")]
internal static class AscensionWindControl
{
    [HarmonyPostfix]
    private static void Postfix(Ship __instance, ref float __result)
    {
        var bonus = AscensionSailing.Bonus(__instance, "windControl", 100f);
        // Lerp toward 1: a factor of 0.4 with windControl 50 becomes 0.7, and a bonus of 100
        // always gives 1.
        if (bonus > 0f) __result = Mathf.Lerp(__result, 1f, bonus / 100f);
    }
}

// Damage to a ship is reduced by its captain's hull armour, capped at 75%.
[HarmonyPatch(typeof(WearNTear), "RPC_Damage")]
internal static class AscensionHullArmor
{
    [HarmonyPrefix]
    private static void Prefix(WearNTear __instance, HitData hit)
    {
        // Only WearNTear pieces on a ship object are affected.
        if (hit is null || !__instance.TryGetComponent<Ship>(out var ship)) return;
        var reduction = AscensionSailing.Bonus(ship, "hullArmor", 75f);
        // hullArmor 90 is capped at 75, so the hit is scaled by 0.25.
        if (reduction > 0f) hit.ApplyModifier(1f - reduction / 100f);
    }
}
