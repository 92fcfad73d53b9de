namespace VikingsAscension;
internal enum AscensionWindow { Passives, Exploration, Requirements, Guilds, Compendium }
internal enum GuildRank { Leader, CoLeader, Officer, Veteran, Member, Initiate }
internal enum AscensionSocketCost { None, CostsItems, BreakOrCost }
internal class GuildCommand {}
internal class GuildDatabase {}
internal class GuildInvitation {}
internal class GuildMember {}
internal class GuildMemberView {}
internal class GuildQuestView {}
internal class GuildRecord {}
internal class GuildSnapshot {}
internal class GuildSummary {}
internal class GuildView {}
internal class AscensionButton {}
internal static class AscensionBar {}
internal static class AscensionCompendium {}
internal static class AscensionGuildHud {}
internal static class AscensionGuildChat {}
internal static class AscensionAPI {}
internal static class AscensionGuildMap {}
