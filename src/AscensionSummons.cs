/*
 * Links tamed summons to their caster so the caster's passives apply to them. When a blood magic
 * spawn ability sets up a creature, Mark stores the caster's account and character id on the
 * creature's ZDO; Caster later reads them back into the Known cache, with limited retries and a
 * compatibility fallback, and Locate finds the live Player through the throttled Owners cache. The
 * result scales summon damage through GetRandomSkillFactor and feeds the damage patch's poison,
 * spirit and level-cap handling. Both caches are emptied on ZNet shutdown.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace VikingsAscension;

// Summons are tied to their caster by account and character id stored on the creature, so the
// caster's passives follow their summons. Creatures marked by a compatible summoner mod are read
// through AscensionSummonerCompatibility.
internal static class AscensionSummons
{
    internal const string KeyAccount = "VAsc_SummonerAccount";
    internal const string KeyCharacter = "VAsc_SummonerCharacter";
    /// <summary>
    /// An unresolved creature is tried at most four times, RetrySeconds apart, and then not again
    /// until Clear.
    /// </summary>
    private const int MaxAttempts = 4;
    private const float RetrySeconds = 4f;
    /// <summary>
    /// Minimum wait between live-player searches for one account and character pair.
    /// </summary>
    private const float LookupSeconds = 2f;

    /// <summary>
    /// Known is keyed by creature ZDO id; Owners by "account:characterId".
    /// </summary>
    private static readonly Dictionary<ZDOID, Identity> Known = new();
    private static readonly Dictionary<string, Owner> Owners = new();

    private sealed class Identity
    {
        internal string Account = "";
        internal long Character;
        internal int Attempts;
        internal float NextResolve;
        /// <summary>
        /// Both a non-empty account and a nonzero character id are required.
        /// </summary>
        internal bool Valid => Account.Length > 0 && Character != 0L;
    }

    private sealed class Owner
    {
        internal Player? Player;
        internal float NextLookup;
    }

    internal static string Normalize(string? account)
    {
        var value = (account ?? "").Trim();
        // Returns "" for trimmed lengths outside 3..128 or any whitespace or control character: "
        // ab " trims to "ab", which is too short.
        return value.Length < 3 || value.Length > 128 || !value.All(c => !char.IsWhiteSpace(c) && !char.IsControl(c))
            ? "" : value;
    }

    internal static bool TryIdentity(Player player, out string account, out long character)
    {
        account = "";
        // The character id is filled in even when the method returns false.
        character = player ? player.GetPlayerID() : 0L;
        if (!player || character == 0L || !ZNet.instance || !player.m_nview || !player.m_nview.IsValid()) return false;
        var uid = player.m_nview.GetZDO().m_uid;
        // The account comes from the server player-list entry whose character ZDO matches this
        // player.
        foreach (var info in ZNet.instance.GetPlayerList())
        {
            if (info.m_characterID != uid) continue;
            account = Normalize(info.m_userInfo.m_id.ToString());
            break;
        }
        // The local user id is a fallback only for the local player.
        if (account.Length == 0 && player == Player.m_localPlayer)
            account = Normalize(UserInfo.GetLocalUser().UserId.ToString());
        return account.Length > 0;
    }

    internal static void Mark(Character creature, Character caster)
    {
        var player = caster as Player;
        if (player is null || !creature || creature.IsPlayer() || !creature.m_nview || !creature.m_nview.IsValid()
            || !creature.m_nview.IsOwner()) return;
        var zdo = creature.m_nview.GetZDO();
        // The first mark wins: an already marked creature keeps its original caster.
        if (Normalize(zdo.GetString(KeyAccount, "")).Length > 0) return;
        if (!TryIdentity(player, out var account, out var character)) return;
        zdo.Set(KeyAccount, account);
        zdo.Set(KeyCharacter, character);
        Known[zdo.m_uid] = new Identity { Account = account, Character = character };
        // Seeds the owner cache with the caster so the first Locate returns them without a search.
        Owners[account + ":" + character] = new Owner { Player = player, NextLookup = Time.time + LookupSeconds };
    }

    internal static float Bonus(Character creature)
    {
        var caster = AscensionPlugin.Enabled.Value ? Caster(creature) : null;
        return caster ? AscensionPassives.Bonus(caster!, "bloodDamage") : 0f;
    }

    internal static Player? Caster(Character creature)
    {
        // Only tamed, non-player creatures can have a caster.
        if (!creature || creature.IsPlayer() || !creature.IsTamed()) return null;
        var view = creature.m_nview;
        if (!view || !view.IsValid()) return null;
        var zdo = view.GetZDO();
        if (!Known.TryGetValue(zdo.m_uid, out var identity))
        {
            // Above 1024 entries, those whose ZDO no longer exists are dropped before adding.
            if (Known.Count > 1024) Prune();
            Known[zdo.m_uid] = identity = new Identity();
        }
        if (!identity.Valid && !Resolve(view, zdo, identity)) return null;
        return Locate(identity);
    }

    private static bool Resolve(ZNetView view, ZDO zdo, Identity identity)
    {
        if (identity.Attempts >= MaxAttempts || Time.time < identity.NextResolve) return false;
        // The attempt is counted before the read, so failed reads also use up the retry budget.
        identity.Attempts++;
        identity.NextResolve = Time.time + RetrySeconds;
        var account = Normalize(zdo.GetString(KeyAccount, ""));
        var character = zdo.GetLong(KeyCharacter, 0L);
        if (account.Length == 0 || character == 0L)
        {
            if (!AscensionSummonerCompatibility.TryRead(zdo, out account, out character)) return false;
            // Identity read through the compatibility path is written back only by the ZDO's
            // owner.
            if (view.IsOwner())
            {
                zdo.Set(KeyAccount, account);
                zdo.Set(KeyCharacter, character);
            }
        }
        identity.Account = account;
        identity.Character = character;
        return true;
    }

    private static Player? Locate(Identity identity)
    {
        var key = identity.Account + ":" + identity.Character;
        if (!Owners.TryGetValue(key, out var owner)) Owners[key] = owner = new Owner();
        var cached = owner.Player;
        // A cached player is reused while it is alive and still has the same character id;
        // otherwise a throttled search follows.
        if (cached && cached!.GetPlayerID() == identity.Character) return cached;
        if (Time.time < owner.NextLookup) return null;
        owner.NextLookup = Time.time + LookupSeconds;
        // Cleared first so a failed search returns null until the next lookup time.
        owner.Player = null;
        foreach (var player in Player.GetAllPlayers())
        {
            // Both the character id and the account must match.
            if (player && player.GetPlayerID() == identity.Character && TryIdentity(player, out var account, out _)
                && account == identity.Account)
            {
                owner.Player = player;
                break;
            }
        }
        return owner.Player;
    }

    private static void Prune()
    {
        foreach (var uid in Known.Keys.ToList())
            if (ZDOMan.instance == null || ZDOMan.instance.GetZDO(uid) == null) Known.Remove(uid);
    }

    internal static void Clear()
    {
        Known.Clear();
        Owners.Clear();
    }
}

[HarmonyPatch(typeof(SpawnAbility), "SetupAoe")]
internal static class AscensionSummonCapture
{
    [HarmonyPostfix]
    private static void Postfix(SpawnAbility __instance, Character owner)
    {
        // Here owner is the spawned creature and m_owner is the caster; only blood magic spawn
        // abilities count.
        if (!owner || __instance.m_copySkill != Skills.SkillType.BloodMagic) return;
        AscensionSummons.Mark(owner, __instance.m_owner);
        AscensionMechanics.ExtendSummon(owner, __instance.m_owner);
    }
}

[HarmonyPatch(typeof(MonsterAI), "Start")]
internal static class AscensionSummonerLifetime
{
    [HarmonyPostfix]
    private static void Postfix(MonsterAI __instance)
    {
        AscensionMechanics.ExtendSummonerLifetime(__instance.m_character);
    }
}

[HarmonyPatch(typeof(Character), "GetRandomSkillFactor")]
internal static class AscensionSummonDamage
{
    [HarmonyPostfix]
    private static void Postfix(Character __instance, ref float __result)
    {
        var bonus = AscensionSummons.Bonus(__instance);
        // The caster's bloodDamage percent scales the random skill factor: 25 gives 1.25.
        if (bonus > 0f) __result *= 1f + bonus / 100f;
    }
}

[HarmonyPatch(typeof(ZNet), "Shutdown")]
internal static class AscensionSummonReset
{
    [HarmonyPostfix]
    private static void Postfix()
    {
        // Clears summon caches and parry state so no cached Player objects or attempts survive the
        // session.
        AscensionSummons.Clear();
        AscensionParryRecovery.Clear();
    }
}
