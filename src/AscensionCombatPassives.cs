/*
 * Applies combat passives through Harmony patches on the game's blocking, stamina, eitr, damage,
 * projectile and ammo methods, nearly all limited to the local player. Parry recovery keeps a
 * stack of Attempt records: the BlockAttack prefix pushes one, the AddStaggerDamage postfix writes
 * the stagger outcome into the top record while the block is running, the BlockAttack postfix
 * decides whether to heal, and the finalizer pops the record. Heal cooldown and the attempt stack
 * are static and are reset by AscensionParryRecovery.Clear from the ZNet.Shutdown patch. The
 * RPC_Damage patch builds outgoing bonuses in a fixed order, then the level cap, then the local
 * player's incoming reductions.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace VikingsAscension;

// A timed block against a hostile creature heals the local player, at most once per cooldown.
// Stagger is read from AddStaggerDamage, so a guard that broke on the same hit does not count.
//
// Finalizer, not postfix: state has to wind down even when an exception unwinds the call, or the
// next block inherits a window it never opened.
[HarmonyPatch(typeof(Humanoid), "BlockAttack")]
internal static class AscensionParryRecovery
{
    /// <summary>
    /// One record per BlockAttack call; Previous holds whatever attempt was current when this call
    /// began, so a nested BlockAttack gets its own record and its stagger result never lands on the
    /// outer call.
    /// </summary>
    internal sealed class Attempt
    {
        internal Attempt Previous;
        internal Player Player;
        /// <summary>
        /// True only when the timed-block window held as the block started.
        /// </summary>
        internal bool Window;
        /// <summary>
        /// Set only when AddStaggerDamage ran for this player during this call; without it the
        /// postfix never heals.
        /// </summary>
        internal bool Checked;
        internal bool Staggered;
        /// <summary>
        /// Whether HaveStamina(0f) held right after the stagger check, so a block that drained
        /// stamina to nothing earns no heal.
        /// </summary>
        internal bool Stamina;
    }

    /// <summary>
    /// Top of the attempt stack; null when no BlockAttack call is in progress.
    /// </summary>
    private static Attempt _current;
    /// <summary>
    /// The heal cooldown belongs to one Player object; when a different player blocks, _nextHeal is
    /// zeroed so the new character does not inherit the old wait.
    /// </summary>
    private static Player _lastPlayer;
    private static float _nextHeal;

    [HarmonyPrefix]
    private static void Prefix(Humanoid __instance, Character attacker, out Attempt __state)
    {
        // The record is pushed before any early return so the finalizer always has a matching
        // record to pop; an unarmed record keeps Player null, which the postfix and StaggerChecked
        // both treat as "no heal".
        __state = new Attempt { Previous = _current };
        _current = __state;
        if (__instance != Player.m_localPlayer || !attacker || attacker.IsPlayer() || attacker.IsTamed()
            || AscensionPassives.Get("parryHeal") <= 0)
            return;
        __state.Player = Player.m_localPlayer;
        // The window needs a blocker whose timed block bonus exceeds 1 and a block timer in [0,
        // 0.25) seconds: a timer of 0.1 qualifies, 0.25 or 0.3 does not.
        __state.Window = __instance.GetCurrentBlocker()?.m_shared.m_timedBlockBonus > 1
                         && __instance.m_blockTimer >= 0f && __instance.m_blockTimer < 0.25f;
    }

    internal static void StaggerChecked(Character character, bool staggered)
    {
        // Only the innermost attempt is updated, and only when it was armed and the staggered
        // character is its player.
        var attempt = _current;
        if (attempt == null || !attempt.Player || attempt.Player != character) return;
        attempt.Checked = true;
        attempt.Staggered = staggered;
        attempt.Stamina = character.HaveStamina(0f);
    }

    [HarmonyPostfix]
    private static void Postfix(bool __result, Attempt __state)
    {
        var player = __state.Player;
        // Every condition must hold: block succeeded, window, stagger checked, not staggered,
        // stamina left, player alive and below maximum health; a parry at full health therefore
        // does not start the cooldown.
        if (!__result || !__state.Window || !__state.Checked || __state.Staggered || !__state.Stamina
            || !player || player.IsDead() || player.GetHealth() >= player.GetMaxHealth()) return;
        if (_lastPlayer != player)
        {
            _lastPlayer = player;
            _nextHeal = 0;
        }
        // Unscaled time keeps the cooldown in real seconds whatever the game's time scale is.
        if (Time.unscaledTime < _nextHeal) return;
        var heal = AscensionRules.ParryRecovery(player.GetMaxHealth(), AscensionPassives.Get("parryHeal"));
        if (heal <= 0) return;
        // Five-second cooldown: a heal at 10 s blocks another until 15 s, so a parry at 14 s gives
        // nothing.
        _nextHeal = Time.unscaledTime + AscensionRules.ParryCooldown;
        player.Heal(heal, true);
    }

    [HarmonyFinalizer]
    private static void Finalizer(Attempt __state)
    {
        // Restores the attempt that was current before this call; the null check covers a
        // finalizer that runs without a state from the prefix.
        if (__state != null) _current = __state.Previous;
    }

    internal static void Clear()
    {
        _current = null;
        _lastPlayer = null;
        _nextHeal = 0;
    }
}

// The stagger result is what separates a parry from a guard that cracked on the same hit.
[HarmonyPatch(typeof(Character), "AddStaggerDamage")]
internal static class AscensionParryStaggerCheck
{
    [HarmonyPostfix]
    private static void Postfix(Character __instance, bool __result)
    {
        // The AddStaggerDamage result is recorded as "staggered" for the block in progress.
        AscensionParryRecovery.StaggerChecked(__instance, __result);
    }
}

[HarmonyPatch(typeof(Player), "GetTotalFoodValue")]
internal static class AscensionMaximumResources
{
    [HarmonyPostfix]
    private static void Postfix(Player __instance, ref float hp, ref float stamina, ref float eitr)
    {
        // Only the local player's pools are raised; other characters keep their food totals.
        if (__instance != Player.m_localPlayer) return;
        hp += AscensionPassives.Get("maxHealth") + AscensionPassives.Get("strength");
        stamina += AscensionPassives.Get("maxStamina") + AscensionPassives.Get("resistance");
        // Only a pool you already have is raised by maxEitr.
        if (eitr > 0) eitr += AscensionPassives.Get("maxEitr");
        // Intelligence adds eitr even with no pool: with maxEitr 20 and intelligence 5, a food
        // eitr of 0 becomes 5, while a food eitr of 10 becomes 35.
        eitr += AscensionPassives.Get("intelligence");
    }
}

// Tool cost stacks with attack cost under a 40% cap; the attack-cost share is divided back out.
[HarmonyPatch(typeof(Attack), "GetAttackStamina")]
internal static class AscensionToolCost
{
    [HarmonyPostfix]
    private static void Postfix(Attack __instance, ref float __result)
    {
        if (__instance.m_character != Player.m_localPlayer || __instance.m_weapon is null) return;
        var damage = __instance.m_weapon.GetDamage();
        // Only weapons that deal chop or pickaxe damage count as tools.
        if (damage.m_chop <= 0f && damage.m_pickaxe <= 0f) return;
        var attackCost = Math.Min(40f, AscensionPassives.Get("attackCost"));
        var total = Math.Min(40f, attackCost + AscensionPassives.Get("toolCost"));
        // With attackCost 30 and toolCost 20 the total is capped at 40, so the factor is 60/70 ≈
        // 0.857; applied to a result already cut by 30%, the net cost is 60% of base.
        __result *= (100f - total) / Math.Max(1f, 100f - attackCost);
    }
}

[HarmonyPatch(typeof(Attack), "GetAttackEitr", typeof(Character), typeof(ItemDrop.ItemData))]
internal static class AscensionElementalCost
{
    [HarmonyPostfix]
    private static void Postfix(Character character, ItemDrop.ItemData weapon, ref float __result)
    {
        // Only elemental magic weapons are affected; the factor is 1 plus AscensionPassives.Cost
        // for elementalCost.
        if (character == Player.m_localPlayer && weapon.m_shared.m_skillType == Skills.SkillType.ElementalMagic)
            __result *= 1f + AscensionPassives.Cost("elementalCost");
    }
}

// Outgoing damage from a player, or from a player's summon, and incoming damage to the local player.
[HarmonyPatch(typeof(Character), "RPC_Damage")]
internal static class AscensionCombatDamage
{
    /// <summary>
    /// Scales only poison and spirit by the attacker's percentages; used for blood magic hits and
    /// for hits from a player's summon.
    /// </summary>
    private static void Curse(Player attacker, HitData hit)
    {
        hit.m_damage.m_poison *= 1f + AscensionPassives.Bonus(attacker, "poisonDamage") / 100f;
        hit.m_damage.m_spirit *= 1f + AscensionPassives.Bonus(attacker, "spiritDamage") / 100f;
    }

    /// <summary>
    /// Scales the whole hit by a factor from the attacker's level (stored ZDO value, default 1,
    /// clamped to 1..MaxLevel) against the creature's level; players, tamed creatures and creatures
    /// with level 0 or below are left as they are.
    /// </summary>
    private static void Cap(Character target, Player attacker, HitData hit)
    {
        if (target.IsPlayer() || target.IsTamed()) return;
        var creatureLevel = AscensionExperience.CreatureLevel(target);
        if (creatureLevel <= 0) return;
        var attackerLevel = attacker.m_nview.GetZDO().GetInt(AscensionProgression.LevelKey, 1);
        hit.m_damage.Modify(AscensionRules.DamageFactor(
            Mathf.Clamp(attackerLevel, 1, AscensionPlugin.Experience.MaxLevel), creatureLevel,
            AscensionPlugin.Experience.DamageCap));
    }

    [HarmonyPrefix]
    private static void Prefix(Character __instance, ref HitData hit)
    {
        // Runs only on the peer owning the target's network view, so each hit is modified once,
        // where its damage is applied.
        if (!AscensionPlugin.Enabled.Value || !__instance.m_nview || !__instance.m_nview.IsValid()
            || !__instance.m_nview.IsOwner() || hit is null) return;
        var attacker = hit.GetAttacker() as Player;
        if (attacker is not null && attacker.m_nview && attacker.m_nview.IsValid())
        {
            var wounded = AscensionRules.Effective("woundedDamage", AscensionPassives.Bonus(attacker, "woundedDamage"), 0f);
            // The wounded bonus needs an untamed non-player target, a physical weapon skill and a
            // direct hit, not a burning or poison tick; the multiplier is derived from the
            // target's current and maximum health.
            if (!__instance.IsPlayer() && !__instance.IsTamed() && AscensionPassives.PhysicalWeapon(hit.m_skill)
                && hit.m_hitType != HitData.HitType.Burning && hit.m_hitType != HitData.HitType.Poisoned)
                hit.m_damage.Modify(AscensionRules.WoundedMultiplier(wounded, __instance.GetHealth(), __instance.GetMaxHealth()));
            // The physical percentage touches only blunt, slash and pierce, leaving elemental and
            // other damage types unchanged.
            var physical = 1f + AscensionPassives.Bonus(attacker, "physicalDamage") / 100f;
            hit.m_damage.m_blunt *= physical;
            hit.m_damage.m_slash *= physical;
            hit.m_damage.m_pierce *= physical;
            var weapon = AscensionPassives.Weapon(attacker, hit.m_skill);
            if (weapon > 0f) hit.m_damage.Modify(1f + weapon / 100f);
            if (hit.m_skill == Skills.SkillType.ElementalMagic)
            {
                var proc = AscensionRules.Effective("elementalProc", AscensionPassives.Bonus(attacker, "elementalProc"), 0f);
                // Proc is a percent: with proc 20 the roll passes when Random.value * 100 < 20,
                // about one hit in five. The added fire is half the hit's total so far and is
                // added before the fire multiplier, so fire bonuses also scale it.
                if (!__instance.IsPlayer() && !__instance.IsTamed() && hit.m_hitType != HitData.HitType.Burning
                    && hit.m_hitType != HitData.HitType.Poisoned && UnityEngine.Random.value * 100f < proc)
                    hit.m_damage.m_fire += hit.GetTotalDamage() * AscensionRules.ElementalProcDamage;
                var elemental = AscensionPassives.Bonus(attacker, "elementalDamage");
                hit.m_damage.m_fire *= 1f + (elemental + AscensionPassives.Bonus(attacker, "fireDamage")) / 100f;
                hit.m_damage.m_frost *= 1f + (elemental + AscensionPassives.Bonus(attacker, "frostDamage")) / 100f;
                hit.m_damage.m_lightning *= 1f + (elemental + AscensionPassives.Bonus(attacker, "lightningDamage")) / 100f;
            }
            if (hit.m_skill == Skills.SkillType.BloodMagic)
            {
                hit.m_damage.Modify(1f + AscensionPassives.Bonus(attacker, "bloodDamage") / 100f);
                Curse(attacker, hit);
            }
            // Crit chance is capped at 50%; a crit multiplies every damage type by 1.5 after all
            // bonuses above, so it compounds with them.
            if (hit.GetTotalDamage() > 0f
                && UnityEngine.Random.value < Mathf.Min(0.5f, AscensionPassives.Bonus(attacker, "criticalChance") / 100f))
                hit.m_damage.Modify(1.5f);
            hit.m_staggerMultiplier *= 1f + AscensionPassives.Bonus(attacker, "staggerDamage") / 100f;
            hit.m_backstabBonus *= 1f + AscensionPassives.Bonus(attacker, "backstabDamage") / 100f;
            // The level cap comes last among outgoing changes so it scales the fully boosted hit.
            Cap(__instance, attacker, hit);
        }
        else
        {
            // A non-player attacker that is a located player's summon gets the caster's poison and
            // spirit bonuses and the caster's level cap, but no weapon, elemental or crit bonuses.
            var source = hit.GetAttacker();
            if (source is not null)
            {
                var caster = AscensionSummons.Caster(source);
                if (caster is not null && caster.m_nview && caster.m_nview.IsValid())
                {
                    Curse(caster, hit);
                    Cap(__instance, caster, hit);
                }
            }
        }
        // This block runs after the outgoing bonuses, so a player-versus-player hit on the local
        // player gets both.
        if (__instance == Player.m_localPlayer)
        {
            // The general reduction applies only to hits with an attacker, while the elemental
            // resistances below apply to every hit, including attackerless ones.
            if (hit.HaveAttacker()) hit.m_damage.Modify(1f - AscensionPassives.Fraction("damageReduction", 0.25f));
            hit.m_damage.m_fire *= 1f - AscensionPassives.Fraction("fireResist", 0.4f);
            hit.m_damage.m_frost *= 1f - AscensionPassives.Fraction("frostResist", 0.4f);
            hit.m_damage.m_poison *= 1f - AscensionPassives.Fraction("poisonResist", 0.4f);
            hit.m_damage.m_lightning *= 1f - AscensionPassives.Fraction("lightningResist", 0.4f);
        }
    }
}

// Bows and crossbows roll echoShot, elemental staffs roll arcaneEcho; a hit adds one more burst.
[HarmonyPatch(typeof(Attack), "ProjectileAttackTriggered")]
internal static class AscensionExtraProjectile
{
    /// <summary>
    /// Seconds before the added burst fires when a single-shot attack is turned into a burst.
    /// </summary>
    private const float Delay = 0.1f;

    [HarmonyPostfix]
    private static void Postfix(Attack __instance)
    {
        if (__instance.m_character != Player.m_localPlayer || __instance.m_weapon is null) return;
        var skill = __instance.m_weapon.m_shared.m_skillType;
        var effect = skill is Skills.SkillType.Bows or Skills.SkillType.Crossbows ? "echoShot"
            : skill == Skills.SkillType.ElementalMagic ? "arcaneEcho" : "";
        if (effect.Length == 0 || !AscensionMechanics.Roll(effect)) return;
        // A single-burst attack is turned into a burst sequence: started, first burst counted as
        // fired, timer set so the extra burst follows after Delay; attacks that already burst
        // simply get one more.
        if (__instance.m_projectileBursts == 1)
        {
            __instance.m_projectileAttackStarted = true;
            __instance.m_projectileBurstsFired = 1;
            __instance.m_projectileFireTimer = Delay;
        }
        __instance.m_projectileBursts++;
    }
}

// On a successful ammoSave roll the ammo is resolved for the shot but not consumed.
[HarmonyPatch(typeof(Attack), "UseAmmo", new[] { typeof(ItemDrop.ItemData) }, new[] { ArgumentType.Out })]
internal static class AscensionAmmoSave
{
    [HarmonyPrefix]
    private static bool Prefix(Attack __instance, ref ItemDrop.ItemData ammoItem, ref bool __result, bool __runOriginal)
    {
        // Stands aside when an earlier prefix already skipped the original.
        if (!__runOriginal || __instance.m_character != Player.m_localPlayer || __instance.m_weapon is null) return true;
        var skill = __instance.m_weapon.m_shared.m_skillType;
        if (skill is not (Skills.SkillType.Bows or Skills.SkillType.Crossbows) || !AscensionMechanics.Roll("ammoSave"))
            return true;
        var ammo = AscensionRequirements.ResolveAmmo(__instance.m_character, __instance.m_weapon);
        // When no ammo can be resolved, the original runs and handles the no-ammo case itself.
        if (ammo is null) return true;
        ammoItem = ammo;
        __instance.m_ammoItem = ammo;
        // Reporting success and returning false skips the original, so the ammo stack is not
        // reduced.
        __result = true;
        return false;
    }
}
