/*
 * Turns passive values into game behaviour for the local player. Value feeds stored passive totals
 * through AscensionRules.Effective. Refresh adds or removes sense status effects and records in
 * Granted the ones it added. Register must place the fade and fade-cooldown assets before Guard
 * can act, since Guard returns while either is missing. Harmony patches route damage into Guard
 * and scale bow draw, crossbow reload, blood magic health cost, map reveal radius and wet time.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace VikingsAscension;

static class AscensionMechanics
{
    const string FadeEffect = "SE_VAsc_Fade";
    const string FadeCooldownEffect = "SE_VAsc_FadeCooldown";
    const float SurvivingHealth = 1;
    const float FadeCooldown = 300;

    static StatusEffect? _fade;
    static StatusEffect? _fadeCooldown;

    internal static float Value(string effect)
        => AscensionRules.Effective(effect, AscensionPassives.Get(effect));

    /// <summary>
    /// Value is a percent chance: 25 passes when Random.value*100 is below 25, and zero or less
    /// never passes.
    /// </summary>
    internal static bool Roll(string effect)
    {
        float chance = Value(effect);
        return chance > 0 && UnityEngine.Random.value * 100 < chance;
    }

    /// <summary>
    /// Status effects keyed by stable name hash, each given while its passive is above zero.
    /// </summary>
    static readonly (string Passive, int Status)[] Senses = { ("treasureSense", "Wishbone".GetStableHashCode()), ("mistClear", "Demister".GetStableHashCode()) };
    /// <summary>
    /// Hashes this code added, so only those are later removed.
    /// </summary>
    static readonly HashSet<int> Granted = new();

    internal static void Refresh(Player player)
    {
        var seMan = player.GetSEMan();
        foreach (var sense in Senses)
        {
            if (Value(sense.Passive) > 0)
            {
                // A status already present, for example from equipment, is not recorded, so it is
                // never removed here.
                if (!seMan.HaveStatusEffect(sense.Status))
                {
                    seMan.AddStatusEffect(sense.Status);
                    Granted.Add(sense.Status);
                }
                continue;
            }
            // Skips statuses this code never added.
            if (!Granted.Remove(sense.Status)) continue;
            // An equipped item that grants the same status keeps it active.
            if (player.GetInventory().GetEquippedItems().Any(item => item.m_shared.m_equipStatusEffect && item.m_shared.m_equipStatusEffect.NameHash() == sense.Status)) continue;
            seMan.RemoveStatusEffect(sense.Status, true);
        }
    }

    internal static void Register(ObjectDB database)
    {
        // Loads each asset once and keeps it for later calls.
        _fade ??= AscensionAssets.Asset<StatusEffect>(FadeEffect);
        _fadeCooldown ??= AscensionAssets.Asset<StatusEffect>(FadeCooldownEffect);
        // Unity truthiness skips a missing asset, and the Contains check stops repeat calls from
        // adding duplicates.
        foreach (var effect in new[] { _fade, _fadeCooldown })
            if (effect && !database.m_StatusEffects.Contains(effect))
                database.m_StatusEffects.Add(effect);
    }

    internal static bool Fading(Character character)
        => _fade && character.GetSEMan().HaveStatusEffect(_fade.NameHash());

    internal static void Guard(Player player, HitData hit)
    {
        // While fading, every hit is scaled to zero.
        if (Fading(player)) { hit.ApplyModifier(0); return; }
        float duration = Value("fade");
        if (duration <= 0 || !_fade || !_fadeCooldown || player.IsDead()) return;
        // Estimates the hit with the local damage-taken rate; only a hit that would bring health
        // to zero or below goes on.
        float damage = hit.GetTotalDamage() * Game.m_localDamgeTakenRate;
        float health = player.GetHealth();
        if (damage <= 0 || health - damage > 0) return;
        var seMan = player.GetSEMan();
        // Cooldown limits the save to once per 300 seconds.
        if (seMan.HaveStatusEffect(_fadeCooldown.NameHash())) return;
        // Scales the hit to leave 1 health: health 40 and damage 100 give 0.39, so 39 damage
        // lands; at 1 health or less the hit is cancelled.
        hit.ApplyModifier(health > SurvivingHealth ? (health - SurvivingHealth) / damage : 0);
        // Durations are written on the shared assets before they are added.
        _fade.m_ttl = duration;
        _fadeCooldown.m_ttl = FadeCooldown;
        seMan.AddStatusEffect(_fade, true);
        seMan.AddStatusEffect(_fadeCooldown, true);
    }

    internal static void ExtendSummon(Character creature, Character caster)
    {
        if (caster != Player.m_localPlayer || !creature) return;
        float percent = Value("summonDuration");
        var destruction = percent > 0 ? creature.GetComponent<CharacterTimedDestruction>() : null;
        if (!destruction) return;
        // Cancels the pending destruction and restarts it with a longer timeout: a 60 to 60 range
        // with 50 percent gives 90.
        destruction.CancelInvoke("DestroyNow");
        destruction.Trigger(UnityEngine.Random.Range(destruction.m_timeoutMin, destruction.m_timeoutMax) * (1 + percent / 100));
    }

    internal static void ExtendSummonerLifetime(Character creature)
    {
        var player = Player.m_localPlayer;
        float percent = player ? Value("summonDuration") : 0;
        // Only the owner of the network object writes the extension.
        if (percent <= 0 || !creature || !creature.m_nview || !creature.m_nview.IsValid() || !creature.m_nview.IsOwner()) return;
        AscensionSummonerCompatibility.Extend(creature.m_nview.GetZDO(), player.GetPlayerID(), percent);
    }

    internal static void Killed(Player player)
    {
        float eitr = Value("eitrOnKill");
        if (eitr > 0) player.AddEitr(eitr);
    }
}

[HarmonyPatch(typeof(Character), nameof(Character.ApplyDamage))]
static class AscensionFade
{
    [HarmonyPrefix]
    static void Prefix(Character __instance, HitData hit)
    {
        // Runs before damage is applied, so Guard's modifier affects this hit.
        if (hit != null && __instance == Player.m_localPlayer) AscensionMechanics.Guard((Player)__instance, hit);
    }
}

[HarmonyPatch(typeof(Humanoid), nameof(Humanoid.GetAttackDrawPercentage))]
static class AscensionBowDraw
{
    [HarmonyPostfix]
    static void Postfix(Humanoid __instance, ref float __result)
    {
        if (__instance != Player.m_localPlayer || __instance.GetCurrentWeapon()?.m_shared.m_skillType != Skills.SkillType.Bows) return;
        // Scales draw and caps it at 1: 0.5 with bowDraw 20 gives 0.6, while 0.9 gives 1.
        __result = Mathf.Clamp01(__result * (1 + AscensionRules.Effective("bowDraw", AscensionPassives.Get("bowDraw")) / 100f));
    }
}

[HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetWeaponLoadingTime))]
static class AscensionCrossbowReload
{
    [HarmonyPostfix]
    static void Postfix(ItemDrop.ItemData __instance, ref float __result)
    {
        var player = Player.m_localPlayer;
        // Applies only to the local player's equipped crossbow when it needs reloading.
        if (!player || player.GetCurrentWeapon() != __instance || __instance.m_shared.m_skillType != Skills.SkillType.Crossbows || !__instance.m_shared.m_attack.m_requiresReload)
            return;
        // 25 percent makes loading take 0.75 of the time.
        __result *= 1 - AscensionRules.Effective("crossbowReload", AscensionPassives.Get("crossbowReload")) / 100f;
    }
}

[HarmonyPatch(typeof(Attack), nameof(Attack.GetAttackHealth))]
static class AscensionBloodCost
{
    [HarmonyPostfix]
    static void Postfix(Attack __instance, ref float __result)
    {
        // Lowers the health cost of blood magic attacks by the percent.
        if (__instance.m_character == Player.m_localPlayer && __instance.m_weapon?.m_shared.m_skillType == Skills.SkillType.BloodMagic)
            __result *= 1 - AscensionRules.Effective("bloodCost", AscensionPassives.Get("bloodCost")) / 100f;
    }
}

[HarmonyPatch(typeof(Minimap), nameof(Minimap.Explore), typeof(Vector3), typeof(float))]
static class AscensionExploreRadius
{
    [HarmonyPrefix]
    static void Prefix(ref float radius)
    {
        // Scales every reveal while a local player exists: 15 percent gives 1.15 times the radius.
        if (Player.m_localPlayer)
            radius *= 1 + AscensionRules.Effective("exploreRadius", AscensionPassives.Get("exploreRadius")) / 100f;
    }
}

[HarmonyPatch(typeof(SE_Wet), nameof(SE_Wet.UpdateStatusEffect))]
static class AscensionWetDuration
{
    [HarmonyPrefix]
    static void Prefix(SE_Wet __instance, out float __state) => __state = __instance.m_time;

    [HarmonyPostfix]
    static void Postfix(SE_Wet __instance, float __state)
    {
        if (__instance.m_character == Player.m_localPlayer)
            __instance.m_time += AscensionRules.WetTimeBonus(__instance.m_time - __state, AscensionPassives.Get("wetDuration"));
    }
}
