/*
 * Keeps the server-side guild data and rules, and hooks the game so guild membership affects
 * damage, health updates, pings, chat and the connection lifecycle. GuildRoster holds the guild
 * list, pending invitations, the quest catalog and limits. Apply takes one command from a member,
 * checks rank and capacity, changes Data.Guilds in place and returns a status string. State,
 * Summary and PublicMembers turn that data plus a map of online players into views, and hide
 * health and position from anyone outside the guild. Progress feeds gameplay events into
 * GuildQuests, counting each event id once, while the Aoe and InvokeRPC patches tag friendly area
 * hits on players so the RPC_Damage patch lets them through instead of blocking them as guild
 * friendly fire.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace VikingsAscension;

internal sealed class GuildRoster
{
    /// <summary>
    /// Game-world clock passed to quest start, counting, pruning and views; the roster never
    /// advances it itself, so callers must keep it current.
    /// </summary>
    internal double WorldTime;

    /// <summary>
    /// Returns null when no guild has that id.
    /// </summary>
    internal GuildRecord Find(string id) => Data.Guilds.Find(g => g.Id == id);

    /// <summary>
    /// Returns the first guild whose members include this id, or null when the id is in no guild.
    /// </summary>
    internal GuildRecord Own(string member) => Data.Guilds.Find(g => g.Members.Any(m => m.Id == member));

    /// <summary>
    /// Searches members and applications of every guild, matching on account plus character rather
    /// than id; returns null when nothing matches.
    /// </summary>
    internal GuildMember Known(string account, long character) =>
        Data.Guilds.SelectMany(g => g.Members.Concat(g.Applications)).FirstOrDefault(m => m.Account == account && m.Character == character);

    /// <summary>
    /// Lower rank values are higher ranks, so an officer is anyone ranked above Veteran.
    /// </summary>
    internal static bool Officer(GuildMember m) => m.Rank < GuildRank.Veteran;

    /// <summary>
    /// The actor must be someone else, rank CoLeader or higher, and strictly outrank the target;
    /// for example, a CoLeader can manage a Veteran but not another CoLeader.
    /// </summary>
    internal static bool Manage(GuildMember actor, GuildMember target) => actor.Id != target.Id && actor.Rank <= GuildRank.CoLeader && actor.Rank < target.Rank;

    /// <summary>
    /// Rejects null, lengths outside min..max, control characters and angle brackets; for example,
    /// "ab" fails a 3-character minimum.
    /// </summary>
    internal static bool ValidText(string text, int min, int max) => text != null && text.Length >= min && text.Length <= max && !text.Any(c => char.IsControl(c) || c is '<' or '>');

    /// <summary>
    /// The name is trimmed before it is checked, and the name clash test ignores the guild whose id
    /// equals c.Target. The colour must be exactly six hex digits and the icon one of Icons.
    /// </summary>
    private bool IsValidGuildProfile(GuildCommand c) => ValidText(c.Name.Trim(), 3, 32) && ValidText(c.Description, 0, 400) && Icons.Contains(c.Icon) && c.Color.Length == 6 && c.Color.All(Uri.IsHexDigit) && !Data.Guilds.Any(g => string.Equals(g.Name, c.Name.Trim(), StringComparison.OrdinalIgnoreCase) && g.Id != c.Target);

    /// <summary>
    /// Reports failure through the returned string rather than by throwing, with "ok" only after
    /// the change is made. Leader toggles and quest actions are tried first, then actions open to
    /// guildless players, then actions that need membership.
    /// </summary>
    internal string Apply(GuildMember actor, GuildCommand c, DateTime now)
    {
        var own = Own(actor.Id);
        var ownMember = own?.Members.Find(m => m.Id == actor.Id);
        if (c.Action is "share_xp" or "share_position" or "show_hud" or "recruitment")
        {
            // Only the leader may flip these guild flags.
            if (own == null || ownMember == null || ownMember.Rank != GuildRank.Leader) return "permission";
            if (c.Action == "share_xp") own.ShareXp = c.Flag;
            else if (c.Action == "share_position") own.SharePosition = c.Flag;
            else if (c.Action == "show_hud") own.ShowHud = c.Flag;
            else own.Recruiting = c.Flag;
            return "ok";
        }

        if (c.Action is "quest_start" or "quest_cancel")
        {
            // Quest actions also need quests enabled and officer rank; the status string itself
            // comes from GuildQuests.
            if (!QuestsEnabled || own == null || ownMember == null || !Officer(ownMember)) return "permission";
            return c.Action == "quest_start" ? GuildQuests.Start(own, c.Target, Quests, QuestLimit, WorldTime) : GuildQuests.Cancel(own, c.Target);
        }

        switch (c.Action)
        {
            case "create":
                // A player already in a guild cannot found another.
                if (own != null) return "already";
                // Blanking Target makes every existing guild with the same name, compared ignoring
                // case, count as a clash.
                c.Target = "";
                if (!IsValidGuildProfile(c)) return "profile";
                var creation = c.Creation;
                // An optional creation record may fix the new guild id, but only as a Guid in "N"
                // form (32 hex digits) that is unused and lists the actor as its only member.
                if (creation != null && (!Guid.TryParseExact(creation.Id, "N", out _)
                                         || Find(creation.Id) != null || creation.Members == null
                                         || creation.Members.Count != 1 || creation.Members[0].Account != actor.Account
                                         || creation.Members[0].Character != actor.Character))
                    return "profile";
                var guild = new GuildRecord { Name = c.Name.Trim(), Description = c.Description, Icon = c.Icon, Color = c.Color, Recruiting = c.Flag };
                if (creation != null) guild.Id = creation.Id;
                // The actor record itself becomes the leader; ClearApplications then drops its
                // pending applications and invitation everywhere.
                actor.Rank = GuildRank.Leader;
                guild.Members.Add(actor);
                Data.Guilds.Add(guild);
                ClearApplications(actor);
                return "ok";
            case "edit":
                if (own == null || ownMember == null || ownMember.Rank is not GuildRank.Leader and not GuildRank.CoLeader) return "permission";
                // Co-leaders may edit the profile, but only the leader may change the recruiting
                // flag; a co-leader sending the current value still passes.
                if (c.Flag != own.Recruiting && ownMember.Rank != GuildRank.Leader) return "permission";
                // Setting Target to the guild's own id keeps its current name from counting as a
                // clash.
                c.Target = own.Id;
                if (!IsValidGuildProfile(c)) return "profile";
                own.Name = c.Name.Trim(); own.Description = c.Description; own.Icon = c.Icon; own.Color = c.Color; own.Recruiting = c.Flag;
                return "ok";
            case "apply":
                var target = Find(c.Target);
                // Refused for players already in a guild, for unknown or non-recruiting guilds,
                // and for guilds already at Capacity.
                if (own != null || target == null || !target.Recruiting || target.Members.Count >= Capacity) return "unavailable";
                if (target.Applications.Count >= 200) return "full";
                // A repeat application from the same account and character is ignored but still
                // answers "ok".
                if (!target.Applications.Any(m => m.Account == actor.Account && m.Character == actor.Character)) target.Applications.Add(actor);
                return "ok";
            case "acceptinvite":
                // The invitation, keyed by the actor id, must be unexpired and name the guild
                // given in the command; any mismatch, or already being in a guild, reads as
                // "expired".
                if (own != null || !Invitations.TryGetValue(actor.Id, out var invitation) || invitation.Expires <= now || invitation.Guild != c.Target) return "expired";
                var joined = Find(invitation.Guild);
                if (joined == null || joined.Members.Count >= Capacity) return "full";
                Join(joined, actor);
                return "ok";
            case "declineinvite":
                // Declining succeeds even when no invitation exists.
                Invitations.Remove(actor.Id);
                return "ok";
            case "leave":
                if (own == null || ownMember == null) return "unavailable";
                // A leader with other members must transfer leadership first; a sole leader may
                // leave, which then deletes the guild.
                if (ownMember.Rank == GuildRank.Leader && own.Members.Count > 1) return "transferfirst";
                own.Members.Remove(ownMember);
                if (own.Members.Count == 0) Data.Guilds.Remove(own);
                return "ok";
        }

        // Every action below needs the actor to be in a guild.
        if (own == null || ownMember == null) return "permission";
        if (c.Action is "accept" or "reject")
        {
            if (ownMember.Rank != GuildRank.Leader) return "permission";
            var applicant = own.Applications.Find(m => m.Id == c.Target);
            if (applicant == null) return "unavailable";
            if (c.Action == "accept")
            {
                // Accepting rechecks capacity and whether the applicant's account and character
                // joined any guild after applying.
                if (own.Members.Count >= Capacity || Data.Guilds.Any(g => g.Members.Any(m => m.Account == applicant.Account && m.Character == applicant.Character))) return "full";
                Join(own, applicant);
            }
            else own.Applications.Remove(applicant);
            return "ok";
        }

        // The remaining actions target a current member of the actor's own guild by id.
        var member = own.Members.Find(m => m.Id == c.Target);
        if (member == null) return "unavailable";
        if (c.Action == "transfer")
        {
            if (ownMember.Rank != GuildRank.Leader || member.Id == ownMember.Id) return "permission";
            // Leadership swaps: the old leader drops to CoLeader, so one leader remains.
            ownMember.Rank = GuildRank.CoLeader; member.Rank = GuildRank.Leader; return "ok";
        }
        if (!Manage(ownMember, member)) return "permission";
        switch (c.Action)
        {
            case "promote":
                // Promotion never reaches Leader and never lifts the target to the actor's own
                // rank; for example, a CoLeader cannot promote anyone to CoLeader.
                if (member.Rank <= GuildRank.CoLeader || member.Rank - 1 <= ownMember.Rank) return "permission";
                member.Rank--; break;
            case "demote":
                // Members at Veteran or any lower rank are not demoted further.
                if (member.Rank >= GuildRank.Veteran) return "permission";
                member.Rank++; break;
            case "kick": own.Members.Remove(member); break;
            // Unknown actions aimed at a manageable member end here.
            default: return "invalid";
        }
        return "ok";
    }

    private void Join(GuildRecord guild, GuildMember actor)
    {
        // Joining resets the rank to Member, whatever rank the record held before.
        actor.Rank = GuildRank.Member;
        guild.Members.Add(actor);
        // Removes pending applications in every guild, including the one just joined, and removes
        // the invitation.
        ClearApplications(actor);
    }

    private void ClearApplications(GuildMember actor)
    {
        foreach (var guild in Data.Guilds)
            guild.Applications.RemoveAll(m => m.Account == actor.Account && m.Character == actor.Character);
        Invitations.Remove(actor.Id);
    }

    /// <summary>
    /// Returns the quests this event completed and sets changed when counts moved; each event id is
    /// counted once.
    /// </summary>
    internal List<(GuildRecord Guild, GuildQuestDefinition Quest)> Progress(string member, string category, string prefab, string eventId, out bool changed)
    {
        changed = false;
        var completed = new List<(GuildRecord, GuildQuestDefinition)>();
        var guild = QuestsEnabled ? Own(member) : null;
        // An event id is recorded as seen only after the guild checks pass, so events from
        // guildless players or from guilds with no quests are not remembered.
        if (guild == null || guild.Quests.Count == 0 || !_seen.Add(eventId)) return completed;
        _seenOrder.Enqueue(eventId);
        while (_seenOrder.Count > 8192) _seen.Remove(_seenOrder.Dequeue());
        changed = GuildQuests.Count(guild, category, prefab, Quests, WorldTime, DayLength, completed);
        return completed;
    }

    /// <summary>
    /// Each stored quest whose id the new catalog still defines is reconciled, flagged when its
    /// type differs from the previous catalog; then the catalog is swapped in.
    /// </summary>
    internal bool ApplyQuestCatalog(Dictionary<string, GuildQuestDefinition> quests)
    {
        var changed = false;
        foreach (var guild in Data.Guilds)
        foreach (var quest in guild.Quests)
        {
            // Quests missing from the new catalog are skipped here.
            if (!quests.TryGetValue(quest.Id, out var current)) continue;
            var changedType = Quests.TryGetValue(quest.Id, out var old) && old.Type != current.Type;
            changed |= QuestRules.Reconcile(quest, current, changedType);
        }
        Quests = quests;
        // The non-short-circuit | makes Prune run even when reconciliation already changed
        // something.
        return Prune() | changed;
    }

    internal bool Prune()
    {
        var changed = false;
        foreach (var guild in Data.Guilds)
            changed |= GuildQuests.Prune(guild, Quests, WorldTime);
        return changed;
    }

    /// <summary>
    /// Online comes from the member's presence in the online map; health, death, sharing, position
    /// and character ids are copied only when privateData is set, and otherwise stay zero or false.
    /// </summary>
    private static GuildMemberView View(GuildMember member, Dictionary<string, GuildMemberView> online, bool privateData)
    {
        online.TryGetValue(member.Id, out var live);
        return new GuildMemberView
        {
            Id = member.Id, Name = member.Name, Rank = member.Rank, Level = member.Level, Online = live != null,
            Health = privateData ? live?.Health ?? 0 : 0f,
            MaxHealth = privateData ? live?.MaxHealth ?? 0 : 0f,
            Dead = privateData && (live?.Dead ?? false), Sharing = privateData && (live?.Sharing ?? false),
            X = privateData ? live?.X ?? 0 : 0f, Y = privateData ? live?.Y ?? 0 : 0f, Z = privateData ? live?.Z ?? 0 : 0f,
            CharacterUser = privateData ? live?.CharacterUser ?? 0 : 0, CharacterId = privateData ? live?.CharacterId ?? 0 : 0
        };
    }

    private static GuildView Header(GuildRecord guild) => new GuildView
    {
        Id = guild.Id, Name = guild.Name, Description = guild.Description, Icon = guild.Icon, Color = guild.Color,
        Recruiting = guild.Recruiting, Points = guild.Points,
        ShareXp = guild.ShareXp, SharePosition = guild.SharePosition, ShowHud = guild.ShowHud
    };

    /// <summary>
    /// Counts only members found in the online map; the Online character list also drops entries
    /// whose CharacterUser is zero. Leader falls back to an empty string when no member holds
    /// Leader rank.
    /// </summary>
    internal GuildSummary Summary(GuildRecord guild, Dictionary<string, GuildMemberView> online)
    {
        var members = guild.Members.Where(m => online.ContainsKey(m.Id)).Select(m => online[m.Id]).ToList();
        return new GuildSummary
        {
            Id = guild.Id, Name = guild.Name, Description = guild.Description, Icon = guild.Icon, Color = guild.Color,
            Recruiting = guild.Recruiting, Points = guild.Points, Leader = guild.Members.Find(m => m.Rank == GuildRank.Leader)?.Name ?? "",
            MemberCount = guild.Members.Count, OnlineCount = members.Count,
            Online = members.Where(m => m.CharacterUser != 0).Select(m => new GuildCharacter { CharacterUser = m.CharacterUser, CharacterId = m.CharacterId }).ToList()
        };
    }

    internal GuildSnapshot State(GuildMember actor, Dictionary<string, GuildMemberView> online, DateTime now)
    {
        var guild = Own(actor.Id);
        var actorRecord = guild?.Members.Find(m => m.Id == actor.Id);
        // A guildless actor gets only its id, an empty Guild and any live invitation.
        var snapshot = new GuildSnapshot { Self = actor.Id, Guild = guild?.Id ?? "" };
        // An invitation is shown only while it is unexpired and its guild still exists.
        if (Invitations.TryGetValue(actor.Id, out var invitation) && invitation.Expires > now && Find(invitation.Guild) != null) snapshot.Invitation = invitation.Guild;
        if (guild == null) return snapshot;

        var own = Header(guild);
        own.Members = guild.Members.Select(m => View(m, online, true)).ToList();
        // When the guild does not share position, coordinates and sharing flags are zeroed after
        // the views are built.
        if (!guild.SharePosition)
            foreach (var member in own.Members) { member.Sharing = false; member.X = member.Y = member.Z = 0; }
        // Only the leader sees applications, without private data, and the online players who
        // belong to no guild.
        if (actorRecord?.Rank == GuildRank.Leader)
        {
            own.Applications = guild.Applications.Select(m => View(m, online, false)).ToList();
            snapshot.Players = online.Values.Where(p => Own(p.Id) == null).Select(p => new GuildMemberView { Id = p.Id, Name = p.Name, Level = p.Level, Online = true }).ToList();
        }
        snapshot.Own = own;
        snapshot.Quests = GuildQuests.Views(guild, Quests, WorldTime);
        return snapshot;
    }

    /// <summary>
    /// Returns null for an unknown id; otherwise the header with ShareXp forced off and members
    /// without private data.
    /// </summary>
    internal GuildView PublicMembers(string guildId, Dictionary<string, GuildMemberView> online)
    {
        var guild = Find(guildId);
        if (guild == null) return null;
        var view = Header(guild);
        view.ShareXp = false;
        view.Members = guild.Members.Select(m => View(m, online, false)).ToList();
        return view;
    }

    /// <summary>
    /// Throws InvalidOperationException at the first problem, after replacing null quest, cooldown
    /// and count collections with empty ones. Limits: version 1, at most 1000 guilds, 500 members
    /// and 200 applications per guild, and exactly one leader.
    /// </summary>
    internal static void Validate(GuildDatabase data)
    {
        if (data == null || data.Version != 1 || data.Guilds == null || data.Guilds.Count > 1000)
            throw new InvalidOperationException("Invalid guild database version or size.");
        // Guild ids and member ids share one set, so a member id equal to any guild id also counts
        // as a duplicate.
        var ids = new HashSet<string>();
        // Account and character pairs must be unique across all guilds, so each character is a
        // member of at most one guild.
        var identities = new HashSet<string>();
        // Names are unique ignoring case, matching the clash check in IsValidGuildProfile.
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var guild in data.Guilds)
        {
            if (guild != null)
            {
                guild.Quests ??= new List<QuestState>();
                guild.Cooldowns ??= new Dictionary<string, double>();
                if (guild.Points < 0 || guild.Quests.Any(q => q == null || string.IsNullOrEmpty(q.Id)))
                    throw new InvalidOperationException("Invalid guild quest data.");
                foreach (var quest in guild.Quests)
                    quest.Counts ??= new Dictionary<string, int>();
            }
            if (guild == null || !ids.Add(guild.Id) || string.IsNullOrEmpty(guild.Id) || !ValidText(guild.Name, 3, 32) || !names.Add(guild.Name) || !ValidText(guild.Description, 0, 400) || !Icons.Contains(guild.Icon)
                || guild.Color is not { Length: 6 } || !guild.Color.All(Uri.IsHexDigit) || guild.Members == null || guild.Applications == null || guild.Members.Count == 0 || guild.Members.Count > 500 || guild.Applications.Count > 200
                || guild.Members.Count(m => m?.Rank == GuildRank.Leader) != 1)
                throw new InvalidOperationException("Invalid guild record.");
            foreach (var member in guild.Members)
                if (member == null || string.IsNullOrEmpty(member.Id) || string.IsNullOrEmpty(member.Account) || !ids.Add(member.Id) || !identities.Add(member.Account + ":" + member.Character)
                    || !ValidText(member.Name, 1, 64) || !Enum.IsDefined(typeof(GuildRank), member.Rank))
                    throw new InvalidOperationException("Invalid or duplicate guild member.");
            if (guild.Applications.Any(m => m == null || string.IsNullOrEmpty(m.Id) || string.IsNullOrEmpty(m.Account) || !ValidText(m.Name, 1, 64)))
                throw new InvalidOperationException("Invalid application.");
        }
    }

    /// <summary>
    /// Holds every guild; Apply changes it in place.
    /// </summary>
    internal GuildDatabase Data = new GuildDatabase();
    /// <summary>
    /// Pending invitations keyed by the invited member id; an entry is removed when that member
    /// joins or declines.
    /// </summary>
    internal readonly Dictionary<string, GuildInvitation> Invitations = new Dictionary<string, GuildInvitation>();
    /// <summary>
    /// Member cap checked when applying, accepting an invitation and accepting an application.
    /// </summary>
    internal int Capacity = 50;
    /// <summary>
    /// Quest definitions looked up by id, ignoring case; ApplyQuestCatalog replaces this with the
    /// dictionary it is given, along with that dictionary's comparer.
    /// </summary>
    internal Dictionary<string, GuildQuestDefinition> Quests =
        new Dictionary<string, GuildQuestDefinition>(StringComparer.OrdinalIgnoreCase);
    internal int QuestLimit = 2;
    internal bool QuestsEnabled = true;
    internal double DayLength = 1800;
    /// <summary>
    /// Event ids already counted by Progress; the queue keeps their insertion order for eviction.
    /// </summary>
    private readonly HashSet<string> _seen = new HashSet<string>();
    private readonly Queue<string> _seenOrder = new Queue<string>();
    /// <summary>
    /// Eighty icon names, shield_01 to shield_40 and shields_v2_01 to shields_v2_40; the "00"
    /// format pads numbers to two digits.
    /// </summary>
    internal static readonly string[] Icons = Enumerable.Range(1, 40).Select(i => "shield_" + i.ToString("00"))
        .Concat(Enumerable.Range(1, 40).Select(i => "shields_v2_" + i.ToString("00"))).ToArray();
}

/// <summary>
/// Sends guild health updates whenever the local player's health is set; other characters are
/// ignored.
/// </summary>
[HarmonyPatch(typeof(Character), nameof(Character.SetHealth))]
static class AscensionGuildHealthChanged
{
    [HarmonyPostfix]
    static void Postfix(Character __instance)
    {
        if (__instance == Player.m_localPlayer) AscensionGuilds.SendHealth();
    }
}

/// <summary>
/// Sends guild health updates whenever the local player's max health changes.
/// </summary>
[HarmonyPatch(typeof(Character), nameof(Character.SetMaxHealth))]
static class AscensionGuildMaxHealthChanged
{
    [HarmonyPostfix]
    static void Postfix(Character __instance)
    {
        if (__instance == Player.m_localPlayer) AscensionGuilds.SendHealth();
    }
}

[HarmonyPatch(typeof(Game), "Start")]
static class AscensionGuildRoutedConnection
{
    [HarmonyPostfix]
    static void Postfix() => AscensionGuilds.RegisterRouted();
}

/// <summary>
/// Registers the guild handlers for each new peer connection.
/// </summary>
[HarmonyPatch(typeof(ZNet), "OnNewConnection")]
static class AscensionGuildConnection
{
    [HarmonyPostfix]
    static void Postfix(ZNetPeer peer) => AscensionGuilds.Register(peer);
}

/// <summary>
/// Runs before the disconnect, while the peer is still available.
/// </summary>
[HarmonyPatch(typeof(ZNet), nameof(ZNet.Disconnect))]
static class AscensionGuildPeerDisconnected
{
    [HarmonyPrefix]
    static void Prefix(ZNetPeer peer) => AscensionGuilds.Disconnected(peer);
}

/// <summary>
/// Both network shutdown and destruction of the network object trigger guild shutdown.
/// </summary>
[HarmonyPatch(typeof(ZNet), nameof(ZNet.Shutdown))]
static class AscensionGuildShutdown
{
    [HarmonyPrefix]
    static void Prefix() => AscensionGuilds.Shutdown();
}

[HarmonyPatch(typeof(ZNet), "OnDestroy")]
static class AscensionGuildNetworkDestroyed
{
    [HarmonyPrefix]
    static void Prefix() => AscensionGuilds.Shutdown();
}

/// <summary>
/// Blocks damage between players of the same guild unless friendly fire is enabled; returning false
/// skips the game's own damage handling.
/// </summary>
[HarmonyPatch(typeof(Character), "RPC_Damage")]
static class AscensionGuildFriendlyFire
{
    [HarmonyPrefix]
    static bool Prefix(Character __instance, HitData hit)
    {
        // Damage passes unchanged for non-player targets, zero damage, non-player or destroyed
        // attackers, self-hits, and hits carrying the Marker value set by the area patch.
        if (!AscensionPlugin.GuildsActive || AscensionPlugin.GuildFriendlyFire.Value || !(__instance is Player target) || hit.GetTotalDamage() <= 0 || hit.m_weakSpot == AscensionGuildFriendlyArea.Marker
            || hit.GetAttacker() is not Player attacker || !attacker || attacker == target)
            return true;
        var targetGuild = AscensionGuilds.ForPlayer(target);
        // A target without a guild always takes damage; otherwise damage is skipped when the
        // attacker's guild id matches.
        return targetGuild == null || targetGuild.Id != AscensionGuilds.ForPlayer(attacker)?.Id;
    }
}

/// <summary>
/// Tracks which Aoe is running OnHit so the InvokeRPC patch can recognise its damage calls.
/// </summary>
[HarmonyPatch(typeof(Aoe), "OnHit")]
static class AscensionGuildFriendlyArea
{
    internal const short Marker = -23749;
    /// <summary>
    /// ThreadStatic keeps each thread's current Aoe separate.
    /// </summary>
    [ThreadStatic] internal static Aoe Current;

    [HarmonyPrefix]
    static void Prefix(Aoe __instance, out Aoe __state)
    {
        // Saving the previous value lets nested OnHit calls restore it.
        __state = Current;
        Current = __instance;
    }

    /// <summary>
    /// A finalizer runs even if OnHit throws, so Current is always restored.
    /// </summary>
    [HarmonyFinalizer]
    static void Finalizer(Aoe __state) => Current = __state;
}

/// <summary>
/// While an Aoe that hits friendlies sends RPC_Damage to a player, the hit is tagged with Marker so
/// the friendly-fire patch lets it through.
/// </summary>
[HarmonyPatch(typeof(ZNetView), nameof(ZNetView.InvokeRPC), typeof(string), typeof(object[]))]
static class AscensionGuildFriendlyAreaHit
{
    [HarmonyPrefix]
    static void Prefix(string method, object[] parameters)
    {
        var source = AscensionGuildFriendlyArea.Current;
        // Only RPC_Damage calls with a single HitData argument that has a collider qualify.
        if (!source || !AscensionPlugin.GuildsActive || !source.m_hitFriendly || method != "RPC_Damage" || parameters.Length != 1
            || !(parameters[0] is HitData hit) || !hit.m_hitCollider) return;
        var target = Projectile.FindHitObject(hit.m_hitCollider);
        if (target && target.GetComponent<Player>()) hit.m_weakSpot = AscensionGuildFriendlyArea.Marker;
    }
}

/// <summary>
/// For guild members holding left Shift, the ping goes to the guild only; returning false
/// suppresses the public ping.
/// </summary>
[HarmonyPatch(typeof(Chat), nameof(Chat.SendPing))]
static class AscensionGuildPrivatePing
{
    [HarmonyPrefix]
    static bool Prefix(Vector3 position)
    {
        if (!AscensionPlugin.GuildsActive || AscensionGuilds.Own == null || !ZInput.GetKey(KeyCode.LeftShift)) return true;
        // The height comes from the local player when present, otherwise from the ping position.
        AscensionGuilds.Send(new GuildCommand { Action = "ping", X = position.x, Y = Player.m_localPlayer ? Player.m_localPlayer.transform.position.y : position.y, Z = position.z });
        return false;
    }
}

/// <summary>
/// Adds the "g" console command for guild chat.
/// </summary>
[HarmonyPatch(typeof(Terminal), nameof(Terminal.InitTerminal))]
static class AscensionGuildChatCommand
{
    [HarmonyPostfix]
    static void Postfix()
    {
        new Terminal.ConsoleCommand("g", AscensionKit.L("$va_g_chat_command"), AscensionGuildChat.Command, optionsFetcher: null);
    }
}

sealed class GuildFile
{
    internal string Name = "";
    internal string Text = "";
}
