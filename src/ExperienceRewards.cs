/*
 * Defines the reward record that the experience patches fill in and hand to AscensionExperience.
 * It also calls AscensionExperience.Register when a game starts, and forwards creature damage and
 * destruction to AscensionDamageCredit.
 */
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace VikingsAscension
{
    internal sealed class ExperienceReward
    {
        internal Vector3 Position;
        internal int Stars;
        internal bool Summoned;
        internal bool Shared;
        internal long Recipient;
        internal ZDOID Subject;
        internal ZDO Data;
        internal float Health;
        internal int Count;
        internal string Category = "";
        internal string Prefab = "";
        internal string Id = "";
        internal double BaseExperience = -1d;
    }

    [HarmonyPatch(typeof(Game), "Start")] internal static class AscensionRegisterExperience
    {
        [HarmonyPostfix] private static void Postfix() { AscensionExperience.Register(); }
    }

    [HarmonyPatch(typeof(Character), "ApplyDamage")] internal static class AscensionCreatureDamageDeath
    {
        /// <summary>
        /// Runs after every ApplyDamage call, once the hit has been applied to the character.
        /// </summary>
        [HarmonyPostfix] private static void Postfix(Character __instance) { AscensionDamageCredit.Complete(__instance); }
    }

    [HarmonyPatch(typeof(Character), "OnDestroy")] internal static class AscensionCreatureDamageCleanup
    {
        /// <summary>
        /// Runs as a prefix, so Remove sees the character before its own OnDestroy logic runs.
        /// </summary>
        [HarmonyPrefix] private static void Prefix(Character __instance) { AscensionDamageCredit.Remove(__instance); }
    }
}
