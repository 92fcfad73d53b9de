/*
 * Runs the guild feature on both the server and the client of one process. On the server, guild
 * records load from per-world YAML files into a GuildRoster. A Session is kept for each connected
 * peer and for the host's own player. Commands are applied and saved, then each online member gets
 * a private snapshot, and a public registry goes out through a ServerSync value. On the client,
 * commands get request ids and are resent until acknowledged, and snapshots are applied and
 * acknowledged. A guild catalog is rebuilt from the synced registry. Heartbeats, health, chat and
 * pings travel as routed RPCs, and Tick drives the periodic work on both sides.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using JetBrains.Annotations;
using ServerSync;
using UnityEngine;

namespace VikingsAscension
{
    /// <summary>
    /// All state lives in static fields, so when the host also plays, the server path and the
    /// client path run side by side over the same fields.
    /// </summary>
    internal static class AscensionGuilds
    {
        /// <summary>
        /// Apply rejects any snapshot whose Protocol differs from this value, so changing it cuts
        /// off peers that carry another value.
        /// </summary>
        internal const int GuildSnapshotVersion = 2;
        /// <summary>
        /// Written first in every command package, and ReadCommand throws when it differs, so any
        /// change to the WriteCommand/ReadCommand layout has to change this as well.
        /// </summary>
        private const int GuildCommandVersion = 4;
        /// <summary>
        /// The state, ack, members and event names are registered per peer in Register. The health,
        /// chat, ping and position names go through the routed RPC in RegisterRouted.
        /// </summary>
        private const string StateRpc = "VAsc_Guild_State";
        private const string StateAckRpc = "VAsc_Guild_StateAck";
        private const string MembersRpc = "VAsc_Guild_Members";
        private const string EventRpc = "VAsc_Guild_Event";
        private const string AckRpc = "VAsc_Guild_UpdateAck";
        private const string HealthRpc = "VAsc_Guild_UpdateHealth";
        private const string ChatDelivery = "VAsc_Guild_ChatMessage";
        private const string PingDelivery = "VAsc_Guild_MapPing";
        private const string PositionRpc = "VAsc_Guild_UpdatePosition";
        /// <summary>
        /// On the server this holds the authoritative guild data read from files. On a client,
        /// OnGuildEntriesChanged replaces its Data with the synced registry so RefreshMembership
        /// can build a snapshot locally.
        /// </summary>
        private static readonly GuildRoster Roster = new GuildRoster();
        /// <summary>
        /// Keyed by peer uid, with 0 standing for the host's own player, which has no peer;
        /// ShareRecipients and QuestEvent map the local uid to 0 for that reason.
        /// </summary>
        private static readonly Dictionary<long, Session> Sessions =
            new Dictionary<long, Session>();
        private static string _folder = "";
        private static long _world;
        private static bool _loaded;
        /// <summary>
        /// Set when the guild folder cannot be used or a failed write needs recovery. It blocks
        /// every state-changing command and every save until Reset clears it.
        /// </summary>
        private static bool _fault;
        /// <summary>
        /// The client's current private view, always replaced whole by SetSnapshot rather than
        /// edited in place.
        /// </summary>
        internal static GuildSnapshot Snapshot = new GuildSnapshot();
        /// <summary>
        /// The serialized quest list of the last snapshot, compared so QuestRevision only moves
        /// when quest content actually differs.
        /// </summary>
        private static string _questPresentation = "";
        internal static long QuestRevision;
        /// <summary>
        /// Incremented on every change the guild UI may need to redraw; readers compare it with the
        /// value they last saw.
        /// </summary>
        internal static long PresentationRevision;
        [ItemNotNull]
        internal static readonly Dictionary<string, GuildSummary> Catalog =
            new Dictionary<string, GuildSummary>();
        /// <summary>
        /// Public member lists per guild id, filled from the registry and from MembersRpc replies.
        /// RebuildCatalog clears it whenever the catalog is rebuilt.
        /// </summary>
        [ItemNotNull]
        internal static readonly Dictionary<string, GuildView> MemberCache =
            new Dictionary<string, GuildView>();
        [ItemNotNull]
        internal static readonly HashSet<string> QuestTargets =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Maps the user and character id of every character listed online in the registry to its
        /// guild. ForCharacter reads it to route chat, pings and status to guildmates.
        /// </summary>
        [ItemNotNull]
        private static readonly Dictionary<(long User, uint Id), GuildSummary> CharacterIndex =
            new Dictionary<(long User, uint Id), GuildSummary>();
        private static ZDOID _healthCharacter;
        private static string _healthGuild = "";
        /// <summary>
        /// The last health values sent. Starting at -1 makes the first comparison in SendHealth
        /// differ from any real reading of a live player.
        /// </summary>
        private static float _sentHealth = -1;
        private static float _sentMaxHealth = -1;
        /// <summary>
        /// Each name becomes an RPC "VAsc_Guild_" + name on server peers. Send drops any action
        /// missing from this list once the routed actions have been split off, so a new command
        /// must be added here.
        /// </summary>
        private static readonly string[] Operations =
        {
            "create", "edit", "apply", "invite", "acceptinvite", "declineinvite",
            "leave", "accept", "reject", "transfer", "kick", "promote",
            "demote", "share_xp", "share_position", "show_hud", "recruitment",
            "quest_start", "quest_cancel", "refresh", "members"
        };
        /// <summary>
        /// Seeded from the current UTC ticks and pre-incremented for each command, so ids are
        /// always positive, which Receive requires.
        /// </summary>
        private static long _nextRequest = DateTime.UtcNow.Ticks;
        /// <summary>
        /// Client commands waiting for an AckRpc reply, keyed by request id. Send caps this at 64,
        /// and TickRequests resends or expires the entries.
        /// </summary>
        private static readonly Dictionary<long, PendingChange> _pendingChanges =
            new Dictionary<long, PendingChange>();
        /// <summary>
        /// The server RPC that the pending commands were sent to. When the connection changes, the
        /// pending list no longer applies and is dropped.
        /// </summary>
        [CanBeNull]
        private static ZRpc _commandPeer;
        /// <summary>
        /// The registry last assigned to _guildEntries, compared so an identical dictionary is not
        /// pushed again.
        /// </summary>
        private static Dictionary<string, string> _published = new Dictionary<string, string>();
        private static Dictionary<string, GuildMemberView> _onlineMembers =
            new Dictionary<string, GuildMemberView>();
        /// <summary>
        /// One YAML entry per guild id, plus "$online" presence and "$targets" quest targets.
        /// </summary>
        [CanBeNull]
        private static CustomSyncedValue<Dictionary<string, string>> _guildEntries;
        /// <summary>
        /// Files as last written or read by this code. PollGuildFiles compares against it so
        /// watcher events raised by its own writes do not trigger a reload.
        /// </summary>
        private static readonly Dictionary<string, GuildFile> Written =
            new Dictionary<string, GuildFile>();
        [CanBeNull]
        private static FileSystemWatcher _guildWatcher;
        /// <summary>
        /// UTC ticks of the latest watcher event, or 0 when none is waiting. Watcher threads write
        /// it, so it is only touched through Interlocked.
        /// </summary>
        private static long _filesChanged;
        private static int _fileAttempts;
        private static QuestFileChanges _questChanges = new QuestFileChanges();
        [CanBeNull]
        private static FileSystemWatcher _questWatcher;
        private static bool _questsReady;
        private static int _questReadAttempts;
        /// <summary>
        /// DateTime.MaxValue means no quest reread is scheduled.
        /// </summary>
        private static DateTime _questReadRetryAt = DateTime.MaxValue;
        private static PendingQuestSave _questSave = new PendingQuestSave();
        private static DateTime _nextPrune;
        [CanBeNull]
        private static ZRoutedRpc _routed;
        [CanBeNull]
        private static GuildSnapshot _audioSnapshot;
        private static bool Finite(float f)
        {
            return !float.IsNaN(f) && !float.IsInfinity(f);
        }

        /// <summary>
        /// X and Z must lie strictly inside ±20000 and Y inside ±10000. For example, X = 20000 or a
        /// NaN coordinate makes the position invalid.
        /// </summary>
        private static bool IsValidPosition(GuildCommand c)
        {
            return Finite(c.X) && Finite(c.Y) && Finite(c.Z) &&
                   Math.Abs(c.X) < 20000f && Math.Abs(c.Z) < 20000f &&
                   Math.Abs(c.Y) < 10000f;
        }

        /// <summary>
        /// The roster's limits are reread from config on every call so that setting changes apply
        /// to the next command. Health, heartbeat, refresh and members are handled before the
        /// _fault check because they change nothing on disk. Invitations are handled here because
        /// they live only in memory. Everything else goes through Roster.Apply under a rollback.
        /// </summary>
        private static void Execute([NotNull] Session actor, [NotNull] GuildCommand c)
        {
            SyncClock();
            Rebind(actor);
            Roster.Capacity = AscensionPlugin.GuildCapacity.Value;
            Roster.QuestsEnabled = _questsReady && AscensionPlugin.QuestsEnabled.Value;
            Roster.QuestLimit = AscensionPlugin.QuestsActiveLimit.Value;
            GuildRecord own = Roster.Own(actor.Member.Id);
            if (c.Action == "health")
            {
                // Non-finite health becomes 0 and the rest is clamped to 0..1000000, so 5e6
                // becomes 1000000. Maximum health is floored at 1 instead.
                actor.Health = Finite(c.Health)
                    ? Math.Max(0f, Math.Min(1000000f, c.Health))
                    : 0f;
                actor.MaxHealth = Finite(c.MaxHealth)
                    ? Math.Max(1f, Math.Min(1000000f, c.MaxHealth))
                    : 1f;
                actor.Dead = actor.Health <= 0f;
                return;
            }
            if (c.Action == "heartbeat")
            {
                actor.Seen = DateTime.UtcNow;
                actor.Member.Level = Math.Max(1, Math.Min(1000, c.Level));
                // Sharing needs the guild setting, the client's flag and a valid position. When it
                // is off, the position is zeroed so stale coordinates are never published.
                actor.Sharing = own != null && own.SharePosition && c.Flag &&
                                IsValidPosition(c);
                actor.Position = actor.Sharing
                    ? new Vector3(c.X, c.Y, c.Z)
                    : Vector3.zero;
                return;
            }
            if (c.Action == "refresh")
            {
                // Clearing both cached texts makes SendSnapshot deliver again even when the
                // snapshot text has not changed.
                actor.LastSnapshot = "";
                actor.PendingSnapshot = "";
                Publish();
                return;
            }
            if (c.Action == "members")
            {
                SendMembers(actor, c.Target ?? "");
                return;
            }
            if (_fault)
            {
                Event(actor, "status", "storage");
                return;
            }
            if (c.Action == "invite")
            {
                // The target must be an online session whose member id equals Target; offline
                // players cannot be invited.
                Session target = Sessions.Values.FirstOrDefault(s =>
                    s.Member.Id == c.Target && Online(s));
                // Only a leader may invite, the target must not already belong to a guild, and the
                // inviter's guild must have room below Roster.Capacity.
                if (own == null || actor.Member.Rank != GuildRank.Leader || target == null ||
                    Roster.Own(target.Member.Id) != null || own.Members.Count >= Roster.Capacity)
                {
                    Event(actor, "status", "permission");
                    return;
                }
                // Keyed by the target's member id, so a newer invitation replaces an older one.
                // Tick removes it once the 60 seconds have passed.
                Roster.Invitations[target.Member.Id] = new GuildInvitation
                {
                    Guild = own.Id,
                    Expires = DateTime.UtcNow.AddSeconds(60d)
                };
                Event(target, "notice", actor.Member.Name + ": " + own.Name);
                Event(actor, "status", "invited");
                Publish();
                return;
            }
            // The roster is captured as YAML before Apply so that an exception from Apply or Save
            // can restore it.
            string oldData = AscensionYaml.Writer.Serialize(Roster.Data);
            Dictionary<string, GuildInvitation> oldInvitations =
                new Dictionary<string, GuildInvitation>(Roster.Invitations);
            string result;
            try
            {
                result = Roster.Apply(actor.Member, c, DateTime.UtcNow);
                // Only an "ok" result writes files; any other result is reported to the actor
                // without saving.
                if (result == "ok") Save();
            }
            catch (Exception e)
            {
                // Deserializing creates fresh GuildMember objects, so every session is rebound
                // below; otherwise sessions would keep pointing at members of the discarded data.
                Roster.Data = AscensionYaml.Reader.Deserialize<GuildDatabase>(oldData);
                Roster.Invitations.Clear();
                foreach (KeyValuePair<string, GuildInvitation> p in oldInvitations)
                    Roster.Invitations.Add(p.Key, p.Value);
                foreach (Session s in Sessions.Values) Rebind(s);
                AscensionPlugin.Warn("Guild change was rolled back: " + e.Message);
                result = "storage";
            }
            // When the actor is inside a Receive call this status becomes the acknowledgement of
            // that request rather than a separate event.
            Event(actor, "status", result);
            Publish();
        }

        /// <summary>
        /// Yields null unless the private view belongs to the guild the snapshot names, so a
        /// mismatched view reads as having no guild.
        /// </summary>
        internal static GuildView Own =>
            Snapshot.Own is { } view && view.Id == Snapshot.Guild ? view : null;

        internal static GuildMemberView Self =>
            Own?.Members.Find(m => m.Id == Snapshot.Self);

        /// <summary>
        /// Only leaders see a count; everyone else gets 0.
        /// </summary>
        internal static int PendingApplications =>
            Self?.Rank == GuildRank.Leader ? Own?.Applications.Count ?? 0 : 0;

        /// <summary>
        /// TickRequests runs first so retries and timeouts happen even without a player. The server
        /// then loads, drops stale sessions, checks for file edits, expires invitations and
        /// advances quests. It publishes last so the host's heartbeat and health from this same
        /// tick are included. Clients instead rebuild membership from the synced registry every
        /// tick.
        /// </summary>
        internal static void Tick()
        {
            if (!ZNet.instance || !Game.instance || !AscensionPlugin.GuildsActive) return;
            TickRequests();
            if (!ZNet.instance.IsServer()) RefreshMembership();
            if (ZNet.instance.IsServer())
            {
                EnsureLoaded();
                ReconcileSessions();
                PollGuildFiles();
                foreach (KeyValuePair<string, GuildInvitation> p in Roster.Invitations
                             .Where(p => p.Value.Expires <= DateTime.UtcNow).ToArray())
                    Roster.Invitations.Remove(p.Key);
                Roster.Capacity = AscensionPlugin.GuildCapacity.Value;
                foreach (Session actor in Sessions.Values) Rebind(actor);
                TickQuests();
            }
            if (Player.m_localPlayer && AscensionPlugin.GuildsActive)
            {
                Vector3 position = Player.m_localPlayer.transform.position;
                // A heartbeat is sent every tick; on the server, ReceivePosition throttles it to
                // at most one per session per second.
                Send(new GuildCommand
                {
                    Action = "heartbeat",
                    Level = AscensionProgression.Level,
                    Flag = Own?.SharePosition == true,
                    X = position.x,
                    Y = position.y,
                    Z = position.z
                });
                SendHealth();
            }
            if (ZNet.instance.IsServer()) Publish();
        }

        /// <summary>
        /// Drops control characters and angle brackets so a name cannot form a rich-text tag, then
        /// keeps at most length characters. Null becomes "". For example,
        /// Clean("&lt;b&gt;Ann&lt;/b&gt;", 64) returns "bAnn/b".
        /// </summary>
        internal static string Clean(string text, int length)
        {
            return new string((text ?? "").Where(c => !char.IsControl(c) && c != '<' && c != '>')
                .Take(length).ToArray());
        }

        [CanBeNull]
        internal static GuildSummary ForCharacter(ZDOID id)
        {
            // Only characters listed online in the synced registry are indexed, so an offline or
            // unlisted character gives null.
            return CharacterIndex.TryGetValue((id.UserID, id.ID), out GuildSummary guild)
                ? guild
                : null;
        }

        [CanBeNull]
        internal static GuildSummary ForPlayer([NotNull] Player player)
        {
            return ForCharacter(player.GetZDOID());
        }

        private static bool WithinExperienceRange(Vector3 origin, Vector3 target, float range)
        {
            // A range of 0 or less disables sharing, and comparing squared lengths avoids a square
            // root.
            return range > 0f && (origin - target).sqrMagnitude <= range * range;
        }

        private static Vector3 NetworkPosition([NotNull] Session session)
        {
            // A client session uses its peer's reference position; the host's session has no peer
            // and uses ZNet's own reference position.
            return session.Peer?.m_refPos ?? ZNet.instance.GetReferencePosition();
        }

        /// <summary>
        /// Counts the other online guildmates who are alive and within the reward range of the
        /// actor. For example, with three others online, one dead and one out of range, the result
        /// is 1. It is 0 whenever the guild does not share XP, the setting is 0 or less, or the
        /// actor is dead or offline.
        /// </summary>
        private static int NearbyExperience([NotNull] Session actor)
        {
            GuildRecord own = Roster.Own(actor.Member.Id);
            if (own == null || !own.ShareXp ||
                AscensionPlugin.GuildSharedExperience.Value <= 0 ||
                actor.Health <= 0f || !Online(actor)) return 0;
            Vector3 origin = NetworkPosition(actor);
            return Members(own).Count(member => member.Member.Id != actor.Member.Id &&
                                                member.Health > 0f &&
                                                WithinExperienceRange(origin, NetworkPosition(member),
                                                    AscensionPlugin.Experience.RewardRange));
        }

        /// <summary>
        /// Returns the connection uids of guildmates who should also be credited when recipient
        /// earns experience. The recipient itself and any duplicates are left out, and the list is
        /// empty whenever guilds, sharing or loading are off.
        /// </summary>
        [NotNull]
        internal static List<long> ShareRecipients(long recipient)
        {
            List<long> receivers = new List<long>();
            if (!AscensionPlugin.GuildsActive || !ZNet.instance || !ZNet.instance.IsServer() ||
                !_loaded || AscensionPlugin.GuildSharedExperience.Value <= 0) return receivers;
            ReconcileSessions();
            // The host's session is stored under 0, so the host's own uid is translated before the
            // lookup.
            long uid = recipient == ZNet.GetUID() ? 0 : recipient;
            if (!Sessions.TryGetValue(uid, out Session actor) || !Online(actor)) return receivers;
            Rebind(actor);
            GuildRecord own = Roster.Own(actor.Member.Id);
            if (own == null || !own.ShareXp) return receivers;
            foreach (Session member in Members(own))
            {
                if (ReferenceEquals(member, actor) || member.Member.Id == actor.Member.Id) continue;
                // A guildmate playing on the host has no peer and is addressed by the local uid.
                long authority = member.Peer?.m_uid ?? ZNet.GetUID();
                if (authority != recipient && !receivers.Contains(authority))
                    receivers.Add(authority);
            }
            return receivers;
        }

        /// <summary>
        /// Folds each character into a 32-bit value by XOR followed by multiplication, without
        /// overflow checks. A result of 0 is turned into 1 so that 0 only ever means no guild, and
        /// null or empty ids give 0. Different ids can produce the same number, in which case
        /// lookups take the first match.
        /// </summary>
        internal static int NumericId([CanBeNull] string id)
        {
            if (string.IsNullOrEmpty(id)) return 0;
            int hash = unchecked((int)2166136261);
            foreach (char c in id) hash = unchecked((hash ^ c) * 16777619);
            return hash == 0 ? 1 : hash;
        }

        internal static int OwnGuildId()
        {
            return AscensionPlugin.GuildsActive && Own != null ? NumericId(Own.Id) : 0;
        }

        internal static string GuildName(int guildId)
        {
            // The server answers from its authoritative data; a client checks its own guild first
            // and then the public catalog.
            if (!AscensionPlugin.GuildsActive || guildId == 0) return "";
            if (ZNet.instance && ZNet.instance.IsServer() && _loaded)
                return Roster.Data.Guilds.FirstOrDefault(g => NumericId(g.Id) == guildId)
                    ?.Name ?? "";
            if (Own != null && NumericId(Own.Id) == guildId) return Own.Name;
            return Catalog.Values.FirstOrDefault(g => NumericId(g.Id) == guildId)?.Name ?? "";
        }

        /// <summary>
        /// Resolves a player's guild number from account and name. The server matches stored
        /// members directly, and the local player uses its own guild. Any other player is found in
        /// the player list and matched by character against the online entries of the catalog.
        /// </summary>
        internal static int PlayerGuildId([CanBeNull] string account, [CanBeNull] string name)
        {
            if (!AscensionPlugin.GuildsActive || string.IsNullOrEmpty(account) ||
                string.IsNullOrEmpty(name) || !ZNet.instance) return 0;
            if (ZNet.instance.IsServer() && _loaded)
            {
                GuildRecord record = Roster.Data.Guilds.FirstOrDefault(
                    g => g.Members.Any(m => m.Account == account && m.Name == name));
                return record != null ? NumericId(record.Id) : 0;
            }
            if (Player.m_localPlayer && Player.m_localPlayer.GetPlayerName() == name &&
                UserInfo.GetLocalUser().UserId.ToString() == account)
                return OwnGuildId();
            ZNet.PlayerInfo info = ZNet.instance.GetPlayerList()
                .FirstOrDefault(p => p.m_name == name && p.m_userInfo.m_id.ToString() == account);
            // FirstOrDefault on the PlayerInfo struct returns a default value with no name when
            // nothing matches, so the name is checked again here.
            if (info.m_name != name || info.m_characterID.IsNone()) return 0;
            GuildSummary guild = Catalog.Values.FirstOrDefault(g =>
                g.Online.Any(c => c.CharacterUser == info.m_characterID.UserID &&
                                  c.CharacterId == info.m_characterID.ID));
            return guild != null ? NumericId(guild.Id) : 0;
        }

        /// <summary>
        /// Returns nothing without a previous snapshot, when Self is empty, or when Self changed,
        /// as happens on a character switch. A guild change yields Leave for no guild, Create for a
        /// sole leader and Join otherwise. Within the same guild, a rank change yields Rank, and a
        /// leader before and after hears Notification for any application id not seen before. A new
        /// non-empty invitation adds Invite on top.
        /// </summary>
        [NotNull, ItemNotNull]
        internal static List<string> SoundEvents(
            [CanBeNull] GuildSnapshot previous, [NotNull] GuildSnapshot current)
        {
            List<string> sounds = new List<string>();
            if (previous == null || current.Self.Length == 0 ||
                current.Self != previous.Self) return sounds;
            if (previous.Guild != current.Guild)
                sounds.Add(current.Guild.Length == 0
                    ? "Guild_Leave"
                    : current.Own?.Members.Find(item => item.Id == current.Self)?.Rank ==
                      GuildRank.Leader && current.Own.Members.Count == 1
                        ? "Guild_Create"
                        : "Guild_Join");
            else if (current.Own != null)
            {
                GuildMemberView now = current.Own.Members.Find(item => item.Id == current.Self);
                GuildMemberView old = previous.Own?.Members.Find(item => item.Id == previous.Self);
                if (old != null && now != null && old.Rank != now.Rank)
                    sounds.Add("Guild_Rank");
                if (now != null && now.Rank == GuildRank.Leader && old != null &&
                    old.Rank == GuildRank.Leader)
                {
                    HashSet<string> known = new HashSet<string>(
                        (previous.Own?.Applications ?? new List<GuildMemberView>())
                            .ConvertAll(item => item.Id));
                    if (current.Own.Applications.Exists(item => !known.Contains(item.Id)))
                        sounds.Add("Guild_Notification");
                }
            }
            if (current.Invitation.Length > 0 && current.Invitation != previous.Invitation)
                sounds.Add("Guild_Invite");
            return sounds;
        }

        /// <summary>
        /// A state snapshot is accepted only with the current protocol and non-null Players and
        /// Quests. A member list is kept only for a guild present in Catalog. Returns false only
        /// for a rejected snapshot or a parse error, and the StateRpc handler acknowledges only on
        /// true.
        /// </summary>
        private static bool Apply(string kind, string text)
        {
            try
            {
                if (kind == StateRpc)
                {
                    GuildSnapshot next = AscensionYaml.Reader.Deserialize<GuildSnapshot>(text);
                    if (next == null || next.Protocol != GuildSnapshotVersion ||
                        next.Players == null || next.Quests == null) return false;
                    SetSnapshot(next);
                }
                else if (kind == MembersRpc && text.Length > 0)
                {
                    GuildView view = AscensionYaml.Reader.Deserialize<GuildView>(text);
                    if (view != null && view.Members != null && Catalog.ContainsKey(view.Id))
                    {
                        MemberCache[view.Id] = view;
                        PresentationRevision++;
                    }
                }
            }
            catch (Exception e)
            {
                AscensionPlugin.Warn("Invalid guild data from server: " + e.Message);
                return false;
            }
            return true;
        }

        /// <summary>
        /// MemberCache is cleared with the catalog because its views may describe older data;
        /// callers refill it afterwards. When a character appears in two summaries, the later guild
        /// wins in CharacterIndex.
        /// </summary>
        private static void RebuildCatalog(
            [NotNull, ItemNotNull] List<GuildSummary> summaries,
            [NotNull, ItemNotNull] List<string> questTargets)
        {
            PresentationRevision++;
            Catalog.Clear();
            MemberCache.Clear();
            foreach (GuildSummary guild in summaries)
                if (guild != null && guild.Id.Length > 0) Catalog[guild.Id] = guild;
            QuestTargets.Clear();
            foreach (string target in questTargets) QuestTargets.Add(target);
            CharacterIndex.Clear();
            foreach (GuildSummary guild in Catalog.Values)
                foreach (GuildCharacter character in guild.Online ?? new List<GuildCharacter>())
                    CharacterIndex[(character.CharacterUser, character.CharacterId)] = guild;
        }

        private static void SetSnapshot([NotNull] GuildSnapshot snapshot)
        {
            // QuestRevision moves only when the serialized quest list differs from the last one.
            string quests = AscensionYaml.Writer.Serialize(snapshot.Quests);
            if (quests != _questPresentation)
            {
                _questPresentation = quests;
                QuestRevision++;
            }
            // Computed against the old Snapshot before it is replaced, so only a newly arrived
            // invitation shows the notice.
            bool invited = snapshot.Invitation.Length > 0 && snapshot.Invitation != Snapshot.Invitation;
            foreach (string sound in SoundEvents(_audioSnapshot, snapshot))
                AscensionAudio.Play(sound, 0.15f);
            if (snapshot.Self.Length > 0) _audioSnapshot = snapshot;
            // A guild change disposes the HUD and tells the window before the new snapshot is
            // stored.
            if (Snapshot.Guild != snapshot.Guild)
            {
                AscensionGuildHud.Dispose();
                AscensionGuildWindow.MembershipChanged(snapshot.Guild.Length > 0);
            }
            Snapshot = snapshot;
            PresentationRevision++;
            AscensionBar.Refresh();
            if (invited) Notice(AscensionKit.L("$va_g_invite_notice"));
        }

        /// <summary>
        /// The package layout matches Event: kind, value, a position that is read and ignored, and
        /// a reward string. Packages over 8192 bytes are ignored, and a malformed one is only
        /// logged.
        /// </summary>
        private static void ReadEvent(ZPackage package)
        {
            if (package.Size() > 8192) return;
            try
            {
                string kind = package.ReadString();
                string value = package.ReadString();
                package.ReadVector3();
                string reward = package.ReadString();
                if (kind == "status")
                    AscensionGuildWindow.Toast(AscensionKit.L("$va_g_result_" + value),
                        value == "ok" || value == "invited");
                else if (kind == "quest")
                    QuestDone(value, int.TryParse(reward, NumberStyles.Integer,
                        CultureInfo.InvariantCulture, out int points) ? points : 0);
                else if (kind == "notice")
                    Notice(AscensionKit.L("$va_g_invite_notice") + " " + value);
            }
            catch (Exception e)
            {
                AscensionPlugin.Warn("Invalid guild event: " + e.Message);
            }
        }

        private static void QuestDone(string name, int points)
        {
            if (!MessageHud.instance) return;
            // The guild colour is used when known, otherwise a fixed gold tone.
            string color = Own?.Color ?? "D6AF68";
            MessageHud.instance.ShowMessage(MessageHud.MessageType.Center,
                "<color=#" + color + ">" + AscensionKit.L("$va_g_quest_done") + "</color>\n" +
                name + "  <color=" + AscensionArt.Hex(AscensionArt.Gold) + ">+" +
                points.ToString() + " " + AscensionKit.L("$va_g_points") + "</color>");
        }

        private static void Notice([NotNull] string text)
        {
            if (MessageHud.instance) MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, text);
        }

        /// <summary>
        /// Sends only when the character, guild, health or maximum changed since the last send.
        /// Leaving a guild clears _healthGuild so the value is sent again after rejoining. A client
        /// waits until its server peer is ready.
        /// </summary>
        internal static void SendHealth()
        {
            if (!ZNet.instance || !AscensionPlugin.GuildsActive || !Player.m_localPlayer) return;
            GuildView own = Own;
            if (own == null)
            {
                _healthGuild = "";
                return;
            }
            Player player = Player.m_localPlayer;
            if (!player.m_nview || !player.m_nview.IsValid() || LocalCharacter == 0 ||
                ZRoutedRpc.instance == null)
                return;
            bool server = ZNet.instance.IsServer();
            if (!server && ZNet.instance.GetServerPeer()?.IsReady() != true) return;
            ZDOID id = player.GetZDOID();
            float health = player.GetHealth();
            float maximum = player.GetMaxHealth();
            if (id == _healthCharacter && _healthGuild == own.Id &&
                health == _sentHealth && maximum == _sentMaxHealth) return;
            Send(new GuildCommand { Action = "health", Health = health, MaxHealth = maximum });
            _healthCharacter = id;
            _healthGuild = own.Id;
            _sentHealth = health;
            _sentMaxHealth = maximum;
        }

        private static void ApplyHealth([NotNull] GuildMemberView member,
            float health, float maximum)
        {
            // Uses the same clamps as the health branch of Execute, so both sides see the same
            // ranges.
            member.Health = Finite(health)
                ? Math.Max(0f, Math.Min(1000000f, health))
                : 0f;
            member.MaxHealth = Finite(maximum)
                ? Math.Max(1f, Math.Min(1000000f, maximum))
                : 1f;
            member.Dead = member.Health <= 0f;
        }

        /// <summary>
        /// On the server the command is run for the sender's session. The sender equal to the local
        /// uid means the host's own player, which has no peer. On both sides, a sender that is an
        /// online guildmate also has its member view updated directly, so health shows between
        /// snapshots.
        /// </summary>
        private static void ReceiveHealth(long sender, [NotNull] ZPackage package)
        {
            if (!ZNet.instance || !AscensionPlugin.GuildsActive || package.Size() > 8192) return;
            try
            {
                GuildCommand command = ReadCommand("health", package);
                if (ZNet.instance.IsServer())
                {
                    ZNetPeer authority = sender == ZNet.GetUID() ? null : ZNet.instance.GetPeer(sender);
                    if (sender != ZNet.GetUID() && (authority == null || !authority.IsReady())) return;
                    EnsureLoaded();
                    Session actor = ResolveSession(authority, command.Character);
                    if (actor != null) Execute(actor, command);
                }
                GuildMemberView remote = RoutedMember(sender);
                if (remote != null) ApplyHealth(remote, command.Health, command.MaxHealth);
            }
            catch (Exception e)
            {
                AscensionPlugin.Warn("Rejected guild health from " + sender + ": " + e.Message);
            }
        }

        /// <summary>
        /// The server registers one handler per operation plus the snapshot acknowledgement. A
        /// client registers handlers for members, events, acks and snapshots. Each client handler
        /// first checks that the call came over the current server RPC, and payloads above 4 MiB
        /// are dropped.
        /// </summary>
        internal static void Register([NotNull] ZNetPeer peer)
        {
            if (ZNet.instance.IsServer())
            {
                foreach (string action in Operations)
                    peer.m_rpc.Register<ZPackage>(OperationRpc(action),
                        (_, package) => Receive(peer, action, package));
                peer.m_rpc.Register<long>(StateAckRpc, (_, revision) =>
                {
                    // The acknowledgement must come from the peer still registered for that uid
                    // and must name the latest revision. An older acknowledgement is ignored, so
                    // LastSnapshot never records a text the client has not confirmed.
                    if (Sessions.TryGetValue(peer.m_uid, out Session actor) &&
                        ReferenceEquals(ZNet.instance.GetPeer(peer.m_uid), peer) &&
                        revision == actor.SnapshotRevision)
                        actor.LastSnapshot = actor.PendingSnapshot;
                });
            }
            else
            {
                foreach (string kind in new[] { MembersRpc })
                {
                    peer.m_rpc.Register<ZPackage>(kind, (_, package) =>
                    {
                        if (ZNet.instance && ReferenceEquals(ZNet.instance.GetServerRPC(), peer.m_rpc) &&
                            package.Size() <= 4194304) Apply(kind, package.ReadString());
                    });
                }
                peer.m_rpc.Register<ZPackage>(EventRpc, (_, package) =>
                {
                    if (ZNet.instance && ReferenceEquals(ZNet.instance.GetServerRPC(), peer.m_rpc))
                        ReadEvent(package);
                });
                peer.m_rpc.Register<long, string>(AckRpc, ReceiveAck);
                peer.m_rpc.Register<ZPackage>(StateRpc, (_, package) =>
                {
                    if (!ZNet.instance ||
                        !ReferenceEquals(ZNet.instance.GetServerRPC(), peer.m_rpc) ||
                        package.Size() > 4194304) return;
                    try
                    {
                        // The revision is read before the text and acknowledged only after Apply
                        // accepts the snapshot. Until then the server resends every 4 seconds.
                        long revision = package.ReadLong();
                        if (Apply(StateRpc, package.ReadString()))
                            peer.m_rpc.Invoke(StateAckRpc, revision);
                    }
                    catch (Exception e)
                    {
                        AscensionPlugin.Warn("Invalid private guild snapshot: " + e.Message);
                    }
                });
            }
        }

        /// <summary>
        /// Stamps the local character and routes heartbeat, health, chat and ping separately. An
        /// edit sends only the changed fields, using bits 1 name, 2 description, 4 icon, 8 colour
        /// and 16 recruiting, so changing only the colour gives 8. The host runs commands directly.
        /// A client records the encoded bytes so TickRequests can resend them unchanged.
        /// </summary>
        internal static void Send(GuildCommand command)
        {
            if (!ZNet.instance || !AscensionPlugin.GuildsActive || !Player.m_localPlayer) return;
            command.Character = LocalCharacter;
            if (command.Action == "create")
            {
                command.Creation = NewGuild(command);
                // A create carries its full data in Creation, so no optional fields are written
                // beside it.
                command.Fields = 0;
            }
            if (command.Action == "heartbeat" || command.Action == "health" ||
                command.Action == "chat" || command.Action == "ping")
            {
                SendRouted(command);
                return;
            }
            if (!Operations.Contains(command.Action)) return;
            if (command.Action == "edit")
            {
                GuildView own = Own;
                if (own != null)
                    command.Fields = (command.Name != own.Name ? 1 : 0) |
                                     (command.Description != own.Description ? 2 : 0) |
                                     (command.Icon != own.Icon ? 4 : 0) |
                                     (command.Color != own.Color ? 8 : 0) |
                                     (command.Flag != own.Recruiting ? 16 : 0);
            }
            if (ZNet.instance.IsServer())
            {
                EnsureLoaded();
                ReconcileSessions();
                Session actor = ResolveSession(null, command.Character);
                if (actor != null)
                {
                    // MergeEdit refills the unflagged fields from the stored guild, so
                    // Roster.Apply always sees a complete edit.
                    MergeEdit(actor, command);
                    Execute(actor, command);
                }
                else AscensionGuildWindow.OperationCompleted(command.Action, "unavailable");
                return;
            }
            ZRpc server = ZNet.instance.GetServerRPC();
            if (server == null)
            {
                AscensionGuildWindow.OperationCompleted(command.Action, "unavailable");
                return;
            }
            // Pending commands belong to the previous server connection and can no longer be
            // acknowledged, so they are dropped.
            if (!ReferenceEquals(_commandPeer, server))
            {
                _pendingChanges.Clear();
                _commandPeer = server;
            }
            // At most 64 commands may wait for acknowledgement; further ones are reported
            // unavailable at once.
            if (_pendingChanges.Count >= 64)
            {
                AscensionGuildWindow.OperationCompleted(command.Action, "unavailable");
                return;
            }
            command.RequestId = ++_nextRequest;
            byte[] data = WriteCommand(command).GetArray();
            _pendingChanges.Add(command.RequestId, new PendingChange
            {
                Action = command.Action,
                Data = data,
                Sent = DateTime.UtcNow
            });
            server.Invoke(OperationRpc(command.Action), new ZPackage(data));
        }

        /// <summary>
        /// Builds the record of a new guild with the local player as its only member and leader.
        /// The name is trimmed here, and the player name is cleaned to 64 characters.
        /// </summary>
        private static GuildRecord NewGuild(GuildCommand command)
        {
            return new GuildRecord
            {
                Name = command.Name.Trim(),
                Description = command.Description,
                Icon = command.Icon,
                Color = command.Color,
                Recruiting = command.Flag,
                Members =
                {
                    new GuildMember
                    {
                        Account = Account(null),
                        Character = LocalCharacter,
                        Name = Clean(Player.m_localPlayer.GetPlayerName(), 64),
                        Level = AscensionProgression.Level,
                        Rank = GuildRank.Leader
                    }
                }
            };
        }

        /// <summary>
        /// Rejects oversized packages, peers that are not ready and peers that have been replaced.
        /// A repeated request id replays the stored result without running again, which is what
        /// makes client resends harmless. Commands are capped at 64 per window of at least one
        /// second. A command that ends without a status event is acknowledged "ok", and an
        /// exception becomes "storage".
        /// </summary>
        private static void Receive(
            [NotNull] ZNetPeer peer, [NotNull] string action, [NotNull] ZPackage package)
        {
            if (!AscensionPlugin.GuildsActive || package.Size() > 8192 || !peer.IsReady() ||
                !ReferenceEquals(ZNet.instance.GetPeer(peer.m_uid), peer)) return;
            Session actor = null;
            try
            {
                EnsureLoaded();
                ReconcileSessions();
                GuildCommand command = ReadCommand(action, package);
                // Ids of 0 or less are ignored without reply, and only routed heartbeat and health
                // packages carry 0.
                if (command.RequestId <= 0L) return;
                actor = ResolveSession(peer, command.Character);
                if (actor == null)
                {
                    peer.m_rpc.Invoke(AckRpc, command.RequestId, "unavailable");
                    AscensionPlugin.Warn("Guild identity unavailable for connected peer=" +
                        peer.m_uid + " action=" + action);
                    return;
                }
                if (actor.Results.TryGetValue(command.RequestId, out string previous))
                {
                    peer.m_rpc.Invoke(AckRpc, command.RequestId, previous);
                    return;
                }
                // The window restarts once a second or more has passed, so the 65th command within
                // it is refused.
                if ((DateTime.UtcNow - actor.CommandWindow).TotalSeconds >= 1d)
                {
                    actor.CommandWindow = DateTime.UtcNow;
                    actor.CommandCount = 0;
                }
                if (++actor.CommandCount > 64)
                {
                    peer.m_rpc.Invoke(AckRpc, command.RequestId, "unavailable");
                    return;
                }
                actor.RequestId = command.RequestId;
                MergeEdit(actor, command);
                Execute(actor, command);
                if (!actor.Results.ContainsKey(command.RequestId))
                    CompleteCommand(actor, "ok");
            }
            catch (Exception e)
            {
                AscensionPlugin.Warn("Rejected guild " + action + " from " + peer.m_uid + ": " +
                                     e.Message);
                if (actor != null && actor.RequestId > 0L) CompleteCommand(actor, "storage");
            }
            finally
            {
                // Cleared in every case so later events to this session travel as normal events
                // rather than as acknowledgements.
                if (actor != null) actor.RequestId = 0L;
            }
        }

        /// <summary>
        /// One view per member id, taken from the first online session when several share it.
        /// Private fields are included only for sessions seen within the last 12 seconds.
        /// </summary>
        [NotNull]
        private static Dictionary<string, GuildMemberView> OnlineViews()
        {
            return Sessions.Values.Where(Online).GroupBy(s => s.Member.Id)
                .ToDictionary(g => g.Key, g => View(g.First().Member, true));
        }

        /// <summary>
        /// Refreshes sessions and member bindings, pushes the public registry, then builds a
        /// personal snapshot for each online session. SendSnapshot skips any session whose text is
        /// unchanged, so calling this often costs only the serialization.
        /// </summary>
        private static void Publish()
        {
            SyncClock();
            ReconcileSessions();
            foreach (Session actor in Sessions.Values) Rebind(actor);
            Dictionary<string, GuildMemberView> online = OnlineViews();
            DateTime now = DateTime.UtcNow;
            PublishGuildEntries(online);
            foreach (Session actor in Sessions.Values.Where(Online).ToArray())
            {
                GuildSnapshot snapshot = Roster.State(actor.Member, online, now);
                snapshot.NearbyExperience = NearbyExperience(actor);
                string text = AscensionYaml.Writer.Serialize(snapshot);
                SendSnapshot(actor, text);
            }
        }

        private static void SendMembers([NotNull] Session actor, [NotNull] string guild)
        {
            GuildView view = Roster.PublicMembers(guild, OnlineViews());
            // An empty text tells the client no such guild exists; Apply ignores it.
            Deliver(actor, MembersRpc, view == null ? "" : AscensionYaml.Writer.Serialize(view));
        }

        private static void Deliver([NotNull] Session session, [NotNull] string kind,
            [NotNull] string text)
        {
            // The host's own session has no peer, so the text is applied locally instead of being
            // sent.
            if (session.Peer == null) { Apply(kind, text); return; }
            ZPackage package = new ZPackage();
            package.Write(text);
            session.Peer.m_rpc.Invoke(kind, package);
        }

        /// <summary>
        /// A status for the host also completes the window operation directly. A status raised
        /// while a request is being handled is turned into that request's acknowledgement.
        /// Everything else is packed in the layout ReadEvent expects, and for the host the same
        /// package is rewound and read locally.
        /// </summary>
        private static void Event([NotNull] Session session, [NotNull] string kind,
            [NotNull] string message, Vector3 position = default(Vector3),
            [NotNull] string reward = "")
        {
            if (kind == "status" && session.Peer == null)
                AscensionGuildWindow.OperationCompleted("", message);
            if (kind == "status" && session.RequestId > 0L)
            {
                CompleteCommand(session, message);
                return;
            }
            ZPackage package = new ZPackage();
            package.Write(kind);
            package.Write(message);
            package.Write(position);
            package.Write(reward);
            if (session.Peer == null)
            {
                package.SetPos(0);
                ReadEvent(package);
            }
            else session.Peer.m_rpc.Invoke(EventRpc, package);
        }

        private static string OperationRpc([NotNull] string action)
        {
            return "VAsc_Guild_" + action;
        }

        /// <summary>
        /// Does nothing unless the action is an edit and the actor has a guild. Each field whose
        /// bit is clear takes the stored value, so a client that sent only the colour keeps the
        /// stored name, description, icon and recruiting flag.
        /// </summary>
        private static void MergeEdit([NotNull] Session actor, [NotNull] GuildCommand command)
        {
            if (command.Action != "edit" || Roster.Own(actor.Member.Id) is not { } own) return;
            if ((command.Fields & 1) == 0) command.Name = own.Name;
            if ((command.Fields & 2) == 0) command.Description = own.Description;
            if ((command.Fields & 4) == 0) command.Icon = own.Icon;
            if ((command.Fields & 8) == 0) command.Color = own.Color;
            if ((command.Fields & 16) == 0) command.Flag = own.Recruiting;
        }

        /// <summary>
        /// The layout is version, request id, character, field mask and target, then the flagged
        /// strings in bit order. Flag, level, health, maximum and X, Y, Z follow, with the creation
        /// record last for create. Health commands and non-sharing heartbeats write zero
        /// coordinates, so no position leaves the client.
        /// </summary>
        [NotNull]
        private static ZPackage WriteCommand([NotNull] GuildCommand command)
        {
            ZPackage package = new ZPackage();
            package.Write(GuildCommandVersion);
            package.Write(command.RequestId);
            package.Write(command.Character);
            package.Write(command.Fields);
            package.Write(command.Target ?? "");
            if ((command.Fields & 1) != 0) package.Write(command.Name ?? "");
            if ((command.Fields & 2) != 0) package.Write(command.Description ?? "");
            if ((command.Fields & 4) != 0) package.Write(command.Icon ?? "");
            if ((command.Fields & 8) != 0) package.Write(command.Color ?? "");
            package.Write(command.Flag);
            package.Write(command.Level);
            package.Write(command.Health);
            package.Write(command.MaxHealth);
            bool omitPosition = command.Action == "health" ||
                                command.Action == "heartbeat" && !command.Flag;
            package.Write(omitPosition ? 0f : command.X);
            package.Write(omitPosition ? 0f : command.Y);
            package.Write(omitPosition ? 0f : command.Z);
            if (command.Action == "create")
                package.Write(AscensionYaml.Writer.Serialize(command.Creation));
            return package;
        }

        /// <summary>
        /// Mirrors WriteCommand field by field after rewinding the package. A mask outside 0..31 is
        /// rejected, as is a create without a complete record or a package with unread bytes.
        /// Target, name, description, icon and colour are limited to 128, 64, 400, 64 and 8
        /// characters, and any violation throws FormatException.
        /// </summary>
        [NotNull]
        private static GuildCommand ReadCommand(
            [NotNull] string action, [NotNull] ZPackage package)
        {
            package.SetPos(0);
            if (package.ReadInt() != GuildCommandVersion) throw new FormatException("Guild protocol mismatch");
            GuildCommand c = new GuildCommand
            {
                Action = action,
                RequestId = package.ReadLong(),
                Character = package.ReadLong(),
                Fields = package.ReadInt(),
                Target = package.ReadString()
            };
            if (c.Fields < 0 || c.Fields > 31) throw new FormatException("Invalid guild field mask");
            if ((c.Fields & 1) != 0) c.Name = package.ReadString();
            if ((c.Fields & 2) != 0) c.Description = package.ReadString();
            if ((c.Fields & 4) != 0) c.Icon = package.ReadString();
            if ((c.Fields & 8) != 0) c.Color = package.ReadString();
            c.Flag = package.ReadBool();
            c.Level = package.ReadInt();
            c.Health = package.ReadSingle();
            c.MaxHealth = package.ReadSingle();
            c.X = package.ReadSingle();
            c.Y = package.ReadSingle();
            c.Z = package.ReadSingle();
            if (action == "create")
            {
                c.Creation = AscensionYaml.Reader.Deserialize<GuildRecord>(package.ReadString());
                if (c.Creation == null || c.Creation.Name == null || c.Creation.Description == null ||
                    c.Creation.Icon == null || c.Creation.Color == null)
                    throw new FormatException("Missing guild creation record");
                // For create, the edit fields are taken from the record so the length checks below
                // also cover it.
                c.Name = c.Creation.Name;
                c.Description = c.Creation.Description;
                c.Icon = c.Creation.Icon;
                c.Color = c.Creation.Color;
                c.Flag = c.Creation.Recruiting;
            }
            if (package.GetPos() != package.Size() || c.Target.Length > 128 || c.Name.Length > 64 ||
                c.Description.Length > 400 || c.Icon.Length > 64 ||
                c.Color.Length > 8)
                throw new FormatException("Invalid guild operation payload");
            return c;
        }

        /// <summary>
        /// Stores one result per request id and sends it back; the same id asked again gets the
        /// first result. Only the newest 128 ids are remembered, dropped oldest first. The host has
        /// no peer and no request id, so nothing is sent for it.
        /// </summary>
        private static void CompleteCommand([NotNull] Session actor, [NotNull] string result)
        {
            if (actor.RequestId <= 0L || actor.Peer == null) return;
            if (actor.Results.TryGetValue(actor.RequestId, out string previous))
            {
                actor.Peer.m_rpc.Invoke(AckRpc, actor.RequestId, previous);
                return;
            }
            actor.Results[actor.RequestId] = result;
            actor.ResultOrder.Enqueue(actor.RequestId);
            while (actor.ResultOrder.Count > 128)
                actor.Results.Remove(actor.ResultOrder.Dequeue());
            actor.Peer.m_rpc.Invoke(AckRpc, actor.RequestId, result);
        }

        /// <summary>
        /// Acks from another RPC or for an unknown id are ignored. This covers the second reply to
        /// a resent command after the first reply already removed it. Refresh and members complete
        /// quietly without a toast.
        /// </summary>
        private static void ReceiveAck(ZRpc rpc, long id, string result)
        {
            if (!ZNet.instance || !ReferenceEquals(ZNet.instance.GetServerRPC(), rpc) ||
                !_pendingChanges.TryGetValue(id, out PendingChange command)) return;
            _pendingChanges.Remove(id);
            AscensionGuildWindow.OperationCompleted(command.Action, result);
            if (command.Action != "refresh" && command.Action != "members")
                AscensionGuildWindow.Toast(AscensionKit.L("$va_g_result_" + result),
                    result == "ok" || result == "invited");
        }

        /// <summary>
        /// On a server change, every pending command is reported unavailable and dropped. Otherwise
        /// each command is resent after 3 seconds without a reply. Attempts starts at 1, so sends
        /// happen at 0, 3, 6, 9 and 12 seconds, and at 15 seconds the count reaches 6 and the
        /// command times out.
        /// </summary>
        private static void TickRequests()
        {
            if (ZNet.instance.IsServer()) return;
            ZRpc server = ZNet.instance.GetServerRPC();
            if (!ReferenceEquals(server, _commandPeer))
            {
                foreach (PendingChange command in _pendingChanges.Values)
                    AscensionGuildWindow.OperationCompleted(command.Action, "unavailable");
                _pendingChanges.Clear();
                _commandPeer = server;
                return;
            }
            if (server == null) return;
            foreach (KeyValuePair<long, PendingChange> pair in _pendingChanges.ToArray())
            {
                PendingChange command = pair.Value;
                if ((DateTime.UtcNow - command.Sent).TotalSeconds < 3d) continue;
                if (++command.Attempts > 5)
                {
                    _pendingChanges.Remove(pair.Key);
                    AscensionGuildWindow.OperationCompleted(command.Action, "unavailable");
                    AscensionGuildWindow.Toast(AscensionKit.L("$va_g_result_unavailable"), false);
                    AscensionPlugin.Warn("Guild operation timed out: " + command.Action + " id=" +
                                         pair.Key);
                    continue;
                }
                command.Sent = DateTime.UtcNow;
                server.Invoke(OperationRpc(command.Action), new ZPackage(command.Data));
            }
        }

        /// <summary>
        /// Registers at most once per routed RPC instance. Chat is shown only when it comes from an
        /// online guildmate and holds 1 to 300 valid characters. Pings are shown only from
        /// guildmates and at valid positions.
        /// </summary>
        internal static void RegisterRouted()
        {
            if (ZRoutedRpc.instance == null || ReferenceEquals(_routed, ZRoutedRpc.instance)) return;
            _routed = ZRoutedRpc.instance;
            _routed.Register<ZPackage>(PositionRpc, ReceivePosition);
            _routed.Register<ZPackage>(HealthRpc, ReceiveHealth);
            _routed.Register<string>(ChatDelivery, (sender, message) =>
            {
                GuildMemberView member = RoutedMember(sender);
                if (member != null && GuildRoster.ValidText(message, 1, 300))
                    AscensionGuildChat.Receive(member.Name, message);
            });
            _routed.Register<Vector3>(PingDelivery, (sender, position) =>
            {
                GuildMemberView member = RoutedMember(sender);
                if (member != null && IsValidPosition(new GuildCommand
                {
                    X = position.x,
                    Y = position.y,
                    Z = position.z
                })) AscensionGuildHud.Ping(member.Id, member.Name, position);
            });
        }

        /// <summary>
        /// The routed sender is a user id. It is matched to a player with a character, that
        /// character's guild is confirmed through CharacterIndex to equal the local guild, and the
        /// matching online member view is returned. Non-members yield null, so their chat, pings
        /// and health are dropped.
        /// </summary>
        [CanBeNull]
        private static GuildMemberView RoutedMember(long sender)
        {
            if (!ZNet.instance || !AscensionPlugin.GuildsActive || Own == null) return null;
            ZNet.PlayerInfo player = ZNet.instance.GetPlayerList()
                .FirstOrDefault(p => p.m_characterID.UserID == sender && p.m_characterID != ZDOID.None);
            if (player.m_characterID == ZDOID.None ||
                ForCharacter(player.m_characterID)?.Id != Own.Id) return null;
            return Own.Members.FirstOrDefault(m => m.Online &&
                m.CharacterUser == player.m_characterID.UserID &&
                m.CharacterId == player.m_characterID.ID);
        }

        /// <summary>
        /// Heartbeat and health are sent with no request id or fields to the server, or handled in
        /// place on the host. They also go directly to every guildmate other than the server and
        /// this player. Chat and pings go to every listed guildmate, the local character included
        /// when it is indexed, so the sender also receives its own message.
        /// </summary>
        private static void SendRouted([NotNull] GuildCommand command)
        {
            RegisterRouted();
            if (_routed == null) return;
            if (command.Action == "heartbeat" || command.Action == "health")
            {
                command.RequestId = 0L;
                command.Fields = 0;
                ZPackage package = WriteCommand(command);
                string kind = command.Action == "health" ? HealthRpc : PositionRpc;
                // A client with no server peer gets 0 here and skips the server send, while still
                // updating guildmates.
                long authority = ZNet.instance.IsServer()
                    ? ZNet.GetUID()
                    : ZNet.instance.GetServerPeer()?.m_uid ?? 0L;
                if (ZNet.instance.IsServer())
                {
                    if (command.Action == "health") ReceiveHealth(authority, package);
                    else ReceivePosition(authority, package);
                }
                else if (authority != 0L)
                    _routed.InvokeRoutedRPC(authority, kind, package);
                if (Own == null) return;
                foreach (ZNet.PlayerInfo player in ZNet.instance.GetPlayerList())
                    if (player.m_characterID != ZDOID.None &&
                        player.m_characterID.UserID != authority &&
                        player.m_characterID.UserID != ZNet.GetUID() &&
                        ForCharacter(player.m_characterID)?.Id == Own.Id)
                        _routed.InvokeRoutedRPC(player.m_characterID.UserID, kind, package);
            }
            else if (command.Action == "chat")
            {
                if (Own == null || !GuildRoster.ValidText(
                        command.Description.Trim(), 1, 300)) return;
                foreach (ZNet.PlayerInfo player in ZNet.instance.GetPlayerList())
                    if (player.m_characterID != ZDOID.None &&
                        ForCharacter(player.m_characterID)?.Id == Own.Id)
                        _routed.InvokeRoutedRPC(player.m_characterID.UserID,
                            ChatDelivery, command.Description.Trim());
            }
            else if (command.Action == "ping")
            {
                if (Own == null || !IsValidPosition(command)) return;
                foreach (ZNet.PlayerInfo player in ZNet.instance.GetPlayerList())
                    if (player.m_characterID != ZDOID.None &&
                        ForCharacter(player.m_characterID)?.Id == Own.Id)
                        _routed.InvokeRoutedRPC(player.m_characterID.UserID, PingDelivery,
                            new Vector3(command.X, command.Y, command.Z));
            }
        }

        /// <summary>
        /// On a client, a guildmate's shared position is stored on its member view, and coordinates
        /// are zeroed when sharing is off or invalid. On the server the sender's session is
        /// resolved, and a heartbeat arriving less than a second after the last accepted one is
        /// dropped. Execute then updates Seen, level and position.
        /// </summary>
        private static void ReceivePosition(long sender, [NotNull] ZPackage package)
        {
            if (!ZNet.instance || !AscensionPlugin.GuildsActive || package.Size() > 8192) return;
            try
            {
                if (!ZNet.instance.IsServer())
                {
                    GuildMemberView member = RoutedMember(sender);
                    if (member == null) return;
                    GuildCommand command = ReadCommand("heartbeat", package);
                    member.Sharing = Own?.SharePosition == true && command.Flag && IsValidPosition(command);
                    member.X = member.Sharing ? command.X : 0f;
                    member.Y = member.Sharing ? command.Y : 0f;
                    member.Z = member.Sharing ? command.Z : 0f;
                    return;
                }
                ZNetPeer peer = sender == ZNet.GetUID() ? null : ZNet.instance.GetPeer(sender);
                if (sender != ZNet.GetUID() && (peer == null || !peer.IsReady())) return;
                GuildCommand remote = ReadCommand("heartbeat", package);
                EnsureLoaded();
                Session actor = ResolveSession(peer, remote.Character);
                if (actor == null || (DateTime.UtcNow - actor.Seen).TotalSeconds < 1d) return;
                Execute(actor, remote);
            }
            catch (Exception e)
            {
                AscensionPlugin.Warn("Rejected guild position from " + sender + ": " + e.Message);
            }
        }

        /// <summary>
        /// The player id of the local character, or 0 with no player; the server treats 0 as
        /// unknown.
        /// </summary>
        private static long LocalCharacter =>
            Player.m_localPlayer ? Player.m_localPlayer.GetPlayerID() : 0L;

        /// <summary>
        /// The host uses its local platform user id. A peer's id is rebuilt from its socket host
        /// name for the Steamworks and PlayFab backends. Any other backend gives "", which
        /// ResolveSession refuses.
        /// </summary>
        [CanBeNull]
        private static string Account([CanBeNull] ZNetPeer peer)
        {
            if (peer == null) return Splatform.PlatformManager.DistributionPlatform?.LocalUser.PlatformUserID.ToString() ?? "";
            string host = peer.m_socket.GetHostName();
            if (ZNet.m_onlineBackend == OnlineBackendType.Steamworks)
                return new Splatform.PlatformUserID(ZNet.instance.m_steamPlatform, host).ToString();
            if (ZNet.m_onlineBackend == OnlineBackendType.PlayFab)
                return new Splatform.PlatformUserID(host).ToString();
            return "";
        }

        /// <summary>
        /// The replicated id wins, then the id already known for the session, then the supplied id.
        /// A nonzero supplied id that disagrees yields 0, which refuses the request. For example,
        /// supplied 5 with replicated 7 gives 0, and supplied 0 with replicated 7 gives 7.
        /// </summary>
        private static long ResolveCharacterId(long supplied, long replicated, long connected)
        {
            if (replicated != 0L)
                return supplied != 0L && supplied != replicated ? 0L : replicated;
            if (connected != 0L)
                return supplied != 0L && supplied != connected ? 0L : connected;
            return supplied;
        }

        /// <summary>
        /// Finds or creates the session for a peer, or for the host when peer is null, and returns
        /// null for unready or replaced peers and for unknown accounts. The identity key is
        /// "account:id". A new key, such as after a character switch, starts a fresh session and
        /// with it fresh result and snapshot caches. The member comes from the roster when known,
        /// otherwise a placeholder is kept.
        /// </summary>
        [CanBeNull]
        private static Session ResolveSession(ZNetPeer peer, long supplied = 0L)
        {
            if (peer != null && (!peer.IsReady() || !ReferenceEquals(ZNet.instance.GetPeer(peer.m_uid), peer)))
                return null;
            if (peer == null && !Player.m_localPlayer) return null;
            long uid = peer?.m_uid ?? 0L;
            ZDOID character = peer?.m_characterID ?? Player.m_localPlayer.GetZDOID();
            string account = Account(peer);
            if (string.IsNullOrEmpty(account) || account == "None") return null;
            Sessions.TryGetValue(uid, out Session actor);
            // A peer's character id is read from the player's replicated ZDO, and the host reads
            // its own player id.
            long replicated = peer != null ? ZDOMan.instance?.GetZDO(character)?.GetLong(ZDOVars.s_playerID, 0L) ?? 0L : LocalCharacter;
            long known = actor != null && actor.Member.Account == account ? actor.Member.Character : 0L;
            long id = ResolveCharacterId(supplied, replicated, known);
            if (id == 0L) return null;
            string host = account + ":" + id;
            Sessions[uid] = actor = actor != null && actor.Host == host
                ? actor
                : new Session { Host = host };
            actor.Peer = peer;
            actor.Character = character;
            actor.Member = Roster.Known(account, id) ?? (
                actor.Member.Account == account && actor.Member.Character == id
                    ? actor.Member
                    : new GuildMember
                    {
                        Account = account,
                        Character = id
                    });
            // The display name is refreshed on every call, so a renamed character shows its
            // current name.
            actor.Member.Name = Clean(peer?.m_playerName ?? Player.m_localPlayer.GetPlayerName(), 64);
            return actor;
        }

        /// <summary>
        /// Records the last-online time and saves it. A save failure is only logged, and the
        /// session is removed either way.
        /// </summary>
        internal static void Disconnected([NotNull] ZNetPeer peer)
        {
            if (!ZNet.instance || !ZNet.instance.IsServer() || !_loaded ||
                !Sessions.TryGetValue(peer.m_uid, out Session actor)) return;
            GuildMember member = Roster.Known(actor.Member.Account, actor.Member.Character);
            if (member != null)
            {
                member.LastOnline = DateTime.UtcNow;
                try { Save(); }
                catch (Exception e) { AscensionPlugin.Warn("Could not save guild last-online time: " + e.Message); }
            }
            Sessions.Remove(peer.m_uid);
        }

        /// <summary>
        /// Points the session at the roster's own member object, so rank and level changes are
        /// shared. A member unknown to the roster keeps its placeholder.
        /// </summary>
        private static void Rebind([NotNull] Session session)
        {
            if (Roster.Known(session.Member.Account, session.Member.Character) is { } member)
                session.Member = member;
        }

        /// <summary>
        /// A peer session counts as online only while its peer is ready, still registered for its
        /// uid and still on the recorded character. The host's session needs the local player on
        /// that character.
        /// </summary>
        private static bool Online([NotNull] Session s)
        {
            if (s.Peer != null)
                return s.Peer.IsReady() && ReferenceEquals(ZNet.instance.GetPeer(s.Peer.m_uid), s.Peer) &&
                       s.Peer.m_characterID == s.Character;
            return Player.m_localPlayer && Player.m_localPlayer.GetZDOID() == s.Character;
        }

        /// <summary>
        /// Drops sessions that went offline, then resolves every ready peer and the host. No
        /// supplied id is passed here, so identity rests on the replicated or already-known
        /// character.
        /// </summary>
        private static void ReconcileSessions()
        {
            foreach (long uid in Sessions.Keys.ToArray())
                if (!Online(Sessions[uid])) Sessions.Remove(uid);
            foreach (ZNetPeer peer in ZNet.instance.GetPeers())
                if (peer.IsReady()) ResolveSession(peer);
            if (Player.m_localPlayer) ResolveSession(null);
        }

        internal static void PrepareExperience()
        {
            if (!ZNet.instance || !ZNet.instance.IsServer() || !AscensionPlugin.GuildsActive) return;
            EnsureLoaded();
            ReconcileSessions();
        }

        /// <summary>
        /// Online sessions whose member id belongs to the guild. Several sessions sharing an id all
        /// appear.
        /// </summary>
        [NotNull]
        private static IEnumerable<Session> Members([NotNull] GuildRecord guild)
        {
            return Sessions.Values.Where(s => Online(s) &&
                guild.Members.Any(m => m.Id == s.Member.Id));
        }

        /// <summary>
        /// Online is true for any online session. Health, death, sharing and coordinates are filled
        /// only when private data is requested and the session was seen within 12 seconds;
        /// otherwise they are zero.
        /// </summary>
        [NotNull]
        private static GuildMemberView View([NotNull] GuildMember member, bool privateData)
        {
            Session actor = Sessions.Values.FirstOrDefault(s => s.Member.Id == member.Id && Online(s));
            bool online = actor != null && (DateTime.UtcNow - actor.Seen).TotalSeconds < 12d;
            privateData &= online;
            return new GuildMemberView
            {
                Id = member.Id,
                Name = member.Name,
                Rank = member.Rank,
                Level = member.Level,
                Online = actor != null,
                Health = privateData ? actor?.Health ?? 0f : 0f,
                MaxHealth = privateData ? actor?.MaxHealth ?? 0f : 0f,
                Dead = privateData && (actor?.Dead ?? false),
                Sharing = privateData && (actor?.Sharing ?? false),
                X = privateData ? actor?.Position.x ?? 0f : 0f,
                Y = privateData ? actor?.Position.y ?? 0f : 0f,
                Z = privateData ? actor?.Position.z ?? 0f : 0f,
                CharacterUser = actor?.Character.UserID ?? 0L,
                CharacterId = actor?.Character.ID ?? 0
            };
        }

        /// <summary>
        /// The host's session is applied directly. A client gets the revision followed by the text.
        /// Unchanged unacknowledged text is resent after 4 seconds, and new text takes a new
        /// revision, so an older acknowledgement no longer matches.
        /// </summary>
        private static void SendSnapshot([NotNull] Session actor, [NotNull] string text)
        {
            if (actor.LastSnapshot == text) return;
            if (actor.Peer == null) { if (Apply(StateRpc, text)) actor.LastSnapshot = text; return; }
            if (actor.PendingSnapshot == text &&
                (DateTime.UtcNow - actor.SnapshotSent).TotalSeconds < 4d) return;
            if (actor.PendingSnapshot != text)
            {
                actor.SnapshotRevision++;
                actor.PendingSnapshot = text;
            }
            ZPackage package = new ZPackage();
            package.Write(actor.SnapshotRevision);
            package.Write(text);
            actor.SnapshotSent = DateTime.UtcNow;
            actor.Peer.m_rpc.Invoke(StateRpc, package);
        }

        /// <summary>
        /// Must run before any publish, since both PublishGuildEntries and OnGuildEntriesChanged do
        /// nothing while the value is unset.
        /// </summary>
        internal static void ConfigureSync([NotNull] ConfigSync sync)
        {
            _guildEntries = new CustomSyncedValue<Dictionary<string, string>>(
                sync, "GuildEntries", new Dictionary<string, string>());
            _guildEntries.ValueChanged += OnGuildEntriesChanged;
        }

        /// <summary>
        /// Keys starting with "$" hold presence and quest targets, not guilds. Each guild's Id must
        /// equal its key. A single bad entry throws, so the whole registry is rejected.
        /// </summary>
        [NotNull]
        private static GuildDatabase ReadRegistry(
            [NotNull] Dictionary<string, string> entries)
        {
            GuildDatabase result = new GuildDatabase();
            foreach (KeyValuePair<string, string> pair in entries)
            {
                if (pair.Key.StartsWith("$", StringComparison.Ordinal)) continue;
                GuildRecord guild = AscensionYaml.Reader.Deserialize<GuildRecord>(pair.Value);
                if (guild == null || guild.Id != pair.Key)
                    throw new FormatException("Invalid guild entry " + pair.Key);
                result.Guilds.Add(guild);
            }
            GuildRoster.Validate(result);
            return result;
        }

        /// <summary>
        /// Parses and builds everything into locals first and commits only after every part
        /// succeeds; on failure the previous state stays. The server keeps its authoritative
        /// Roster.Data, while a client replaces its copy. Member lists are copied in after
        /// RebuildCatalog has cleared the cache.
        /// </summary>
        private static void OnGuildEntriesChanged()
        {
            if (_guildEntries == null) return;
            try
            {
                GuildDatabase next = ReadRegistry(_guildEntries.Value);
                Dictionary<string, GuildMemberView> online = _guildEntries.Value.TryGetValue(
                    "$online", out string onlineText)
                    ? AscensionYaml.Reader.Deserialize<Dictionary<string, GuildMemberView>>(onlineText)
                    : new Dictionary<string, GuildMemberView>();
                List<string> targets = _guildEntries.Value.TryGetValue(
                    "$targets", out string targetText)
                    ? AscensionYaml.Reader.Deserialize<List<string>>(targetText)
                    : new List<string>();
                if (online == null || targets == null)
                    throw new FormatException("Invalid guild presence");
                GuildRoster roster = new GuildRoster { Data = next };
                List<GuildSummary> summaries = new List<GuildSummary>();
                Dictionary<string, GuildView> members = new Dictionary<string, GuildView>();
                foreach (GuildRecord guild in next.Guilds)
                {
                    summaries.Add(roster.Summary(guild, online));
                    GuildView view = roster.PublicMembers(guild.Id, online);
                    if (view != null) members[guild.Id] = view;
                }
                if (!ZNet.instance || !ZNet.instance.IsServer()) Roster.Data = next;
                _onlineMembers = online;
                RebuildCatalog(summaries, targets);
                foreach (KeyValuePair<string, GuildView> pair in members)
                    MemberCache[pair.Key] = pair.Value;
                RefreshMembership();
            }
            catch (Exception e)
            {
                AscensionPlugin.Warn("Guild registry rejected, previous state retained: " + e.Message);
            }
        }

        /// <summary>
        /// Builds the local player's snapshot from the synced registry without waiting for the
        /// server. Private health and position from the last server snapshot are laid over presence
        /// entries, but only for the same character. Invitation and player list are kept, and
        /// quests and nearby experience carry over only while the guild is unchanged.
        /// </summary>
        private static void RefreshMembership()
        {
            if (!Player.m_localPlayer || !ZNet.instance) return;
            string account = Account(null);
            GuildMember member = Roster.Known(account, LocalCharacter);
            Dictionary<string, GuildMemberView> online =
                new Dictionary<string, GuildMemberView>(_onlineMembers);
            if (Snapshot.Own is { } localGuild)
                foreach (GuildMemberView privateMember in localGuild.Members)
                    if (online.TryGetValue(privateMember.Id, out GuildMemberView publicMember) &&
                        publicMember.CharacterUser == privateMember.CharacterUser &&
                        publicMember.CharacterId == privateMember.CharacterId)
                    {
                        publicMember.Health = privateMember.Health;
                        publicMember.MaxHealth = privateMember.MaxHealth;
                        publicMember.Dead = privateMember.Dead;
                        publicMember.Sharing = privateMember.Sharing;
                        publicMember.X = privateMember.X;
                        publicMember.Y = privateMember.Y;
                        publicMember.Z = privateMember.Z;
                    }
            GuildSnapshot snapshot = member == null
                ? new GuildSnapshot()
                : Roster.State(member, online, DateTime.UtcNow);
            snapshot.Invitation = Snapshot.Invitation;
            snapshot.Players = Snapshot.Players;
            if (snapshot.Guild == Snapshot.Guild)
            {
                snapshot.Quests = Snapshot.Quests;
                snapshot.NearbyExperience = Snapshot.NearbyExperience;
            }
            SetSnapshot(snapshot);
        }

        /// <summary>
        /// Presence is stripped to id, name, level and character, so health and positions never
        /// enter the public registry. Quest targets appear only while quests are enabled, made
        /// distinct without regard to case and sorted. The value is reassigned only when some entry
        /// differs from the last published set.
        /// </summary>
        private static void PublishGuildEntries(
            [NotNull] Dictionary<string, GuildMemberView> online)
        {
            if (_guildEntries == null) return;
            Dictionary<string, string> next = Roster.Data.Guilds.ToDictionary(
                g => g.Id, g => AscensionYaml.Writer.Serialize(g));
            Dictionary<string, GuildMemberView> presence = online.ToDictionary(
                p => p.Key, p => new GuildMemberView
                {
                    Id = p.Value.Id,
                    Name = p.Value.Name,
                    Level = p.Value.Level,
                    Online = true,
                    CharacterUser = p.Value.CharacterUser,
                    CharacterId = p.Value.CharacterId
                });
            next["$online"] = AscensionYaml.Writer.Serialize(presence);
            List<string> targets = Roster.QuestsEnabled
                ? Roster.Quests.Values.SelectMany(q => q.Targets.Keys).Distinct(
                    StringComparer.OrdinalIgnoreCase).OrderBy(t => t).ToList()
                : new List<string>();
            next["$targets"] = AscensionYaml.Writer.Serialize(targets);
            if (next.Count == _published.Count && next.All(
                    e => _published.TryGetValue(e.Key, out string old) && old == e.Value)) return;
            _guildEntries.Value = new Dictionary<string, string>(next);
            _published = next;
        }

        /// <summary>
        /// Loads once per world uid, and Reset first wipes every cached state. The folder is named
        /// after the cleaned world name, or the uid when the name is blank. Skipped files are
        /// logged and left on disk. IO or permission errors mark storage faulted, and the watcher
        /// starts only without one. Quests load in every case.
        /// </summary>
        private static void EnsureLoaded()
        {
            long world = ZNet.instance.GetWorldUID();
            if (_loaded && _world == world) return;
            Reset();
            _loaded = true;
            _world = world;
            string worldName = ZNet.instance.GetWorldName();
            _folder = Path.Combine(AscensionPlugin.GuildDirectory,
                string.IsNullOrWhiteSpace(worldName) ? world.ToString(CultureInfo.InvariantCulture) : GuildFiles.Clean(worldName));
            try
            {
                Directory.CreateDirectory(_folder);
                List<string> skipped = new List<string>();
                Roster.Data = GuildFiles.Load(_folder, AscensionYaml.Reader,
                    Written, skipped);
                foreach (string warning in skipped)
                    AscensionPlugin.Warn("Guild file ignored, original preserved: " + warning);
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                _fault = true;
                AscensionPlugin.Warn("Guild folder is unavailable. Guild changes are disabled. " + e.Message);
            }
            if (!_fault)
            {
                try { WatchGuildFiles(); }
                catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
                { AscensionPlugin.Warn("Guild file watcher unavailable: " + e.Message); }
            }
            LoadQuests();
        }

        /// <summary>
        /// Validates before writing anything. A thrown write marks storage faulted when the folder
        /// needs recovery and rethrows. Per-file failures are logged and then raised as one
        /// IOException, so Execute rolls the change back.
        /// </summary>
        private static void Save()
        {
            if (_fault) throw new IOException("Guild storage is unavailable.");
            GuildRoster.Validate(Roster.Data);
            List<string> failures = new List<string>();
            try
            {
                GuildFiles.Write(_folder, Roster.Data, AscensionYaml.Writer, Written, failures);
            }
            catch
            {
                if (GuildFiles.NeedsRecovery(_folder)) _fault = true;
                throw;
            }
            foreach (string failure in failures) AscensionPlugin.Warn("Could not save guild file " + failure);
            if (failures.Count > 0) throw new IOException("Some guild files could not be saved.");
        }

        /// <summary>
        /// The server saves once more unless storage is faulted, then clears everything for the
        /// next world.
        /// </summary>
        internal static void Shutdown()
        {
            if (_loaded && ZNet.instance && ZNet.instance.IsServer() && !_fault)
                try { Save(); }
                catch (Exception e) { AscensionPlugin.Warn("Could not save guilds: " + e.Message); }
            Reset();
        }

        /// <summary>
        /// Also clears client views, pending commands and quest state, and closes the guild window
        /// and HUD, so it covers both the server and the client side.
        /// </summary>
        private static void Reset()
        {
            _loaded = false;
            _fault = false;
            _world = 0;
            _guildWatcher?.Dispose();
            _guildWatcher = null;
            _filesChanged = 0L;
            _fileAttempts = 0;
            _healthCharacter = ZDOID.None;
            _healthGuild = "";
            _sentHealth = _sentMaxHealth = -1f;
            _published.Clear();
            _onlineMembers.Clear();
            _pendingChanges.Clear();
            _commandPeer = null;
            StopQuests();
            Sessions.Clear();
            Roster.Data = new GuildDatabase();
            Roster.Invitations.Clear();
            Written.Clear();
            QuestTargets.Clear();
            _audioSnapshot = null;
            Snapshot = new GuildSnapshot();
            PresentationRevision++;
            Catalog.Clear();
            MemberCache.Clear();
            CharacterIndex.Clear();
            AscensionGuildWindow.Close();
            AscensionGuildHud.Dispose();
        }

        /// <summary>
        /// Every event, Error included, only stamps the time. A watcher error therefore still leads
        /// to a full check in PollGuildFiles.
        /// </summary>
        private static void WatchGuildFiles()
        {
            _guildWatcher?.Dispose();
            _guildWatcher = new FileSystemWatcher(_folder, "*.yml")
            {
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite
            };
            _guildWatcher.Changed += (_, _) => GuildFilesChanged();
            _guildWatcher.Created += (_, _) => GuildFilesChanged();
            _guildWatcher.Deleted += (_, _) => GuildFilesChanged();
            _guildWatcher.Renamed += (_, _) => GuildFilesChanged();
            _guildWatcher.Error += (_, _) => GuildFilesChanged();
            _guildWatcher.EnableRaisingEvents = true;
        }

        private static void GuildFilesChanged()
        {
            Interlocked.Exchange(ref _filesChanged, DateTime.UtcNow.Ticks);
        }

        /// <summary>
        /// Waits until one second (10,000,000 ticks) has passed since the last event.
        /// CompareExchange claims the stamp only if no newer event arrived meanwhile. Files that
        /// match Written exactly are ignored. Otherwise all files are loaded anew, and any skipped
        /// file rejects the whole reload. Content equal to the current data only refreshes Written;
        /// anything else swaps the data in, forces fresh snapshots and publishes.
        /// </summary>
        private static void PollGuildFiles()
        {
            long changed = Interlocked.Read(ref _filesChanged);
            if (changed == 0L || DateTime.UtcNow.Ticks - changed < 10000000L || _fault) return;
            if (Interlocked.CompareExchange(ref _filesChanged, 0L, changed) != changed) return;
            try
            {
                string[] paths = Directory.GetFiles(_folder, "*.yml");
                if (paths.Length == Written.Count && paths.All(path => Written.Values.Any(file =>
                        file.Name == Path.GetFileName(path) && file.Text == File.ReadAllText(path))))
                    return;
                Dictionary<string, GuildFile> nextWritten = new Dictionary<string, GuildFile>();
                List<string> skipped = new List<string>();
                GuildDatabase next = GuildFiles.Load(
                    _folder, AscensionYaml.Reader, nextWritten, skipped);
                if (skipped.Count > 0) throw new IOException(string.Join("; ", skipped));
                GuildRoster.Validate(next);
                bool unchanged = AscensionYaml.Writer.Serialize(next) ==
                                 AscensionYaml.Writer.Serialize(Roster.Data);
                Written.Clear();
                foreach (KeyValuePair<string, GuildFile> pair in nextWritten)
                    Written.Add(pair.Key, pair.Value);
                _fileAttempts = 0;
                if (unchanged) return;
                Roster.Data = next;
                foreach (Session actor in Sessions.Values)
                {
                    Rebind(actor);
                    actor.LastSnapshot = "";
                    actor.PendingSnapshot = "";
                }
                Publish();
                AscensionPlugin.Note("Guild files reloaded from " + _folder);
            }
            catch (Exception e)
            {
                AscensionPlugin.Warn("External guild edit rejected; current state retained: " +
                                     e.Message);
                // Restamps for another attempt, so after a rejected edit there are at most three
                // tries before the state stays as it was.
                if (++_fileAttempts < 3) GuildFilesChanged();
            }
        }

        /// <summary>
        /// The change revision is captured before reading. A change arriving during the read
        /// discards the result, and TickQuests reloads later. A failed read is retried after 2
        /// seconds, up to three attempts. A successful read applies the catalog, marks a save when
        /// it changed progress, enables quests and publishes.
        /// </summary>
        private static void LoadQuests()
        {
            WatchQuests();
            long revision = _questChanges.Revision;
            _questReadAttempts++;
            _questReadRetryAt = DateTime.MaxValue;
            List<string> warnings = new List<string>();
            bool loaded = GuildQuestFiles.TryRead(
                AscensionPlugin.QuestDirectory, out Dictionary<string, GuildQuestDefinition> definitions,
                warnings);
            if (revision != _questChanges.Revision) return;
            if (!loaded)
            {
                foreach (string warning in warnings)
                    AscensionPlugin.Warn("Guild quest catalog rejected; previous definitions and progress retained: " +
                                         warning);
                if (_questReadAttempts < 3)
                    _questReadRetryAt = DateTime.UtcNow.AddSeconds(2d);
                return;
            }
            SyncClock();
            if (Roster.ApplyQuestCatalog(definitions)) _questSave.Mark();
            _questsReady = true;
            _questReadAttempts = 0;
            Roster.QuestsEnabled = AscensionPlugin.QuestsEnabled.Value;
            if (!_fault) SaveQuests();
            Publish();
        }

        /// <summary>
        /// Created once. When it cannot start, quests still load but later file edits need a reload
        /// to take effect.
        /// </summary>
        private static void WatchQuests()
        {
            if (_questWatcher != null) return;
            try
            {
                _questWatcher = new FileSystemWatcher(AscensionPlugin.QuestDirectory, "*.yml")
                {
                    NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite
                };
                _questWatcher.Changed += (_, _) => _questChanges.Changed(DateTime.UtcNow);
                _questWatcher.Created += (_, _) => _questChanges.Changed(DateTime.UtcNow);
                _questWatcher.Deleted += (_, _) => _questChanges.Changed(DateTime.UtcNow);
                _questWatcher.Renamed += (_, _) => _questChanges.Changed(DateTime.UtcNow);
                _questWatcher.Error += (_, _) => _questChanges.Changed(DateTime.UtcNow);
                _questWatcher.EnableRaisingEvents = true;
            }
            catch (Exception e)
            {
                _questWatcher?.Dispose();
                _questWatcher = null;
                AscensionPlugin.Warn("Automatic guild quest reload unavailable: " + e.Message);
            }
        }

        private static void StopQuests()
        {
            _questWatcher?.Dispose();
            _questWatcher = null;
            _questChanges = new QuestFileChanges();
            _questSave = new PendingQuestSave();
            _questsReady = false;
            _questReadAttempts = 0;
            _questReadRetryAt = DateTime.MaxValue;
            _nextPrune = DateTime.MinValue;
            Roster.Quests.Clear();
            Roster.QuestsEnabled = false;
        }

        internal static void SyncClock()
        {
            if (!ZNet.instance) return;
            Roster.WorldTime = ZNet.instance.GetTimeSeconds();
            // The day length is never under 60 seconds, and 1800 is used while no environment
            // manager exists.
            Roster.DayLength = EnvMan.instance
                ? Math.Max(60L, EnvMan.instance.m_dayLengthSec)
                : 1800L;
        }

        /// <summary>
        /// A finished quest file change restarts the attempt count and reloads. A scheduled retry
        /// runs only while no change is pending. Stale quest data is pruned every 60 seconds.
        /// SaveQuests runs each tick, and PendingQuestSave decides whether anything is written.
        /// </summary>
        private static void TickQuests()
        {
            DateTime now = DateTime.UtcNow;
            if (_questChanges.TryBegin(now))
            {
                _questReadAttempts = 0;
                LoadQuests();
            }
            else if (!_questChanges.Pending && now >= _questReadRetryAt) LoadQuests();
            Roster.QuestsEnabled = _questsReady && AscensionPlugin.QuestsEnabled.Value;
            Roster.QuestLimit = AscensionPlugin.QuestsActiveLimit.Value;
            if (_questsReady && now >= _nextPrune)
            {
                _nextPrune = now.AddSeconds(60d);
                SyncClock();
                if (Roster.Prune()) _questSave.Mark();
            }
            if (!_fault) SaveQuests();
        }

        private static void SaveQuests()
        {
            // A failed save only logs, and the save stays pending for the next tick.
            try { _questSave.TrySave(DateTime.UtcNow, Save); }
            catch (Exception e)
            {
                AscensionPlugin.Warn("Could not save guild quests; save remains pending: " + e.Message);
            }
        }

        /// <summary>
        /// Ignored unless quests are ready and enabled, storage is usable and some guild holds a
        /// quest. The host's uid maps to session 0. Progress alone only marks a save for
        /// TickQuests. When Progress returns guild and quest pairs, quests are saved at once and
        /// each online member of those guilds gets a quest event with its points, followed by a
        /// publish.
        /// </summary>
        internal static void QuestEvent(
            long recipient, string category, string prefab, string eventId)
        {
            if (!_questsReady || !AscensionPlugin.GuildsActive || !ZNet.instance ||
                !ZNet.instance.IsServer() || !_loaded || _fault ||
                !AscensionPlugin.QuestsEnabled.Value || Roster.Quests.Count == 0) return;
            if (!Roster.Data.Guilds.Any(g => g.Quests.Count > 0)) return;
            long uid = recipient == ZNet.GetUID() ? 0 : recipient;
            if (!Sessions.TryGetValue(uid, out Session actor) || !Online(actor)) return;
            Rebind(actor);
            SyncClock();
            List<(GuildRecord Guild, GuildQuestDefinition Definition)> completed =
                Roster.Progress(actor.Member.Id, category, prefab, eventId, out bool changed);
            if (!changed) return;
            _questSave.Mark();
            if (completed.Count == 0) return;
            SaveQuests();
            foreach ((GuildRecord guild, GuildQuestDefinition definition) in completed)
                foreach (Session member in Members(guild))
                    Event(member, "quest", definition.Name, default(Vector3),
                        definition.Points.ToString(CultureInfo.InvariantCulture));
            Publish();
        }

        /// <summary>
        /// Holds the exact encoded bytes so a resend is identical, including its request id.
        /// </summary>
        private sealed class PendingChange
        {
            internal DateTime Sent;
            internal string Action = "";
            internal byte[] Data = Array.Empty<byte>();
            /// <summary>
            /// Counts the first send, which is why TickRequests gives up once the count passes 5.
            /// </summary>
            internal int Attempts = 1;
        }

        /// <summary>
        /// Server-side state for one playing character, keyed in Sessions by connection uid, with 0
        /// for the host.
        /// </summary>
        private sealed class Session
        {
            [CanBeNull]
            internal ZNetPeer Peer;
            internal ZDOID Character;
            /// <summary>
            /// Set only when a heartbeat is accepted. View treats a session as live for 12 seconds
            /// after it, and ReceivePosition throttles on it.
            /// </summary>
            internal DateTime Seen;
            internal bool Sharing;
            internal bool Dead;
            internal Vector3 Position;
            internal float Health;
            internal float MaxHealth;
            /// <summary>
            /// Moves with each new snapshot text, and only an acknowledgement of the current
            /// revision confirms delivery.
            /// </summary>
            internal long SnapshotRevision;
            internal DateTime SnapshotSent;
            /// <summary>
            /// Nonzero only while Receive is handling a request, which is what turns a status Event
            /// into an acknowledgement.
            /// </summary>
            internal long RequestId;
            internal DateTime CommandWindow;
            internal int CommandCount;
            internal GuildMember Member = new GuildMember();
            /// <summary>
            /// LastSnapshot is the text the client confirmed, and PendingSnapshot the text still
            /// awaiting confirmation.
            /// </summary>
            internal string LastSnapshot = "";
            internal string PendingSnapshot = "";
            /// <summary>
            /// The "account:character" identity. A different value makes ResolveSession start a
            /// fresh session.
            /// </summary>
            internal string Host = "";
            /// <summary>
            /// Results of recent request ids for replaying duplicates. ResultOrder keeps their
            /// arrival order so the oldest beyond 128 are dropped.
            /// </summary>
            internal readonly Dictionary<long, string> Results = new Dictionary<long, string>();
            internal readonly Queue<long> ResultOrder = new Queue<long>();
        }
    }
}
