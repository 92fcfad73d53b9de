namespace VikingsAscension;
internal enum AscensionWindow { Passives, Exploration, Requirements, Guilds, Compendium }
internal enum AscensionSocketCost { None, CostsItems, BreakOrCost }
internal class AscensionButton {}
internal static class AscensionBar {}
internal static class AscensionCompendium {}
