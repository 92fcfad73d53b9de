/*
 * Runs a once-per-second check for a player that rolls, for each nearby creature, whether that
 * player's Challenge rune adds a star. When a roll wins, every peer is told through an RPC. The
 * creature's owner records contributing IDs in a comma-separated ZDO string and raises the level.
 * A Watch coroutine on each peer lowers the level again for contributors who are no longer in
 * range with their active flag set. Players publish that flag in their own ZDO, and the owner
 * pushes levels to every peer through LevelRpc.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace VikingsAscension
{
    /// <summary>
    /// Challenge rune: while worn, nearby creatures may gain an extra star. Each player rolls once
    /// per creature, and the star is taken away again once that player is no longer nearby with
    /// the rune active.
    /// </summary>
    internal static class AscensionRuneChallenge
    {
        private const string DataKey = "VAsc_Challenge";
        private const string ClaimRpc = "VAsc_Challenge";
        private const string LevelRpc = "VAsc_ChallengeLevel";
        /// <summary>
        /// Creatures whose ZDO holds 5 under this key are skipped while Creature Level and Loot
        /// Control is loaded.
        /// </summary>
        private const string SplitKey = "CL&LC effect";
        private const int SplitEffect = 5;
        private const float Interval = 1f;
        /// <summary>
        /// Extra metres beyond Range within which a present owner keeps ownership of a creature
        /// that won a roll.
        /// </summary>
        private const float OwnerSlack = 20f;
        /// <summary>
        /// Level is stars plus one. Without Creature Level and Loot Control enabled, no creature is
        /// raised past level 3.
        /// </summary>
        private const int VanillaCap = 3;
        private static float _elapsed;
        /// <summary>
        /// Player ZDO flag that Watch reads to tell whether a contributor still has the rune
        /// active.
        /// </summary>
        private static readonly int ActiveKey = "VAsc_ChallengeActive".GetStableHashCode();
        private static readonly List<Player> Nearby = new();
        /// <summary>
        /// These are reused buffers. Tick walks a copy of Character.s_characters, so changes to
        /// that list during the loop do not disturb it.
        /// </summary>
        private static readonly List<Character> Characters = new();

        private static float Range => 80f;

        /// <summary>
        /// Gives the percent chance from the utility item's Challenge level. No utility item, or a
        /// disabled rune, gives 0.
        /// </summary>
        private static float Chance(Player player)
        {
            ItemDrop.ItemData? utility = player.m_utilityItem;
            return utility != null
                ? AscensionRunes.Value(AscensionRunes.Challenge, AscensionRunes.Level(utility, AscensionRunes.Challenge))
                : 0f;
        }

        /// <summary>
        /// Returns a new list on every call, so edits take effect only once they are written back
        /// to the ZDO.
        /// </summary>
        private static List<string> Contributors(ZDO? data)
        {
            string text = data?.GetString(DataKey, "") ?? "";
            return text.Length != 0 ? text.Split(',').ToList() : new List<string>();
        }

        private static bool Candidate(Character character)
        {
            if (!character || character.IsPlayer() || character.IsTamed() || !character.m_nview ||
                !character.m_nview.IsValid())
                return false;
            if (character.IsBoss() && !AscensionPlugin.RuneChallengeBosses.Value) return false;
            return !CreatureLevelControl.API.IsLoaded() ||
                character.m_nview.GetZDO().GetInt(SplitKey, 0) != SplitEffect;
        }

        /// <summary>
        /// Matches the creature's owner ID against each player's ZDOID user ID and allows Range
        /// plus OwnerSlack, which is 100 metres.
        /// </summary>
        private static bool OwnerNearby(Character character)
        {
            long owner = character.m_nview.GetZDO().GetOwner();
            Player? player = Player.s_players.FirstOrDefault(candidate => candidate.GetZDOID().UserID == owner);
            return player && Vector3.Distance(character.transform.position, player!.transform.position) <=
                Range + OwnerSlack;
        }

        internal static void Tick(Player player)
        {
            // A single static timer, so the checks run at most once per Interval.
            _elapsed += Time.deltaTime;
            if (_elapsed < Interval) return;
            _elapsed = 0f;
            float chance = AscensionPlugin.Enabled.Value && !player.IsDead() ? Chance(player) : 0f;
            ZDO? zdo = player.m_nview.GetZDO();
            // The flag is written only when it changes, so the ZDO is not rewritten every second.
            if (zdo != null && zdo.GetBool(ActiveKey, false) != chance > 0f)
                zdo.Set(ActiveKey, chance > 0f);
            if (chance <= 0f) return;
            // Contributors are stored and compared as decimal strings of these IDs.
            string self = ZDOMan.instance.m_sessionID.ToString();
            Characters.Clear();
            Characters.AddRange(Character.s_characters);
            foreach (Character character in Characters)
            {
                if (!Candidate(character) ||
                    Vector3.Distance(player.transform.position, character.transform.position) >= Range)
                    continue;
                if (!CreatureLevelControl.API.IsEnabled() && character.GetLevel() >= VanillaCap) continue;
                if (Contributors(character.m_nview.GetZDO()).Contains(self)) continue;
                // Seeded per player and creature so the same pair always rolls the same result.
                UnityEngine.Random.State state = UnityEngine.Random.state;
                UnityEngine.Random.InitState((int)(player.GetZDOID().ID + character.GetZDOID().ID));
                // The chance is split among players near the creature: 50% with two players in
                // range gives a threshold of 0.25. Max keeps the divisor at least 1.
                bool won = UnityEngine.Random.value < chance / 100f /
                    Mathf.Max(Player.GetPlayersInRangeXZ(character.transform.position, Range), 1);
                // Restores the global random state, so the fixed seed does not change later
                // UnityEngine.Random results.
                UnityEngine.Random.state = state;
                if (!won) continue;
                // Ownership is taken only when the current owner is absent, so the winner's
                // machine can apply the level.
                if (!character.m_nview.IsOwner() && !OwnerNearby(character))
                    character.m_nview.ClaimOwnership();
                character.m_nview.InvokeRPC(ZNetView.Everybody, ClaimRpc);
            }
        }

        /// <summary>
        /// Called from Character Awake. LevelRpc is obeyed only from the creature's current owner
        /// and only for levels of 1 or more. A creature that loads with contributors restarts its
        /// Watch.
        /// </summary>
        internal static void Register(Character character)
        {
            if (!character.m_nview || character.m_nview.GetZDO() == null) return;
            character.m_nview.Register(ClaimRpc, (long sender) => Claim(character, sender));
            character.m_nview.Register<int>(LevelRpc, (sender, level) =>
            {
                ZDO? zdo = character.m_nview.GetZDO();
                if (zdo != null && sender == zdo.GetOwner() && level >= 1) character.SetLevel(level);
            });
            if (Contributors(character.m_nview.GetZDO()).Count > 0)
                character.StartCoroutine(Watch(character));
        }

        /// <summary>
        /// Runs on every peer. Each peer starts Watch when the first contributor arrives, but only
        /// the owner adds the ID, raises the level by one and stores the list. A repeated sender
        /// changes nothing.
        /// </summary>
        private static void Claim(Character character, long sender)
        {
            if (!CreatureLevelControl.API.IsEnabled() && character.GetLevel() >= VanillaCap) return;
            ZDO zdo = character.m_nview.GetZDO();
            List<string> contributors = Contributors(zdo);
            string id = sender.ToString();
            if (contributors.Contains(id)) return;
            if (contributors.Count == 0) character.StartCoroutine(Watch(character));
            if (!character.m_nview.IsOwner()) return;
            contributors.Add(id);
            Raise(character, character.GetLevel() + 1);
            zdo.Set(DataKey, string.Join(",", contributors));
        }

        private static void Raise(Character character, int level)
        {
            // Floors the level at 1 before broadcasting it.
            character.SetLevel(Mathf.Max(1, level));
            character.m_nview.InvokeRPC(ZNetView.Everybody, LevelRpc, character.GetLevel());
        }

        private static IEnumerator Watch(Character character)
        {
            // Claim starts this coroutine before the owner writes the contributor list, and other
            // peers get that list later still. Without waiting for it, the main loop would see an
            // empty list and end at once.
            yield return null;
            while (character && character.m_nview.IsValid() &&
                   Contributors(character.m_nview.GetZDO()).Count == 0)
                yield return new WaitForSeconds(Interval);
            while (character && character.m_nview.IsValid() &&
                   Contributors(character.m_nview.GetZDO()).Count > 0)
            {
                // Only the owner trims. Other peers keep looping, so the check carries on if
                // ownership moves.
                if (character.m_nview.IsOwner())
                {
                    List<string> contributors = Contributors(character.m_nview.GetZDO());
                    Nearby.Clear();
                    Player.GetPlayersInRange(character.transform.position, Range, Nearby);
                    HashSet<string> active = new(Nearby
                        .Where(player => player.m_nview.GetZDO()?.GetBool(ActiveKey, false) ?? false)
                        .Select(player => player.GetZDOID().UserID.ToString()));
                    // Drops each contributor who is not both within Range and flagged active, and
                    // lowers the level by that count. Level 3 with two contributors, one of whom
                    // leaves, becomes level 2.
                    int removed = contributors.RemoveAll(id => !active.Contains(id));
                    if (removed > 0)
                    {
                        Raise(character, character.GetLevel() - removed);
                        character.m_nview.GetZDO().Set(DataKey, string.Join(",", contributors));
                    }
                }
                yield return new WaitForSeconds(Interval);
            }
        }
    }

    [HarmonyPatch(typeof(Character), "Awake")]
    internal static class AscensionRuneChallengeRegister
    {
        [HarmonyPostfix]
        private static void Postfix(Character __instance) => AscensionRuneChallenge.Register(__instance);
    }
}
