/*
 * Awards experience for destroying destructibles and provides the shared player damage scaling.
 * That scaling is used by the tree, log, rock and destructible damage patches. A destructible gets
 * the chop and pickaxe bonus only if its prefab appears in the configured destructibles source
 * table.
 */
using HarmonyLib;
using UnityEngine;
using VikingsAscension;

namespace VikingsAscension
{
    [HarmonyPatch(typeof(Destructible), "Destroy")] internal static class AscensionDestructibleExperience
    {
        /// <summary>
        /// A reward is captured only for objects not already destroyed and only when hit data
        /// exists.
        /// </summary>
        [HarmonyPrefix] private static void Prefix(Destructible __instance, HitData hit, out ExperienceReward __state) { __state = !__instance.m_destroyed && hit != null ? AscensionExperience.Capture(__instance, __instance.m_nview, hit.GetAttacker() as Player, "destructibles") : null; }
        /// <summary>
        /// Send runs only when the game's Destroy actually marked the object as destroyed.
        /// </summary>
        [HarmonyPostfix] private static void Postfix(Destructible __instance, ExperienceReward __state) { if (__instance.m_destroyed) AscensionExperience.Send(__state); }
    }

    internal static class AscensionResourceDamage
    {
        /// <summary>
        /// Works on the result of hit.Clone() and reassigns hit, so the scaled values go into that
        /// object. Hits from non-players return early and are left untouched.
        /// </summary>
        internal static void Modify(ref HitData hit, string bonus, bool wood)
        {
            var player = hit.GetAttacker() as Player;
            if (ReferenceEquals(player, null)) return;
            hit = hit.Clone();
            // For example, a bonus of 25 gives a factor of 1.25, so 20 chop becomes 25.
            float factor = 1f + AscensionPassives.Bonus(player, bonus) / 100f;
            if (wood) hit.m_damage.m_chop *= factor;
            else hit.m_damage.m_pickaxe *= factor;
        }
    }

    [HarmonyPatch(typeof(Destructible), "RPC_Damage")] internal static class AscensionDestructibleDamage
    {
        [HarmonyPrefix] private static void Prefix(Destructible __instance, ref HitData hit)
        {
            SourceSettings settings;
            // Destructibles not listed in the destructibles table get no damage bonus.
            if (!AscensionPlugin.Experience.Sources.TryGetValue("destructibles", out settings) || !settings.Prefabs.ContainsKey(Utils.GetPrefabName(__instance.gameObject.name))) return;
            AscensionResourceDamage.Modify(ref hit, "woodDamage", true);
            // Both damage types are scaled, and each call clones the hit again.
            AscensionResourceDamage.Modify(ref hit, "miningDamage", false);
        }
    }
}
