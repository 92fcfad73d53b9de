/*
 * Awards mining experience when a player's hit brings a rock hit-area to zero health. It handles
 * both MineRock and MineRock5, and scales pickaxe damage on both. It also awards gathering
 * experience for picks on pickables owned by this client. A per-object pick counter is kept in the
 * ZDO, so each pick gets its own reward Id. Each prefix captures state before the game method
 * runs, and each postfix sends it only if the object's state confirms the result afterwards.
 */
using System;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using VikingsAscension;

namespace VikingsAscension
{
    [HarmonyPatch(typeof(MineRock), "RPC_Hit")] internal static class AscensionMineExperience
    {
        [HarmonyPrefix] private static void Prefix(MineRock __instance, long sender, ref HitData hit, int hitAreaIndex, out ExperienceReward __state)
        {
            __state = null;
            // An unknown area index returns before the damage is modified, so such hits also get
            // no damage bonus.
            if (__instance.GetHitArea(hitAreaIndex) == null) return;
            __state = AscensionExperience.Capture(__instance, __instance.m_nview, hit.GetAttacker() as Player, "mining", hitAreaIndex.ToString(), hit.GetAttacker() is Player ? sender : 0);
            if (__state != null)
            {
                // Count is reused to hold the area index, so Postfix reads the same per-area
                // health key.
                __state.Count = hitAreaIndex;
                // Area 3 reads the key "Health3", falling back to the rock's overall health.
                __state.Health = __state.Data.GetFloat("Health" + hitAreaIndex.ToString(), __instance.GetHealth());
                __state.Position = hit.m_point + Vector3.up;
                if (__state.Health <= 0f) __state = null;
            }
            AscensionResourceDamage.Modify(ref hit, "miningDamage", false);
        }
        [HarmonyPostfix] private static void Postfix(ExperienceReward __state) { if (__state != null && __state.Data.GetFloat("Health" + __state.Count.ToString(), __state.Health) <= 0f) AscensionExperience.Send(__state); }
    }

    [HarmonyPatch(typeof(MineRock5), nameof(MineRock5.DamageArea))] internal static class AscensionMine5Experience
    {
        [HarmonyPrefix] private static void Prefix(MineRock5 __instance, int hitAreaIndex, ref HitData hit, out ExperienceReward __state)
        {
            __state = null;
            var area = __instance.GetHitArea(hitAreaIndex);
            if (area == null) return;
            // Reloads area health before checking it, so an area that is already broken gives no
            // reward and no bonus.
            __instance.LoadHealth();
            if (area.m_health <= 0f) return;
            // Unlike MineRock, no sender is passed here.
            __state = AscensionExperience.Capture(__instance, __instance.m_nview, hit.GetAttacker() as Player, "mining", hitAreaIndex.ToString());
            if (__state != null)
            {
                __state.Count = hitAreaIndex;
                __state.Position = hit.m_point + Vector3.up;
            }
            AscensionResourceDamage.Modify(ref hit, "miningDamage", false);
        }
        [HarmonyPostfix] private static void Postfix(MineRock5 __instance, ExperienceReward __state, bool __result)
        { if (__state != null && __result && __instance.GetHitArea(__state.Count).m_health <= 0f) AscensionExperience.Send(__state); }
    }

    [HarmonyPatch(typeof(Pickable), "RPC_Pick")] internal static class AscensionGatheringExperience
    {
        [HarmonyPrefix] private static void Prefix(Pickable __instance, long sender, out ExperienceReward __state)
        {
            __state = null;
            // Only the owning client counts picks, and a plant that is already picked is skipped.
            if (__instance.m_picked || !__instance.m_nview || !__instance.m_nview.IsValid() || !__instance.m_nview.IsOwner()) return;
            var zdo = __instance.m_nview.GetZDO();
            // The pick counter persists on the ZDO, so Ids run "uid:gathering:0", then ":1", and
            // so on.
            int cycle = zdo.GetInt("VAsc_PickCycle", 0);
            // Rewards stop for a negative counter, and at int.MaxValue, where adding one would
            // overflow.
            if (cycle < 0 || cycle == int.MaxValue) return;
            // The counter advances before the pick runs, so a pick that then fails still uses up
            // its number.
            zdo.Set("VAsc_PickCycle", cycle + 1);
            zdo.Set("VAsc_Picker", sender);
            __state = new ExperienceReward { Category = "gathering", Prefab = Utils.GetPrefabName(__instance.gameObject.name), Position = __instance.transform.position + Vector3.up, Id = zdo.m_uid.ToString() + ":gathering:" + cycle.ToString(), Subject = zdo.m_uid, Recipient = sender, Data = zdo, Count = cycle + 1 };
        }
        /// <summary>
        /// The reward is sent only if the pick actually marked the plant as picked.
        /// </summary>
        [HarmonyPostfix] private static void Postfix(Pickable __instance, ExperienceReward __state) { if (__state != null && __instance.m_picked) AscensionExperience.Send(__state); }
    }
}
