/*
 * Awards experience for felling trees and destroying logs, and scales chop damage dealt by players
 * to both. Tree rewards are captured before damage and sent only when health has reached zero
 * after it.
 */
using HarmonyLib;
using UnityEngine;
using VikingsAscension;

namespace VikingsAscension
{
    [HarmonyPatch(typeof(TreeBase), "RPC_Damage")] internal static class AscensionTreeExperience
    {
        [HarmonyPrefix] private static void Prefix(TreeBase __instance, long sender, ref HitData hit, out ExperienceReward __state)
        {
            // The sender is passed only when the attacker is a Player; otherwise it is 0.
            __state = AscensionExperience.Capture(__instance, __instance.m_nview, hit.GetAttacker() as Player, "trees", "", hit.GetAttacker() is Player ? sender : 0);
            if (__state != null)
            {
                // Health comes from the ZDO, falling back to the prefab value; a tree that is
                // already dead yields no reward.
                __state.Health = __state.Data.GetFloat(ZDOVars.s_health, __instance.m_health);
                if (__state.Health <= 0f) __state = null;
            }
            // The damage bonus applies whether or not a reward was captured.
            AscensionResourceDamage.Modify(ref hit, "woodDamage", true);
        }
        /// <summary>
        /// For example, with a pre-hit health of 30 and a hit of 40, the ZDO shows -10 and the
        /// reward is sent.
        /// </summary>
        [HarmonyPostfix] private static void Postfix(ExperienceReward __state) { if (__state != null && __state.Data.GetFloat(ZDOVars.s_health, __state.Health) <= 0f) AscensionExperience.Send(__state); }
    }

    [HarmonyPatch(typeof(TreeLog), "Destroy")] internal static class AscensionLogExperience
    {
        [HarmonyPrefix] private static void Prefix(TreeLog __instance, HitData hitData, out ExperienceReward __state) { __state = AscensionExperience.Capture(__instance, __instance.m_nview, hitData.GetAttacker() as Player, "logs"); }
        [HarmonyPostfix] private static void Postfix(ExperienceReward __state) { AscensionExperience.Send(__state); }
    }

    [HarmonyPatch(typeof(TreeLog), "RPC_Damage")] internal static class AscensionLogDamage
    {
        [HarmonyPrefix] private static void Prefix(ref HitData hit)
        {
            // Log chop damage is scaled here as well, separately from the log's Destroy reward.
            AscensionResourceDamage.Modify(ref hit, "woodDamage", true);
        }
    }
}
