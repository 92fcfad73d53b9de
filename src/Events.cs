/*
 * Adds local-player bonuses (woodcutting level, a slower food timer, faster weapon attack
 * animations, a steeper slide angle) through Harmony patches that read AscensionMechanics.Value,
 * and runs a server-checked experience pipeline. Placement, taming and creature-kill patches build
 * an ExperienceReward on the machine that owns the object and hand it to AscensionExperience.Send,
 * which routes it to the server as a request. The server checks the sender, its request budget,
 * duplicate ids and building cooldowns, rolls the amount, then delivers it to the recipient and,
 * for kills, to guild share recipients. Each recipient's Credit applies range, dedup and
 * multipliers before adding experience, and a hard death removes a share of it. ExperienceEventIds
 * fixes the id shapes that Read accepts.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace VikingsAscension;

/// <summary>
/// Raises the reported woodcutting level for the local player only, adding the bonus rounded down
/// so fractions never count: a bonus of 2.7 adds 2.
/// </summary>
[HarmonyPatch(typeof(Skills), nameof(Skills.GetSkillLevel))]
internal static class AscensionSkillLevel
{
    [HarmonyPostfix]
    private static void Postfix(Skills __instance, Skills.SkillType skillType, ref float __result)
    {
        if (skillType == Skills.SkillType.WoodCutting && __instance.m_player == Player.m_localPlayer)
            __result += Mathf.Floor(AscensionMechanics.Value("woodcuttingSkill"));
    }
}

[HarmonyPatch(typeof(Player), nameof(Player.UpdateFood))]
internal static class AscensionFoodDuration
{
    [HarmonyPrefix]
    private static void Prefix(Player __instance, float dt)
    {
        if (__instance != Player.m_localPlayer) return;
        float bonus = AscensionMechanics.Value("foodDuration");
        // Running before the original, this removes dt × m_foodRate × (1 − 1/(1 + bonus/100)) from
        // the timer, leaving 1/(1 + bonus/100) of one step's dt × m_foodRate; with bonus 50 one
        // third is removed, so if the original advances the timer by that amount, foods tick 1.5
        // times slower. A zero or negative bonus leaves the timer alone.
        if (bonus > 0f) __instance.m_foodUpdateTimer -= dt * Game.m_foodRate * (1f - 1f / (1f + bonus / 100f));
    }
}

[HarmonyPatch(typeof(CharacterAnimEvent), nameof(CharacterAnimEvent.CustomFixedUpdate))]
internal static class AscensionAttackSpeed
{
    [HarmonyPostfix]
    private static void Postfix(CharacterAnimEvent __instance)
    {
        // Runs after every fixed update, so the speed is set again each tick while the local
        // player is mid-attack and not in an animation pause; in any other state the method
        // returns without touching the animator speed.
        if (__instance.m_character != Player.m_localPlayer || !__instance.m_character.InAttack() || __instance.m_pauseTimer > 0f) return;
        ItemDrop.ItemData weapon = ((Player)__instance.m_character).GetCurrentWeapon();
        // Bows, crossbows and any skill that AscensionPassives.PhysicalWeapon rejects keep their
        // normal speed, as does attacking with no weapon.
        if (weapon == null || weapon.m_shared.m_skillType == Skills.SkillType.Bows ||
            weapon.m_shared.m_skillType == Skills.SkillType.Crossbows ||
            !AscensionPassives.PhysicalWeapon(weapon.m_shared.m_skillType)) return;
        float bonus = AscensionMechanics.Value("attackSpeed");
        // The speed is set outright rather than stacked on the current one: a bonus of 25 gives
        // 1.25.
        if (bonus > 0f) __instance.m_animator.speed = 1f + bonus / 100f;
    }
}

[HarmonyPatch(typeof(Character), nameof(Character.GetSlideAngle))]
internal static class AscensionClimbAngle
{
    [HarmonyPostfix]
    private static void Postfix(Character __instance, ref float __result)
    {
        // Adds the bonus straight to the returned slide angle, for the local player only.
        if (__instance == Player.m_localPlayer) __result += AscensionMechanics.Value("climbAngle");
    }
}

[HarmonyPatch(typeof(Player), nameof(Player.PlacePiece))]
internal static class AscensionPlacementExperience
{
    /// <summary>
    /// Context for one PlacePiece call: who is placing, and the reward captured once the new piece
    /// receives its creator.
    /// </summary>
    internal sealed class Placement { internal Player Player; internal ExperienceReward Reward; }
    /// <summary>
    /// Only one placement is tracked at a time; Prefix stashes the outer value in __state and
    /// Finalizer puts it back, so a nested PlacePiece call leaves no stale context, even when the
    /// original throws.
    /// </summary>
    private static Placement _current;

    [HarmonyPrefix]
    private static void Prefix(Player __instance, bool cheated, out Placement __state)
    {
        __state = _current;
        // Cheated placements and other players get no context, so Created ignores the pieces they
        // create.
        _current = __instance == Player.m_localPlayer && !cheated ? new Placement { Player = __instance } : null;
    }

    internal static void Created(Piece piece, long uid)
    {
        // The creator id must equal both the placing player's id and the piece's stored creator,
        // so only pieces created for this player during this call are captured.
        if (_current == null || uid != _current.Player.GetPlayerID() || piece.GetCreator() != uid) return;
        // Pieces limited to cultivated ground count as planting and all others as building;
        // Capture returns null unless this machine owns the piece's network view.
        _current.Reward = AscensionExperience.Capture(piece, piece.GetComponent<ZNetView>(),
            _current.Player, piece.m_cultivatedGroundOnly ? "planting" : "building");
    }

    [HarmonyPostfix]
    private static void Postfix() => AscensionExperience.Send(_current?.Reward);
    [HarmonyFinalizer]
    private static void Finalizer(Placement __state) => _current = __state;
    /// <summary>
    /// Called from ClearValidation when handlers are registered on a new RPC instance.
    /// </summary>
    internal static void Clear() => _current = null;
}

[HarmonyPatch(typeof(Piece), nameof(Piece.SetCreator))]
internal static class AscensionPlacedObjectExperience
{
    [HarmonyPostfix]
    private static void Postfix(Piece __instance, long uid) => AscensionPlacementExperience.Created(__instance, uid);
}

[HarmonyPatch(typeof(Tameable), nameof(Tameable.Tame))]
internal static class AscensionTamingExperience
{
    [HarmonyPrefix]
    private static void Prefix(Tameable __instance, out ExperienceReward __state)
    {
        Character character = __instance.GetComponent<Character>();
        // Captures only while the creature is still untamed, naming the nearest player within 30
        // units; Capture yields null when there is none or this machine does not own the view.
        __state = character && !character.IsTamed()
            ? AscensionExperience.Capture(__instance, __instance.m_nview, Player.GetClosestPlayer(__instance.transform.position, 30f), "taming") : null;
    }

    [HarmonyPostfix]
    private static void Postfix(Tameable __instance, ExperienceReward __state)
    {
        // Sends only if the original call actually tamed the creature, so a Tame call that leaves
        // it untamed grants nothing.
        if (__instance.GetComponent<Character>().IsTamed()) AscensionExperience.Send(__state);
    }
}

/// <summary>
/// Cooldowns per character and prefab for building rewards, checked on the server.
/// </summary>
internal sealed class BuildingCooldowns
{
    private readonly Dictionary<(string Character, string Prefab), DateTime> _until = new();
    /// <summary>
    /// Grants and opens a window of the given minutes, or refuses while one is open: a window
    /// opened at time t with 5 minutes refuses until t+5 and allows again at exactly t+5. Zero or
    /// negative minutes turn cooldowns off and record nothing.
    /// </summary>
    internal bool TryCredit(string character, string prefab, DateTime now, int minutes)
    {
        if (minutes <= 0) return true;
        var key = (character, prefab);
        if (_until.TryGetValue(key, out DateTime until) && now < until) return false;
        if (minutes > 0) _until[key] = now.AddMinutes(minutes);
        return true;
    }

    internal void Prune(DateTime now)
    {
        // Keys are copied to an array first because a dictionary cannot be changed while it is
        // enumerated.
        foreach ((string Character, string Prefab) key in _until.Where(pair => pair.Value <= now).Select(pair => pair.Key).ToArray())
            _until.Remove(key);
    }

    internal void Clear() => _until.Clear();
}

internal static class AscensionExperience
{
    /// <summary>
    /// Received and ReceiptOrder together form a bounded set of ids this machine has already
    /// credited; the queue supplies the oldest id to evict once more than 4096 are held.
    /// </summary>
    private static readonly HashSet<string> Received = new();
    private static readonly Queue<string> ReceiptOrder = new();
    /// <summary>
    /// The routed RPC instance the handlers were registered on; a different instance means a new
    /// session.
    /// </summary>
    private static ZRoutedRpc _registered;
    /// <summary>
    /// Server-side record of accepted request ids with a ten-minute expiry, stopping the same event
    /// from being rewarded twice.
    /// </summary>
    private static readonly Dictionary<string, (ZDOID Subject, DateTime Expires)> Verified = new();
    private static readonly BuildingCooldowns Building = new();
    /// <summary>
    /// ReceiveRequest drops a request whenever Take returns false for its sender.
    /// </summary>
    private static readonly ExperienceRequestBudget RequestBudget = new();
    private const string RequestRpc = "VAsc_Reward_Request";
    private const string DeliveryRpc = "VAsc_Reward_Delivery";

    internal static void Register()
    {
        // Registers at most once per RPC instance, clearing the per-session caches before the
        // handlers are added.
        if (ZRoutedRpc.instance == null || _registered == ZRoutedRpc.instance) return;
        _registered = ZRoutedRpc.instance;
        Received.Clear(); ReceiptOrder.Clear(); ClearValidation();
        _registered.Register<ZPackage>(RequestRpc, ReceiveRequest);
        _registered.Register<ZPackage>(DeliveryRpc, ReceiveDelivery);
        AscensionFeedback.Register();
    }

    internal static int CreatureLevel(Character target)
    {
        if (!AscensionRules.TryCreatureReward(AscensionPlugin.Experience,
            Utils.GetPrefabName(target.gameObject.name), out RewardSettings reward)) return 0;
        // Configured base level plus one per star: base 3 on a creature whose GetLevel is 3 gives
        // 5. An unconfigured creature returns 0.
        return reward.Level + Math.Max(0, target.GetLevel() - 1);
    }

    internal static ExperienceReward Capture(Component target, ZNetView view, Player player, string category,
        string suffix = "", long recipient = 0)
    {
        // Only the owner of the object's network view may capture.
        if (!AscensionPlugin.Enabled.Value || !view || !view.IsValid() || !view.IsOwner()) return null;
        string prefab = Utils.GetPrefabName(target.gameObject.name);
        // Creatures count only when they have a configured reward or are guild quest targets.
        if (category == "creatures" && !AscensionRules.TryCreatureReward(AscensionPlugin.Experience, prefab, out _) &&
            !AscensionGuilds.QuestTargets.Contains(prefab)) return null;
        ZDO objectData = view.GetZDO();
        // With no recipient given, the reward goes to the peer that owns the player's network
        // object.
        if (recipient == 0 && player && player.m_nview && player.m_nview.IsValid())
            recipient = player.m_nview.GetZDO().GetOwner();
        if (recipient == 0) return null;
        // The id subject:category:suffix must pass ExperienceEventIds.ParseId or Read rejects it;
        // BaseExperience is not set here, and ReceiveRequest only accepts values below zero, which
        // marks the package as a request.
        return new ExperienceReward { Category = category, Prefab = prefab,
            Position = target.transform.position + Vector3.up, Subject = objectData.m_uid, Data = objectData,
            Id = objectData.m_uid + ":" + category + ":" + suffix, Recipient = recipient };
    }

    private static void Credit(ExperienceReward reward)
    {
        var player = Player.m_localPlayer;
        // Credit runs on the recipient and checks its own state again: alive, close enough to the
        // event, and not yet credited.
        if (!player || player.IsDead() || !AscensionPlugin.Enabled.Value) return;
        if (!AscensionRules.Finite(reward.Position.x) || !AscensionRules.Finite(reward.Position.y) ||
            !AscensionRules.Finite(reward.Position.z)) return;
        if (Vector3.Distance(player.transform.position, reward.Position) > AscensionPlugin.Experience.RewardRange) return;
        if (Received.Contains(reward.Id)) return;
        if (!AscensionPlugin.Experience.Sources.TryGetValue(reward.Category, out SourceSettings source) ||
            !source.Enabled || reward.BaseExperience <= 0) return;
        // The id is recorded before the amount is worked out, so any later delivery with the same
        // id is ignored.
        Received.Add(reward.Id);
        ReceiptOrder.Enqueue(reward.Id);
        while (ReceiptOrder.Count > 4096) Received.Remove(ReceiptOrder.Dequeue());
        // Base 100 for a summoned kill, with SummonKillExperience 50, Multiplier 1.5 and a potion
        // multiplier of 1, gives 100 × 0.5 × 1.5 = 75; the result is rounded and capped at
        // int.MaxValue.
        double amount = reward.BaseExperience;
        if (reward.Summoned) amount *= AscensionPlugin.Experience.SummonKillExperience / 100d;
        if (reward.Shared) amount *= AscensionPlugin.GuildSharedExperience.Value / 100d;
        amount *= AscensionPlugin.Experience.Multiplier;
        amount *= AscensionPotions.Multiplier(player);
        AscensionProgression.AddExperience((int)Math.Min(int.MaxValue, Math.Round(amount)), reward.Position);
        // Shared copies add experience but are not counted as kills by this player.
        if (reward.Category == "creatures" && !reward.Shared) AscensionMechanics.Killed(player);
    }

    /// <summary>
    /// Another peer must exist and be ready; for this machine's own id, a live local player is
    /// required.
    /// </summary>
    private static bool Connected(long id)
        => id != ZNet.GetUID() ? ZNet.instance.GetPeer(id) is { } peer && peer.IsReady() : Player.m_localPlayer;

    internal static bool Send(ExperienceReward reward)
    {
        if (reward == null || reward.Recipient == 0 || !ZNet.instance || ZRoutedRpc.instance == null) return false;
        // A server handles its own request directly, passing its own UID as sender; true then
        // means only that the request was handed over, not that it was accepted.
        if (ZNet.instance.IsServer()) ReceiveRequest(ZNet.GetUID(), Write(reward));
        else
        {
            ZNetPeer server = ZNet.instance.GetServerPeer();
            // Returns false when no ready server exists, which lets Complete try again on a later
            // call.
            if (server == null || !server.IsReady()) return false;
            ZRoutedRpc.instance.InvokeRoutedRPC(server.m_uid, RequestRpc, Write(reward));
        }
        return true;
    }
    private static void ReceiveRequest(long sender, ZPackage package)
    {
        // Only the server handles requests, and only from itself or from a connected peer that is
        // ready.
        if (!ZNet.instance || !ZNet.instance.IsServer() || !AscensionPlugin.Enabled.Value || (sender != ZNet.GetUID() && !Connected(sender))) return;
        DateTime now = DateTime.UtcNow;
        if (!RequestBudget.Take(sender, now)) return;
        try
        {
            ExperienceReward reward = Read(package);
            // Clients may not send shared rewards or preset amounts, since a non-negative
            // BaseExperience marks a delivery; an id already verified and not yet expired is a
            // duplicate.
            if (reward == null || reward.Shared || reward.BaseExperience >= 0 || !Connected(reward.Recipient) ||
                Verified.ContainsKey(reward.Id)) return;
            // Building rewards are further limited per recipient and prefab by the configured
            // cooldown in minutes.
            if (reward.Category == "building" && !Building.TryCredit(reward.Recipient.ToString(),
                reward.Prefab, now, AscensionPlugin.BuildingCooldown.Value)) return;
            // Recorded before the later steps, so the same id stays blocked even if they throw.
            Verified[reward.Id] = (reward.Subject, now.AddMinutes(10));
            AscensionGuilds.PrepareExperience();
            // Quest progress is reported before the roll, so it counts even when Roll returns 0.
            AscensionGuilds.QuestEvent(reward.Recipient, reward.Category, reward.Prefab, reward.Id);
            reward.BaseExperience = Roll(reward);
            Deliver(reward);
            // Only creature kills with a positive amount are shared; each copy keeps the rolled
            // base and gets the :shared suffix, so Credit treats it as a different id from the
            // original.
            if (reward.Category == "creatures" && reward.BaseExperience > 0)
                foreach (long member in AscensionGuilds.ShareRecipients(reward.Recipient))
                    Deliver(new ExperienceReward { Recipient = member, Subject = reward.Subject, Id = reward.Id + ":shared",
                        Category = reward.Category, Prefab = reward.Prefab, Position = reward.Position, Stars = reward.Stars,
                        Summoned = reward.Summoned, Shared = true, BaseExperience = reward.BaseExperience });
        }
        catch (Exception exception) { AscensionPlugin.Warn($"Rejected experience event from {sender}: {exception.Message}"); }
    }
    private static double Roll(ExperienceReward reward)
    {
        // Returns 0 when the source is disabled, the prefab has no configured range, or its Max is
        // not positive; Credit then ignores the reward.
        if (!AscensionPlugin.Experience.Sources.TryGetValue(reward.Category, out SourceSettings source) ||
            !source.Enabled || !source.Prefabs.TryGetValue(reward.Prefab, out RewardSettings range) ||
            range == null || range.Max <= 0) return 0;
        double amount = UnityEngine.Random.Range(range.Min, range.Max + 1);
        // Creatures add a per-star bonus scaled by the range's Max: with Max 10, ExperiencePerStar
        // 0.1 and 2 stars the bonus is 10 × 0.1 × 2 = 2.
        if (reward.Category == "creatures")
            amount += range.Max * AscensionPlugin.Experience.ExperiencePerStar * reward.Stars;
        return amount;
    }

    private static void ReceiveDelivery(long sender, ZPackage package)
    {
        // Deliveries are accepted only from the server, or from this machine itself when it is the
        // server.
        if (!ZNet.instance || sender != (ZNet.instance.IsServer() ? ZNet.GetUID() : ZNet.instance.GetServerPeer()?.m_uid)) return;
        try
        {
            ExperienceReward reward = Read(package);
            // A non-negative amount marks a delivery, and only deliveries addressed to this
            // machine are credited.
            if (reward != null && reward.Recipient == ZNet.GetUID() && reward.BaseExperience >= 0) Credit(reward);
        }
        catch (Exception exception) { AscensionPlugin.Warn($"Invalid experience delivery: {exception.Message}"); }
    }

    private static void Deliver(ExperienceReward reward)
    {
        // Rewards for the server's own player skip the network; a reward for a peer that is not
        // connected is dropped.
        if (reward.Recipient == ZNet.GetUID()) Credit(reward);
        else if (Connected(reward.Recipient)) ZRoutedRpc.instance.InvokeRoutedRPC(reward.Recipient, DeliveryRpc, Write(reward));
    }

    private static ZPackage Write(ExperienceReward reward)
    {
        // The leading format number 2 and the field order must match Read exactly.
        var package = new ZPackage();
        package.Write(2);
        package.Write(reward.Recipient);
        package.Write(reward.Subject);
        package.Write(reward.Id);
        package.Write(reward.Category);
        package.Write(reward.Prefab);
        package.Write(reward.Position);
        package.Write(reward.Stars);
        package.Write(reward.Summoned);
        package.Write(reward.Shared);
        package.Write(reward.BaseExperience);
        return package;
    }
    private static ExperienceReward Read(ZPackage package)
    {
        package.SetPos(0);
        // Oversized packages and other format numbers are rejected before any field is read.
        if (package.Size() > 1024 || package.ReadInt() != 2) return null;
        var reward = new ExperienceReward { Recipient = package.ReadLong(), Subject = package.ReadZDOID(),
            Id = package.ReadString(), Category = package.ReadString(), Prefab = package.ReadString(),
            Position = package.ReadVector3(), Stars = package.ReadInt(), Summoned = package.ReadBool(),
            Shared = package.ReadBool(), BaseExperience = package.ReadDouble() };
        // Every byte must be consumed and each field must be in bounds: id length 1–200, prefab
        // length 1–120, stars 0–100, finite position, amount finite and no lower than -1; the
        // summoned and shared flags are allowed only on creature rewards.
        if (package.GetPos() != package.Size() || reward.Subject.IsNone() || reward.Recipient == 0 ||
            reward.Id.Length == 0 || reward.Id.Length > 200 || reward.Prefab.Length == 0 ||
            reward.Prefab.Length > 120 || reward.Stars is < 0 or > 100 || reward.BaseExperience is < -1 ||
            double.IsNaN(reward.BaseExperience) || double.IsInfinity(reward.BaseExperience) ||
            (reward.Summoned || reward.Shared) && reward.Category != "creatures" ||
            !AscensionRules.Sources.Contains(reward.Category) || !AscensionRules.Finite(reward.Position.x) ||
            !AscensionRules.Finite(reward.Position.y) || !AscensionRules.Finite(reward.Position.z)) return null;
        // For shared copies the :shared suffix is stripped before the id check, so
        // S:creatures::shared is checked as S:creatures:.
        string source = reward.Shared ? reward.Id.Substring(0, Math.Max(0, reward.Id.Length - ":shared".Length)) : reward.Id;
        if (reward.Shared && !reward.Id.EndsWith(":shared", StringComparison.Ordinal)) return null;
        return ExperienceEventIds.ParseId(reward.Subject.ToString(), reward.Category, source, out _) ? reward : null;
    }
    internal static void ClearValidation()
    {
        // Resets every per-session validation cache, including the placement, damage and fishing
        // state held by other patches.
        Verified.Clear(); Building.Clear(); RequestBudget.Clear(); AscensionAdmin.Clear();
        AscensionDamageCredit.Clear(); AscensionPlacementExperience.Clear(); AscensionFishingExperience.Clear();
    }
    internal static void Tick()
    {
        // Expiry upkeep applies only to the server's caches.
        if (!ZNet.instance || !ZNet.instance.IsServer()) return;
        DateTime now = DateTime.UtcNow;
        foreach (string id in Verified.Where(pair => pair.Value.Expires <= now).Select(pair => pair.Key).ToArray())
            Verified.Remove(id);
        Building.Prune(now);
        RequestBudget.Prune(now);
    }
}

/// <summary>
/// Snapshot taken before a hit lands: the attribution stored before the hit, health, and the damage
/// still left in poison, burning and spirit effects.
/// </summary>
internal sealed class DamageCreditState
{
    internal long Previous;
    internal bool Summoned;
    internal float Health;
    internal float Poison;
    internal float Fire;
    internal float Spirit;
}

[HarmonyPatch(typeof(Character), nameof(Character.RPC_Damage))]
internal static class AscensionDamageCredit
{
    private const string RecipientKey = "VAsc_XpAttacker";
    private const string SummonedKey = "VAsc_XpSummoned";
    /// <summary>
    /// Last credited recipient per creature, held in memory; the same value is also written to the
    /// creature's ZDO under RecipientKey.
    /// </summary>
    private static readonly Dictionary<Character, long> Recipients = new();

    internal static void Clear() => Recipients.Clear();
    internal static void Remove(Character character) => Recipients.Remove(character);

    /// <summary>
    /// True when the creature has a recipient in memory or a nonzero one stored on its ZDO.
    /// </summary>
    internal static bool Credited(Character character)
        => Recipients.ContainsKey(character) || character.m_nview && character.m_nview.IsValid() &&
           character.m_nview.GetZDO().GetLong(RecipientKey, 0L) != 0;

    [HarmonyPrefix]
    private static void Prefix(Character __instance, long sender, HitData hit, out DamageCreditState __state)
    {
        __state = null;
        ZNetView view = __instance.m_nview;
        // Only owned, living, untamed non-player creatures hit by a known attacker are tracked.
        if (!AscensionPlugin.Enabled.Value || __instance.IsPlayer() || __instance.IsTamed() || !view || !view.IsValid() ||
            !view.IsOwner() || __instance.GetHealth() <= 0f || hit == null) return;
        Character attacker = hit.GetAttacker();
        if (!attacker) return;
        Player player = attacker as Player;
        bool summoned = false;
        // A non-player attacker is traced to its caster only when summon kills give experience;
        // summoned then records whether a caster was found.
        if (!player && attacker && AscensionPlugin.Experience.SummonKillExperience > 0)
        {
            player = AscensionSummons.Caster(attacker);
            summoned = player;
        }
        // Direct hits credit the RPC sender and summon hits credit the owner of the caster's
        // network object; any other attacker yields 0, which clears the credit.
        long recipient = player && player.m_nview && player.m_nview.IsValid()
            ? summoned ? player.m_nview.GetZDO().GetOwner() : sender : 0L;
        ZDO data = view.GetZDO();
        __state = new DamageCreditState { Previous = data.GetLong(RecipientKey, 0L), Summoned = data.GetBool(SummonedKey, false),
            Health = __instance.GetHealth() };
        Residual(__instance, out __state.Poison, out __state.Fire, out __state.Spirit);
        if (recipient == 0) Recipients.Remove(__instance);
        else Recipients[__instance] = recipient;
        // Written before the original runs, so the credit is already on the ZDO if this hit kills.
        data.Set(RecipientKey, recipient);
        data.Set(SummonedKey, summoned);
    }

    [HarmonyPostfix]
    private static void Postfix(Character __instance, DamageCreditState __state)
    {
        if (__state != null && __instance.m_nview && __instance.m_nview.IsValid() && __instance.GetHealth() > 0f)
        {
            Residual(__instance, out float poison, out float fire, out float spirit);
            // If the hit changed nothing, with health not lower and no damage-over-time grown, the
            // previous attribution is restored, so a hit with no effect does not take the credit.
            if (__instance.GetHealth() >= __state.Health && poison <= __state.Poison && fire <= __state.Fire && spirit <= __state.Spirit)
            {
                ZDO data = __instance.m_nview.GetZDO();
                data.Set(RecipientKey, __state.Previous);
                data.Set(SummonedKey, __state.Summoned);
                if (__state.Previous == 0) Recipients.Remove(__instance);
                else Recipients[__instance] = __state.Previous;
            }
        }
        // Called after every hit, with or without a snapshot, so a death from this hit is reported
        // at once.
        Complete(__instance);
    }

    private static void Residual(Character target, out float poison, out float fire, out float spirit)
    {
        // A missing effect counts as zero remaining damage.
        poison = (target.m_seman?.GetStatusEffect(SEMan.s_statusEffectPoison) as SE_Poison)?.m_damageLeft ?? 0f;
        fire = (target.m_seman?.GetStatusEffect(SEMan.s_statusEffectBurning) as SE_Burning)?.m_fireDamageLeft ?? 0f;
        spirit = (target.m_seman?.GetStatusEffect(SEMan.s_statusEffectSpirit) as SE_Burning)?.m_spiritDamageLeft ?? 0f;
    }

    internal static void Complete(Character target)
    {
        ZNetView view = target.m_nview;
        // Acts only once the creature is dead, and only on the owner.
        if (!AscensionPlugin.Enabled.Value || target.IsPlayer() || target.IsTamed() || target.GetHealth() > 0f || !view ||
            !view.IsValid() || !view.IsOwner()) return;
        ZDO data = view.GetZDO();
        // The rewarded flag on the ZDO stops a creature from being reported twice.
        if (data.GetBool("VAsc_Rewarded", false)) return;
        // Memory is checked first, then the ZDO value, which is there even when the map has no
        // entry for this instance.
        if (!Recipients.TryGetValue(target, out long recipient)) recipient = data.GetLong(RecipientKey, 0L);
        if (recipient == 0) return;
        string prefab = Utils.GetPrefabName(target.gameObject.name);
        if (!AscensionRules.TryCreatureReward(AscensionPlugin.Experience, prefab, out _) &&
            !AscensionGuilds.QuestTargets.Contains(prefab)) return;
        // The id subject:creatures: with an empty suffix is the shape ParseId requires for
        // creatures; stars are level minus one, clamped to 0–100 so Read accepts them.
        var reward = new ExperienceReward { Subject = data.m_uid, Id = data.m_uid + ":creatures:", Category = "creatures",
            Prefab = prefab, Recipient = recipient, Position = target.transform.position + Vector3.up,
            Stars = Math.Max(0, Math.Min(100, target.GetLevel() - 1)), Summoned = data.GetBool(SummonedKey, false) };
        // The creature is marked rewarded only when Send succeeds, so a failed send can be tried
        // again on a later call.
        if (AscensionExperience.Send(reward))
        {
            data.Set("VAsc_Rewarded", true);
            Recipients.Remove(target);
        }
    }
}

[HarmonyPatch(typeof(Player), nameof(Player.OnDeath))]
internal static class AscensionDeathPenalty
{
    [HarmonyPrefix]
    private static void Prefix(Player __instance)
    {
        // Only a hard death of the local player, on the machine that owns it, costs experience.
        if (__instance != Player.m_localPlayer || !__instance.m_nview || !__instance.m_nview.IsOwner() || !__instance.HardDeath()) return;
        // DeathPenalty 5 with a skill reduction rate of 1 gives 5%, so with 1000 needed experience
        // 50 is lost, never more than CurrentExperience.
        double percent = AscensionPlugin.DeathPenalty.Value * Game.m_skillReductionRate;
        if (percent <= 0 || !AscensionProgression.Ready) return;
        long lost = Math.Min(AscensionProgression.CurrentExperience,
            (long)Math.Round(AscensionProgression.NeededExperience * percent / 100d));
        if (lost <= 0) return;
        int removed = AscensionProgression.RemoveExperience((int)Math.Min(int.MaxValue, lost));
        // The message reports what RemoveExperience actually removed.
        if (removed > 0)
            __instance.Message(MessageHud.MessageType.TopLeft,
                AscensionKit.L("$va_death_xp_lost", removed.ToString()), 0, null, false);
    }
}

/// <summary>
/// Defines the id shape that Read accepts for each category.
/// </summary>
internal static class ExperienceEventIds
{
    /// <summary>
    /// Returns true only for the exact expected form; slot is set only for mining and gathering and
    /// otherwise stays -1.
    /// </summary>
    internal static bool ParseId(string subject, string category, string id, out int slot)
    {
        slot = -1;
        string prefix = subject + ":" + category;
        // Fishing ids have no trailing colon: subject:fishing.
        if (category == "fishing") return id == prefix;
        prefix += ":";
        // Categories other than mining and gathering need subject:category: with nothing after it.
        if (category != "mining" && category != "gathering") return id == prefix;
        // Mining and gathering need a non-negative whole slot written plainly: S:mining:7 passes
        // with slot 7, while S:mining:07 fails because the reprinted number differs and
        // S:mining:+7 fails because no sign is allowed.
        return id.StartsWith(prefix, StringComparison.Ordinal) &&
            int.TryParse(id.Substring(prefix.Length), NumberStyles.None, CultureInfo.InvariantCulture, out slot) &&
            id == prefix + slot.ToString(CultureInfo.InvariantCulture);
    }
}
