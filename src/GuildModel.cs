/*
 * The guild data the server keeps on disk (GuildDatabase, GuildRecord, GuildMember), the commands
 * clients send (GuildCommand), the pending invitations, and the views sent back to clients: the
 * private snapshot (GuildSnapshot with its GuildView, GuildMemberView and GuildQuestView lists)
 * and the public registry entries (GuildSummary). The stored and sent types are read and written
 * with AscensionYaml, so they keep public parameterless constructors and public settable
 * properties, and every string and collection starts non-null.
 */
using System;
using System.Collections.Generic;

namespace VikingsAscension;

/// <summary>
/// Lower values are higher ranks: GuildRoster.Officer is any rank above Veteran, promotion
/// decrements and demotion increments the value.
/// </summary>
internal enum GuildRank { Leader, CoLeader, Officer, Veteran, Member, Initiate }

/// <summary>
/// One guild file's content: a version (GuildRoster.Validate accepts only 1) and the guilds.
/// </summary>
internal class GuildDatabase
{
    public int Version { get; set; } = 1;
    public List<GuildRecord> Guilds { get; set; } = new List<GuildRecord>();
}

internal class GuildRecord
{
    /// <summary>
    /// A fresh Guid in "N" form unless a creation record fixes it.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = "";
    public string Description { get; set; } = "";
    public string Icon { get; set; } = "";
    /// <summary>
    /// Six hex digits without '#'.
    /// </summary>
    public string Color { get; set; } = "";
    public bool Recruiting { get; set; }
    public int Points { get; set; }
    public bool ShareXp { get; set; }
    public bool SharePosition { get; set; }
    public bool ShowHud { get; set; }
    public List<GuildMember> Members { get; set; } = new List<GuildMember>();
    public List<GuildMember> Applications { get; set; } = new List<GuildMember>();
    public List<QuestState> Quests { get; set; } = new List<QuestState>();
    /// <summary>
    /// Quest id to the world time its cooldown ends.
    /// </summary>
    public Dictionary<string, double> Cooldowns { get; set; } = new Dictionary<string, double>();
}

internal class GuildMember
{
    /// <summary>
    /// A fresh Guid in "N" form, so every placeholder member of an unknown player has its own id.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Account { get; set; } = "";
    public long Character { get; set; }
    public string Name { get; set; } = "";
    public GuildRank Rank { get; set; } = GuildRank.Member;
    public int Level { get; set; } = 1;
    /// <summary>
    /// UTC time the member last disconnected.
    /// </summary>
    public DateTime LastOnline { get; set; }
}

/// <summary>
/// Kept in memory only, keyed by the invited member id.
/// </summary>
internal class GuildInvitation
{
    public string Guild { get; set; } = "";
    public DateTime Expires { get; set; }
}

internal class GuildCommand
{
    public string Action { get; set; } = "";
    /// <summary>
    /// The sender's player id; the server checks it against the replicated one.
    /// </summary>
    public long Character { get; set; }
    /// <summary>
    /// Edit mask of the fields sent: 1 name, 2 description, 4 icon, 8 colour, 16 recruiting.
    /// </summary>
    public int Fields { get; set; }
    public string Target { get; set; } = "";
    public string Name { get; set; } = "";
    public string Description { get; set; } = "";
    public string Icon { get; set; } = "";
    public string Color { get; set; } = "";
    public bool Flag { get; set; }
    public int Level { get; set; }
    public float Health { get; set; }
    public float MaxHealth { get; set; }
    public float X { get; set; }
    public float Y { get; set; }
    public float Z { get; set; }
    public long RequestId { get; set; }
    /// <summary>
    /// Optional record for "create" that fixes the new guild's id.
    /// </summary>
    public GuildRecord Creation { get; set; }
}

internal class GuildMemberView
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public GuildRank Rank { get; set; } = GuildRank.Member;
    public int Level { get; set; }
    public bool Online { get; set; }
    public float Health { get; set; }
    public float MaxHealth { get; set; }
    public bool Dead { get; set; }
    public bool Sharing { get; set; }
    public float X { get; set; }
    public float Y { get; set; }
    public float Z { get; set; }
    public long CharacterUser { get; set; }
    public uint CharacterId { get; set; }
}

internal class GuildView
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Description { get; set; } = "";
    public string Icon { get; set; } = "";
    public string Color { get; set; } = "";
    public bool Recruiting { get; set; }
    public int Points { get; set; }
    public bool ShareXp { get; set; }
    public bool SharePosition { get; set; }
    public bool ShowHud { get; set; }
    public List<GuildMemberView> Members { get; set; } = new List<GuildMemberView>();
    public List<GuildMemberView> Applications { get; set; } = new List<GuildMemberView>();
}

/// <summary>
/// A character listed online in the public registry.
/// </summary>
internal class GuildCharacter
{
    public long CharacterUser { get; set; }
    public uint CharacterId { get; set; }
}

/// <summary>
/// The public registry entry of one guild.
/// </summary>
internal class GuildSummary
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Description { get; set; } = "";
    public string Icon { get; set; } = "";
    public string Color { get; set; } = "";
    public bool Recruiting { get; set; }
    public int Points { get; set; }
    public string Leader { get; set; } = "";
    public int MemberCount { get; set; }
    public int OnlineCount { get; set; }
    public List<GuildCharacter> Online { get; set; } = new List<GuildCharacter>();
}

internal class GuildQuestTargetView
{
    public string Prefab { get; set; } = "";
    public int Required { get; set; }
    public int Count { get; set; }
}

internal class GuildQuestView
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Description { get; set; } = "";
    public string Type { get; set; } = "";
    public int Points { get; set; }
    /// <summary>
    /// "active", "available" or "cooldown".
    /// </summary>
    public string State { get; set; } = "";
    public double CooldownDays { get; set; }
    public double CooldownUntil { get; set; }
    public List<GuildQuestTargetView> Targets { get; set; } = new List<GuildQuestTargetView>();
}

/// <summary>
/// One player's private view. Self is the member id, Guild the guild id or "", Invitation the
/// inviting guild id or "".
/// </summary>
internal class GuildSnapshot
{
    public int Protocol { get; set; } = AscensionGuilds.GuildSnapshotVersion;
    public string Self { get; set; } = "";
    public string Guild { get; set; } = "";
    public string Invitation { get; set; } = "";
    public GuildView Own { get; set; }
    public List<GuildMemberView> Players { get; set; } = new List<GuildMemberView>();
    public List<GuildQuestView> Quests { get; set; } = new List<GuildQuestView>();
    public int NearbyExperience { get; set; }
}
