/*
 * Records a pending fishing reward when the local player's float catches a fish, and pays it out
 * only once that same fish is actually picked up. Pending rewards sit in a static map keyed by the
 * fish's ZDO id and expire after 30 seconds of game time. The modern Humanoid.Pickup path credits
 * when the pickup call reports success. The Fish.RPC_Pickup path credits when the local
 * inventory's count of the fish item has grown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using VikingsAscension;

namespace VikingsAscension
{
    [HarmonyPatch(typeof(FishingFloat), nameof(FishingFloat.Catch))] internal static class AscensionFishingExperience
    {
        /// <summary>
        /// Holds one pending reward per fish object; Credit removes an entry only after a
        /// successful send.
        /// </summary>
        private static readonly Dictionary<ZDOID, CatchAttempt> Catches = new Dictionary<ZDOID, CatchAttempt>();
        internal static void Clear() { Catches.Clear(); }
        [HarmonyPrefix] private static void Prefix(Fish fish, Character owner)
        {
            if (owner != Player.m_localPlayer || !fish || !fish.m_nview || !fish.m_nview.IsValid()) return;
            // Expired entries are pruned here, on each new catch, rather than on a timer.
            foreach (var id in Catches.Where(pair => pair.Value.Expires < Time.time).Select(pair => pair.Key).ToArray()) Catches.Remove(id);
            // At most 256 live pending catches are kept; a catch beyond that gives no reward.
            if (Catches.Count >= 256) return;
            var zdo = fish.m_nview.GetZDO();
            // The Id has one form per fish, so catching the same fish again overwrites its entry
            // rather than adding one.
            Catches[zdo.m_uid] = new CatchAttempt { Expires = Time.time + 30f, Reward = new ExperienceReward { Category = "fishing", Prefab = Utils.GetPrefabName(fish.gameObject.name), Position = fish.transform.position + Vector3.up, Id = zdo.m_uid.ToString() + ":fishing", Subject = zdo.m_uid, Recipient = ZNet.GetUID() } };
        }
        /// <summary>
        /// Returns the stored reward object itself, so changes made to it by a caller stay in the
        /// map.
        /// </summary>
        internal static ExperienceReward Find(ZNetView view) { if (!view || !view.IsValid()) return null; ZDOID id = view.GetZDO().m_uid; CatchAttempt attempt; return Catches.TryGetValue(id, out attempt) && attempt.Expires >= Time.time ? attempt.Reward : null; }
        /// <summary>
        /// If Send returns false, the entry stays and can still be credited until it expires.
        /// </summary>
        internal static void Credit(ExperienceReward reward) { if (reward != null && AscensionExperience.Send(reward)) Catches.Remove(reward.Subject); }
        private sealed class CatchAttempt { internal ExperienceReward Reward; internal float Expires; }
    }

    [HarmonyPatch(typeof(Humanoid), "Pickup", new Type[] { typeof(GameObject), typeof(bool), typeof(bool) })]
    internal static class AscensionCaughtFishPickup
    {
        // The reward is looked up before the pickup runs, while the fish object still exists.
        [HarmonyPrefix] private static void Prefix(Humanoid __instance, GameObject go, out ExperienceReward __state) { __state = __instance == Player.m_localPlayer && go && go.GetComponent<Fish>() ? AscensionFishingExperience.Find(go.GetComponent<ZNetView>()) : null; }
        [HarmonyPostfix] private static void Postfix(bool __result, ExperienceReward __state) { if (__result) AscensionFishingExperience.Credit(__state); }
    }

    [HarmonyPatch(typeof(Fish), "RPC_Pickup")]
    internal static class AscensionCaughtFishLegacyPickup
    {
        [HarmonyPrefix]
        private static void Prefix(Fish __instance, out ExperienceReward __state)
        {
            // Count holds the pre-pickup item count so that Postfix can compare against it.
            __state = Player.m_localPlayer && __instance.m_pickupItem ? AscensionFishingExperience.Find(__instance.m_nview) : null;
            if (__state != null) __state.Count = Player.m_localPlayer.GetInventory().CountItems(__instance.m_pickupItem.GetComponent<ItemDrop>().m_itemData.m_shared.m_name);
        }
        [HarmonyPostfix]
        private static void Postfix(Fish __instance, ExperienceReward __state)
        {
            if (__state == null || !Player.m_localPlayer) return;
            string item = __instance.m_pickupItem.GetComponent<ItemDrop>().m_itemData.m_shared.m_name;
            // For example, 2 fish before and 3 after means the pickup landed and the reward is
            // credited.
            if (Player.m_localPlayer.GetInventory().CountItems(item) > __state.Count) AscensionFishingExperience.Credit(__state);
        }
    }
}
