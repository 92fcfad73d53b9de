/*
 * Adds lifesteal, cleave and reflection to Character.RPC_Damage, acting only on the amount that
 * really left the target's health. The RPC_Damage prefix pushes a DamageAttempt onto a static
 * stack. ApplyDamage patches measure health before and after and add the loss to that attempt. The
 * RPC_Damage postfix spends the total on effects, and the finalizer pops the attempt even if the
 * method throws. Hits created here carry a marker so they never start another attempt.
 */
using System.Collections.Generic;
using UnityEngine;

namespace VikingsAscension;

// Applies lifesteal, cleave and damage reflection once Character.RPC_Damage has removed health.
internal static class AscensionDamageEffects {
    /// <summary>
    /// Attempts form a linked stack through Previous, so a nested RPC_Damage restores the outer
    /// attempt when it ends.
    /// </summary>
    internal sealed class DamageAttempt {
        internal DamageAttempt Previous;
        internal Character Target;
        internal HitData Hit;
        /// <summary>
        /// This second clone keeps the attacker, direction, skill and ranged flag as received, even
        /// if later code changes Hit.
        /// </summary>
        internal HitData Original;
        internal float Damage;
    }

    /// <summary>
    /// Weak-spot marker put on cleave and reflection hits so that Begin ignores them and the
    /// effects cannot chain.
    /// </summary>
    private const short SecondaryHit = -23750;
    private const float CleaveRange = 3f;
    /// <summary>
    /// Reused buffer for the range query, cleared before each cleave.
    /// </summary>
    private static readonly List<Character> Nearby = new();

    private static DamageAttempt _current;
    internal static DamageAttempt Begin(Character target, ref HitData hit) {
        // Only the owner of the target records the hit. Secondary hits dealt here are skipped.
        if (!AscensionPlugin.Enabled.Value || hit == null || !target.m_nview || !target.m_nview.IsValid()
            || !target.m_nview.IsOwner()) return null;
        // The clone replaces the caller's hit through ref, so RPC_Damage and its ApplyDamage calls
        // get this exact object, which Before and Confirm match by reference.
        hit = hit.Clone();
        if (hit.m_weakSpot == SecondaryHit) return null;
        // Track hits on the local player, or hits dealt by a player.
        if (target != Player.m_localPlayer && hit.GetAttacker() is not Player) return null;
        // Pushes the new attempt on top of any attempt already in progress.
        return _current = new DamageAttempt { Previous = _current, Target = target, Hit = hit,
            Original = hit.Clone() };
    }

    /// <summary>
    /// Returns -1 as the "not tracked" signal that Confirm rejects.
    /// </summary>
    internal static float Before(Character target, HitData hit) =>
        _current != null && _current.Target == target && ReferenceEquals(_current.Hit, hit)
            ? target.GetHealth() : -1f;
    internal static void Confirm(Character target, HitData hit, float health) {
        if (health < 0f || _current == null || _current.Target != target || !ReferenceEquals(_current.Hit, hit)) return;
        // Damage adds up across every ApplyDamage call for the same hit.
        _current.Damage += HealthLost(health, target.GetHealth());
    }

    /// <summary>
    /// Healing counts as zero and overkill counts only down to zero. Example: before 50 and after
    /// -10 gives 50, and before 50 and after 60 gives 0.
    /// </summary>
    internal static float HealthLost(float before, float after) => Mathf.Max(0f, before - Mathf.Max(0f, after));

    /// <summary>
    /// Accepts null, so untracked hits leave the stack unchanged.
    /// </summary>
    internal static void End(DamageAttempt attempt) { if (attempt != null) _current = attempt.Previous; }

    internal static void Apply(DamageAttempt attempt) {
        if (attempt == null || attempt.Damage <= 0f || !attempt.Target) return;
        var attacker = attempt.Original.GetAttacker();
        if (!attacker || attacker == attempt.Target) return;
        if (attacker is Player player && !player.IsDead()) {
            // Example: 40 damage with lifeSteal 10 heals the attacker for 4.
            var lifeSteal = AscensionRules.Effective("lifeSteal", AscensionPassives.Bonus(player, "lifeSteal"), 0f);
            if (lifeSteal > 0f) player.Heal(attempt.Damage * lifeSteal / 100f, true);
            Cleave(attempt.Target, player, attempt.Original);
        }
        // Reflection applies only to melee hits on the local player from a living, non-player
        // attacker.
        if (attempt.Target != Player.m_localPlayer || attempt.Original.m_ranged || attacker.IsPlayer()
            || attacker.IsDead()) return;
        var reflect = AscensionMechanics.Value("reflectDamage");
        if (reflect <= 0f) return;
        // The reflected hit is credited to the player, aims back along the original direction, and
        // carries only plain damage. Example: 30 taken with reflect 20 deals 6.
        var reflected = new HitData { m_attacker = attempt.Target.GetZDOID(), m_point = attacker.GetCenterPoint(),
            m_dir = -attempt.Original.m_dir };
        reflected.m_damage.m_damage = attempt.Damage * reflect / 100f;
        DealSecondary(attacker, reflected);
    }

    // Melee physical hits may also strike the closest other enemy near the original target.
    private static void Cleave(Character original, Player player, HitData hit) {
        if (hit.m_ranged || !AscensionPassives.PhysicalWeapon(hit.m_skill)) return;
        var chance = AscensionRules.Effective("cleave", AscensionPassives.Bonus(player, "cleave"), 0f);
        // The chance is a percentage. With cleave 25 a hit cleaves when Random.value is below
        // 0.25.
        if (chance <= 0f || Random.value * 100f >= chance) return;
        Nearby.Clear();
        Character.GetCharactersInRange(original.transform.position, CleaveRange, Nearby);
        Character closest = null;
        var best = float.MaxValue;
        foreach (var character in Nearby) {
            // Skips the original target, players, tamed creatures and the dead, so only other
            // hostile creatures can be cleaved.
            if (!character || character == original || character.IsPlayer() || character.IsTamed()
                || character.IsDead()) continue;
            // Squared distance is enough for finding the nearest and avoids a square root.
            var distance = (character.transform.position - original.transform.position).sqrMagnitude;
            if (distance < best) { best = distance; closest = character; }
        }
        if (!closest) return;
        // The copy keeps the original damage and skill and only moves the impact point to the new
        // target.
        var cleaved = hit.Clone();
        cleaved.m_point = closest.GetCenterPoint();
        DealSecondary(closest, cleaved);
    }

    private static void DealSecondary(Character target, HitData hit) {
        if (!target.m_nview || !target.m_nview.IsValid()) return;
        // The marker is set before sending, so the receiver's Begin ignores this hit.
        hit.m_weakSpot = SecondaryHit;
        target.m_nview.InvokeRPC("RPC_Damage", hit);
    }
}

// Keep on-hit effects and lifesteal until Character.RPC_Damage confirms damage.
[HarmonyLib.HarmonyPatch(typeof(Character), nameof(Character.RPC_Damage))]
internal static class AscensionConfirmedDamage {
    /// <summary>
    /// Runs first so the cloned hit is in place before other prefixes see or change it.
    /// </summary>
    [HarmonyLib.HarmonyPriority(HarmonyLib.Priority.First)]
    [HarmonyLib.HarmonyPrefix]
    private static void Prefix(Character __instance, ref HitData hit, out AscensionDamageEffects.DamageAttempt __state) =>
        __state = AscensionDamageEffects.Begin(__instance, ref hit);

    [HarmonyLib.HarmonyPostfix]
    private static void Postfix(AscensionDamageEffects.DamageAttempt __state) =>
        AscensionDamageEffects.Apply(__state);

    /// <summary>
    /// The finalizer also runs when RPC_Damage throws, so the stack cannot keep a stale attempt.
    /// </summary>
    [HarmonyLib.HarmonyFinalizer]
    private static void Finalizer(AscensionDamageEffects.DamageAttempt __state) => AscensionDamageEffects.End(__state);
}

// Track only damage actually removed from health.
[HarmonyLib.HarmonyPatch(typeof(Character), nameof(Character.ApplyDamage))]
internal static class AscensionDamageHealthChange {
    /// <summary>
    /// Records health before ApplyDamage so the postfix can count only what was really removed.
    /// </summary>
    [HarmonyLib.HarmonyPriority(HarmonyLib.Priority.First)]
    [HarmonyLib.HarmonyPrefix]
    private static void Prefix(Character __instance, HitData hit, out float __state) =>
        __state = AscensionDamageEffects.Before(__instance, hit);

    [HarmonyLib.HarmonyPostfix]
    private static void Postfix(Character __instance, HitData hit, float __state) =>
        AscensionDamageEffects.Confirm(__instance, hit, __state);
}
