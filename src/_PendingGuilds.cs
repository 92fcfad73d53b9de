namespace VikingsAscension;
internal enum GuildRank { Leader, CoLeader, Officer, Veteran, Member, Initiate }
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
internal static class AscensionGuildHud {}
internal static class AscensionGuildChat {}
internal static class AscensionAPI {}
internal static class AscensionGuildMap {}
