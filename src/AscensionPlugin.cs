/*
 * Boots the mod's plugin: it binds every setting, shares most of them with the server through
 * ServerSync, loads the XP tables and item requirement YAML files, applies Harmony patches and
 * runs a service tick every two seconds. A change to any synced setting schedules a short-delayed
 * rebuild of ExperienceSettings and the level thresholds. On the instance that owns the
 * configuration, edits to YAML files are reloaded after a short delay and pushed out as serialized
 * strings, and receiving instances apply whatever arrives. Rejected data is logged and the last
 * accepted settings, tables or rules stay in place. Awake's call order matters, because binding
 * needs the ServerSync object and a rebuild reads the bound entries.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using ServerSync;
using UnityEngine;
using YamlDotNet.Serialization;
using File = System.IO.File;

namespace VikingsAscension;

/// <summary>
/// As a soft dependency, BepInEx loads the named plugin first when it is installed, but this plugin
/// still loads without it.
/// </summary>
[BepInDependency(AscensionArcherCompatibility.Guid, BepInDependency.DependencyFlags.SoftDependency)]
[BepInPlugin(ModGuid, ModName, ModVersion)]
public sealed class AscensionPlugin : BaseUnityPlugin
{
    public const string ModGuid = "caldebex.VikingsAscension";
    public const string ModName = "VikingsAscension";
    /// <summary>
    /// SetupServerSync uses this value as both the current and the minimum required version, so a
    /// connecting client must report this exact version.
    /// </summary>
    public const string ModVersion = "1.0.4";

    /// <summary>
    /// Stays null when the Experience folder did not exist at startup or the watcher could not be
    /// created; in both cases XP tables are not reloaded automatically.
    /// </summary>
    private FileSystemWatcher? _watcher;
    /// <summary>
    /// Default drop biomes for runes, also quoted in the DropBiomes description; an empty
    /// DropBiomes value means every biome, as that description states.
    /// </summary>
    private const string AllBiomes = "Meadows,BlackForest,Swamp,Ocean,Mountain,Plains,Mistlands,AshLands,DeepNorth";
    /// <summary>
    /// Assigned in SetupServerSync; Bind dereferences it for every synced entry, so SetupServerSync
    /// has to run before any Bind call.
    /// </summary>
    private ConfigSync _configSync = null!;
    /// <summary>
    /// Carries all XP tables as one YAML string: LoadConfiguration assigns it locally,
    /// ReloadConfiguration pushes updates, and OnServerTables applies values that arrive.
    /// </summary>
    private CustomSyncedValue<string> _experienceTables = null!;
    /// <summary>
    /// Shared section name, so the socket settings and the Rune Crystal's own Enabled and BuildCost
    /// entries appear under one heading.
    /// </summary>
    internal const string CrystalSection = "15 - Rune Crystal";
    /// <summary>
    /// Same role as _experienceTables, but for the item requirement files: read, applied and then
    /// published, or received and applied.
    /// </summary>
    private CustomSyncedValue<string> _itemRequirements = null!;
    private FileSystemWatcher? _requirementsWatcher;

    /// <summary>
    /// Set at the start of Awake, before any other setup runs.
    /// </summary>
    internal static AscensionPlugin Instance = null!;
    /// <summary>
    /// Static log source used by the static helpers; some instance methods log through the plugin's
    /// own Logger, so messages come from two sources.
    /// </summary>
    private static readonly ManualLogSource Log = BepInEx.Logging.Logger.CreateLogSource(ModName);
    /// <summary>
    /// Local, not synced; AscensionUI.ApplyBarPosition runs whenever it changes.
    /// </summary>
    internal static ConfigEntry<Vector2> BarPosition = null!;

    internal static ConfigEntry<Vector2> SocketWindowPosition = null!;
    internal static ConfigEntry<float> UIScale = null!;
    internal static ConfigEntry<float> TreeMusicVolume = null!;
    internal static ConfigEntry<bool> Enabled = null!;
    internal static ConfigEntry<bool> ShowExperienceBar = null!;
    internal static ConfigEntry<bool> AdminBypass = null!;
    internal static ConfigEntry<bool> TreeMusicEnabled = null!;
    internal static ConfigEntry<bool> EquippedWeaponEffects = null!;
    internal static ConfigEntry<bool> EquippedArmorEffects = null!;
    internal static ConfigEntry<string> RespecItem = null!;
    internal static ConfigEntry<int> RespecBaseAmount = null!;
    internal static ConfigEntry<float> RespecPercent = null!;
    internal static ConfigEntry<int> ExplorationRespecAmount = null!;
    internal static ConfigEntry<float> ExplorationRespecPercent = null!;
    /// <summary>
    /// Each road field is copied into ExperienceSettings in RebuildSettings; Dexterity goes into
    /// RoadResistance there.
    /// </summary>
    private static ConfigEntry<float> _roadStrength = null!;
    private static ConfigEntry<float> _roadDexterity = null!;
    private static ConfigEntry<float> _roadIntelligence = null!;
    private static ConfigEntry<int> _extraLevels = null!;
    private static ConfigEntry<int> _explorationExtraLevels = null!;
    /// <summary>
    /// Keyed by AscensionRules.ExplorationBalanceCategories and copied into
    /// ExperienceSettings.ExplorationBalance on every rebuild.
    /// </summary>
    private static readonly Dictionary<string, ConfigEntry<float>> ExplorationBalanceEntries = new();
    private static ConfigEntry<int> _baseExperience = null!;
    private static ConfigEntry<int> _additionalExperience = null!;
    private static ConfigEntry<int> _allowedDifference = null!;
    private static ConfigEntry<int> _summonExperience = null!;
    private static ConfigEntry<float> _multiplier = null!;
    private static ConfigEntry<float> _levelGrowth = null!;
    private static ConfigEntry<float> _rewardRange = null!;
    private static ConfigEntry<float> _experiencePerStar = null!;
    private static ConfigEntry<float> _minimumDamage = null!;
    private static ConfigEntry<bool> _damageCap = null!;
    /// <summary>
    /// Keyed by AscensionRules.BalanceCategories; every rebuild copies each current value into
    /// ExperienceSettings.Balance.
    /// </summary>
    private static readonly Dictionary<string, ConfigEntry<float>> BalanceEntries = new();
    /// <summary>
    /// Keyed by AscensionRules.Sources; RebuildSettings enables a table source that has no entry
    /// here by default.
    /// </summary>
    private static readonly Dictionary<string, ConfigEntry<bool>> SourceEntries = new();
    internal static ConfigEntry<int> BuildingCooldown = null!;
    internal static ConfigEntry<float> DeathPenalty = null!;
    private readonly Harmony _harmony = new(ModGuid);
    /// <summary>
    /// Configure indexes this map with every name in AscensionRules.Sources, so a source missing
    /// here makes that indexer throw KeyNotFoundException during setup.
    /// </summary>
    private static readonly Dictionary<string, string> SourceDescriptions = new()
    {
        ["creatures"] = "killing creatures",
        ["trees"] = "chopping trees",
        ["logs"] = "splitting logs",
        ["mining"] = "mining rocks and ores",
        ["gathering"] = "picking plants and items",
        ["planting"] = "planting crops and saplings",
        ["building"] = "placing build pieces",
        ["fishing"] = "catching fish",
        ["taming"] = "taming creatures",
        ["destructibles"] = "breaking stumps and other destructibles"
    };
    /// <summary>
    /// The raw table dictionary last accepted by ApplyTables; RebuildSettings parses it, and the
    /// synced-value writers serialize it. It stays empty if nothing has been accepted yet.
    /// </summary>
    private static Dictionary<string, string> _tables = new();
    /// <summary>
    /// Replaced as a whole object only after a rebuild succeeds, so readers see either the old
    /// settings or the new ones, never a mix.
    /// </summary>
    internal static ExperienceSettings Experience = new();
    /// <summary>
    /// Both trees are built once, when the type is initialized, and no code here reassigns them;
    /// config reloads only change balance multipliers and extra levels.
    /// </summary>
    internal static readonly SkillTreeSettings Tree = AscensionTreeData.Build();
    internal static readonly SkillTreeSettings Exploration = AscensionExplorationData.Build();
    /// <summary>
    /// Assigned right after Experience in the same successful rebuild, so it always matches the
    /// current settings.
    /// </summary>
    internal static long[] Thresholds = System.Array.Empty<long>();

    /// <summary>
    /// Used for both the combat and the exploration balance entries, so it must hold every category
    /// name from both lists, or Configure throws when it looks one up.
    /// </summary>
    private static readonly Dictionary<string, string> BalanceDescriptions = new()
    {
        ["WeaponDamage"] = "physical and weapon damage, backstab, critical chance, stagger, bow draw speed, crossbow reload, damage against wounded enemies, extra arrow chance, cleave chance, ammo saving and melee attack speed.",
        ["ElementalMagic"] = "Elemental Magic damage, eitr cost, elemental proc chance extra staff projectile chance and eitr on kill.",
        ["BloodMagic"] = "Blood Magic damage, including your summons, health cost reduction, life steal and summon duration.",
        ["Defense"] = "armor, damage reduction, block cost, parry, stagger taken, healing on parry, melee damage reflection and Fade duration.",
        ["Resistances"] = "fire, frost, poison and lightning resistance.",
        ["Vitality"] = "maximum health, stamina and eitr from islands, and food duration. Road Attributes are configured separately.",
        ["Regeneration"] = "health, stamina and eitr regeneration.",
        ["StaminaCosts"] = "stamina cost of attacks, dodge, run, jump, sneak and swim.",
        ["Mobility"] = "movement speed, carry weight, swim speed, fall damage, map exploration radius, wet duration reduction, climbable slope and Mistlands mist clearing.",
        ["Gathering"] = "mining damage, woodcutting damage, tool stamina cost, Woodcutting skill levels and treasure sense.",
        ["Sailing"] = "ship sail and paddle force, sailing against the wind and damage taken by the ship you steer.",
        ["WoodDrops"] = "extra resource drop chances for all wood types.",
        ["MiningDrops"] = "extra resource drop chances for all mining resources, including ores, scrap, stone resources and Petrified Tissue (GoldOre)."
    };

    /// <summary>
    /// The orb dictionaries are keyed by OrbTier.Key and filled in ConfigureOrbs, one entry per
    /// tier.
    /// </summary>
    internal static readonly Dictionary<string, ConfigEntry<bool>> OrbEnabled = new();
    internal static readonly Dictionary<string, ConfigEntry<float>> OrbDropChance = new();
    internal static readonly Dictionary<string, ConfigEntry<float>> OrbBossDropChance = new();
    internal static readonly Dictionary<string, ConfigEntry<int>> OrbBossMaxAmount = new();
    internal static readonly Dictionary<string, ConfigEntry<int>> OrbCooldown = new();
    internal static readonly Dictionary<string, ConfigEntry<int>> OrbExperience = new();
    /// <summary>
    /// Potion dictionaries are keyed by the key of the potion tier's orb, so each potion shares its
    /// key with the orb it is made from.
    /// </summary>
    internal static readonly Dictionary<string, ConfigEntry<bool>> PotionEnabled = new();
    internal static readonly Dictionary<string, ConfigEntry<string>> PotionCosts = new();
    internal static readonly Dictionary<string, ConfigEntry<int>> PotionYield = new();
    internal static readonly Dictionary<string, ConfigEntry<int>> PotionBonus = new();
    internal static readonly Dictionary<string, ConfigEntry<int>> PotionDuration = new();
    /// <summary>
    /// Keyed by refining level 1 to 7; level n refines +n stones into +(n+1).
    /// </summary>
    internal static readonly Dictionary<int, ConfigEntry<float>> StoneRefineChance = new();
    internal static readonly Dictionary<int, ConfigEntry<string>> StoneRefineCost = new();
    internal static ConfigEntry<int> StonesLostOnFailure = null!;
    /// <summary>
    /// Keyed by stone level 1 to 8, one entry per Evolution Stone.
    /// </summary>
    internal static readonly Dictionary<int, ConfigEntry<bool>> StoneEnabled = new();
    internal static ConfigEntry<string> RuneLastStandCooldown = null!;
    internal static ConfigEntry<bool> RuneChallengeBosses = null!;
    /// <summary>
    /// Rune dictionaries are keyed by RuneEffect.Key; the two rune-specific entries (laststand
    /// cooldown, challenge bosses) stay null when no effect with that key exists.
    /// </summary>
    internal static readonly Dictionary<string, ConfigEntry<bool>> RuneEnabled = new();
    internal static readonly Dictionary<string, ConfigEntry<string>> RuneSuccessChances = new();
    internal static readonly Dictionary<string, ConfigEntry<string>> RuneValues = new();

    /// <summary>
    /// Drop settings are filled by BindDrops, with rune effect keys for runes and
    /// AscensionEvolutionStones.Id values for stones.
    /// </summary>
    internal static readonly Dictionary<string, ConfigEntry<float>> DropChance = new();
    internal static readonly Dictionary<string, ConfigEntry<float>> BossDropChance = new();
    internal static readonly Dictionary<string, ConfigEntry<string>> DropBiomes = new();
    internal static readonly Dictionary<string, ConfigEntry<string>> DropAmount = new();
    internal static readonly Dictionary<string, ConfigEntry<bool>> DropStarMultiplier = new();
    internal static readonly Dictionary<string, ConfigEntry<bool>> DropOnePerPlayer = new();
    internal static readonly Dictionary<string, ConfigEntry<bool>> DropWorldScaling = new();
    internal static ConfigEntry<AscensionSocketCost> SocketCostMode = null!;
    internal static ConfigEntry<int> SocketLimit = null!;
    internal static ConfigEntry<string> SocketBlacklist = null!;
    /// <summary>
    /// Case-insensitive and rebuilt from SocketBlacklist by ReloadSocketBlacklist, so "swordiron"
    /// also blocks "SwordIron".
    /// </summary>
    internal static readonly HashSet<string> SocketBlockedPrefabs = new(StringComparer.OrdinalIgnoreCase);
    internal static ConfigEntry<bool> SocketLimitByStation = null!;
    internal static ConfigEntry<bool> SocketExtraction = null!;
    internal static ConfigEntry<bool> SocketRequireStation = null!;
    internal static ConfigEntry<string> SocketBiomeOverrides = null!;
    /// <summary>
    /// Maps a prefab name, matched case-insensitively, to an index into
    /// AscensionSocketMaterials.Biomes; ReloadSocketBiomes fills it.
    /// </summary>
    internal static readonly Dictionary<string, int> SocketBiomeByPrefab = new(StringComparer.OrdinalIgnoreCase);
    internal static ConfigEntry<int> SocketBaseRecovery = null!;
    internal static ConfigEntry<int> SocketUpgradeRecovery = null!;
    internal static ConfigEntry<float> SocketExtractBreakChance = null!;
    /// <summary>
    /// Index 0 holds socket 1; ConfigureSockets always adds ten entries, whatever MaximumSockets is
    /// set to.
    /// </summary>
    internal static readonly List<ConfigEntry<int>> SocketChances = new();
    /// <summary>
    /// Parallel to AscensionSocketMaterials.Biomes: entry i is the cost string for biome i.
    /// </summary>
    internal static readonly List<ConfigEntry<string>> SocketCosts = new();
    internal static ConfigEntry<bool> StationEnabled = null!;
    internal static ConfigEntry<bool> CauldronEnabled = null!;
    internal static ConfigEntry<bool> FermenterEnabled = null!;
    internal static ConfigEntry<string> StationBuildCost = null!;
    internal static ConfigEntry<string> CauldronBuildCost = null!;
    internal static ConfigEntry<string> FermenterBuildCost = null!;
    internal static ConfigEntry<int> FermenterDuration = null!;
    internal static ConfigEntry<int> GuildCapacity = null!;
    internal static ConfigEntry<int> QuestsActiveLimit = null!;
    internal static ConfigEntry<int> GuildSharedExperience = null!;
    internal static ConfigEntry<bool> GuildsEnabled = null!;
    internal static ConfigEntry<bool> GuildFriendlyFire = null!;
    internal static ConfigEntry<bool> QuestsEnabled = null!;
    internal static ConfigEntry<bool> RequirementsEnabled = null!;
    internal static ConfigEntry<bool> ClassRestrictions = null!;
    internal static ConfigEntry<bool> ClassPointRequirements = null!;
    internal static ConfigEntry<bool> ExplorationPointRequirements = null!;
    internal static ConfigEntry<bool> AttributePointRequirements = null!;
    internal static ConfigEntry<bool> BlockedItems = null!;

    /// <summary>
    /// The order matters: sync must exist before Bind; every entry must be bound before
    /// LoadConfiguration runs the first rebuild; and the watcher starts last, so no reload can run
    /// during setup.
    /// </summary>
    private void Awake()
    {
        Instance = this;
        LocalizationManager.Localizer.Load();
        SetupServerSync();
        Configure();
        ConfigureGuilds();
        EnsureGuildFolders();
        EnsureQuestFolders();
        // Reads and applies the XP tables, which also runs the first full settings rebuild, before
        // the assets and the item requirements are set up.
        LoadConfiguration();
        AscensionAssets.Load();
        SetupRequirements();
        // Patches are applied only after every entry is bound and the first tables are loaded, so
        // patched code finds configured values.
        _harmony.PatchAll();
        AscensionArcherCompatibility.Register();
        SetupWatcher();
        // Unity calls TickServices every two seconds, starting two seconds after load, until
        // CancelInvoke in OnDestroy stops it.
        InvokeRepeating(nameof(TickServices), 2f, 2f);
        Log.LogInfo(ModName + " " + ModVersion + " loaded.");
    }

    /// <summary>
    /// The watchers are disposed before CancelInvoke, so no new debounced reload can be queued;
    /// CancelInvoke also drops any pending rebuild or reload along with the repeating tick.
    /// </summary>
    private void OnDestroy()
    {
        AscensionGuilds.Shutdown();
        _watcher?.Dispose();
        _requirementsWatcher?.Dispose();
        AscensionArcherCompatibility.Shutdown();
        CancelInvoke();
        AscensionUI.Dispose();
        _harmony.UnpatchAll(_harmony.Id);
        AscensionAssets.Dispose();
    }

    /// <summary>
    /// Runs every two seconds from InvokeRepeating, in the fixed order admin, experience, guilds,
    /// then marketplace compatibility.
    /// </summary>
    private void TickServices()
    {
        AscensionAdmin.Tick();
        AscensionExperience.Tick();
        AscensionGuilds.Tick();
        AscensionMarketplaceCompatibility.Tick();
    }

    internal static void Note(string message) => Log.LogInfo(message);
    internal static void Warn(string message) => Log.LogWarning(message);

    /// <summary>
    /// Any kind other than TreeKind.Exploration returns the combat tree.
    /// </summary>
    internal static SkillTreeSettings Trees(TreeKind kind) =>
        kind == TreeKind.Exploration ? Exploration : Tree;

    /// <summary>
    /// Resolves to BepInEx/config/VikingsAscension/Experience, which is the folder the XP table
    /// watcher observes.
    /// </summary>
    private string ConfigDirectory =>
        Path.Combine(Paths.ConfigPath, ModName, "Experience");

    /// <summary>
    /// Binds an entry whose description ends in a sync tag. Synced entries are registered with
    /// ServerSync, and any later change schedules a full settings rebuild. Local entries still get
    /// a handler, but it does nothing because synced is false.
    /// </summary>
    private ConfigEntry<T> Bind<T>(string section, string key, T value, string description,
        AcceptableValueBase? range = null, bool synced = true)
    {
        // For example, "Shows the Ascension XP bar below the health bar." becomes "... health bar.
        // [Local]" when synced is false.
        ConfigEntry<T> entry = Config.Bind(section, key, value,
            new ConfigDescription(description + (synced ? " [Synced with server]" : " [Local]"), range));
        if (synced) _configSync.AddConfigEntry(entry).SynchronizedConfig = true;
        // Every synced entry, even one with its own handler such as an orb cooldown, also triggers
        // this debounced rebuild of ExperienceSettings.
        entry.SettingChanged += (_, _) => { if (synced) ScheduleRebuild(); };
        return entry;
    }
    private void Configure()
    {
        Enabled = Bind("01 - General", "Enabled", true, "Master switch for every Ascension feature; turning it off keeps all saved progression, guilds and YAML files.");
        AdminBypass = Bind("01 - General", "AdminBypass", true,
            "Lets server admins and the host ignore item requirements and see unknown items in the requirements window.");
        // Added on top of the rebuild handler from Bind, so requirement checks update at once when
        // the admin bypass changes.
        AdminBypass.SettingChanged += (_, _) => AscensionRequirements.Refresh();
        BarPosition = Bind("02 - Interface", "BarPosition", new Vector2(.5f, .1f),
            "Screen position of the Ascension bar from 0 to 1 on each axis; drag its left grip in game to move it.", synced: false);
        SocketWindowPosition = Bind("02 - Interface", "SocketWindowPosition", new Vector2(-1f, -1f),
            "Screen position of the socket window from 0 to 1 on each axis; -1, -1 centers it.", synced: false);
        // Range and sync flag are passed by position here: the value is limited to 0.7 to 1.3, and
        // the entry stays local.
        UIScale = Bind("02 - Interface", "UIScale", 1f, "Size of the Ascension bar and windows.",
            new AcceptableValueRange<float>(.7f, 1.3f), false);
        ShowExperienceBar = Bind("02 - Interface", "ShowExperienceBar", true, "Shows the Ascension XP bar below the health bar.", synced: false);
        TreeMusicEnabled = Bind("02 - Interface", "TreeMusicEnabled", true, "Plays the background music while an Ascension window is open.", synced: false);
        TreeMusicVolume = Bind("02 - Interface", "TreeMusicVolume", .08f,
            "Volume of the Ascension window music, multiplied by the game's master volume.", new AcceptableValueRange<float>(0, 1), synced: false);
        EquippedWeaponEffects = Bind("02 - Interface", "EquippedWeaponEffects", true,
            "Shows the rarity glow on enchanted weapons, shields and tools held by any player.", synced: false);
        EquippedArmorEffects = Bind("02 - Interface", "EquippedArmorEffects", true,
            "Shows the rarity glow on enchanted armor and capes worn by any player.", synced: false);
        BarPosition.SettingChanged += (_, _) => AscensionUI.ApplyBarPosition();
        UIScale.SettingChanged += (_, _) => AscensionUI.Rebuild();
        // ConfigureRunes adds a second handler to this entry, so toggling Enabled also invalidates
        // rune data, and Bind's debounced rebuild follows.
        Enabled.SettingChanged += (_, _) =>
        {
            AscensionUI.SetEnabled();
            AscensionProgression.Refresh();
            AscensionPotions.Apply();
            AscensionStationRegistry.Apply();
        };
        // The description becomes "Levels above 100; each one gives 2 more combat points."; the
        // range allows 0 to 400 extra levels.
        _extraLevels = Bind("03 - Progression", "ExtraLevels", 0,
            "Levels above " + AscensionRules.BaseLevel + "; each one gives " + AscensionRules.PointsPerLevel + " more combat points.",
            new AcceptableValueRange<int>(0, AscensionRules.MaxExtraLevels));
        // The description states that the higher of ExtraLevels and ExplorationExtraLevels sets
        // the maximum level; both values go into ExperienceSettings.
        _explorationExtraLevels = Bind("03 - Progression", "ExplorationExtraLevels", 0,
            "Levels above " + AscensionRules.BaseLevel + " that also give 2 exploration points each; the higher of the two settings sets the maximum level.",
            new AcceptableValueRange<int>(0, AscensionRules.MaxExtraLevels));
        _roadStrength = Bind("04 - Road Attributes", "Strength", 2f,
            "Maximum health gained per road node assigned to Strength.", new AcceptableValueRange<float>(0, PassiveAttributes.MaximumPerNode));
        _roadDexterity = Bind("04 - Road Attributes", "Dexterity", 2f,
            "Maximum stamina gained per road node assigned to Dexterity.", new AcceptableValueRange<float>(0, PassiveAttributes.MaximumPerNode));
        _roadIntelligence = Bind("04 - Road Attributes", "Intelligence", 2f,
            "Base eitr gained per road node assigned to Intelligence, even without eitr food.", new AcceptableValueRange<float>(0, PassiveAttributes.MaximumPerNode));
        RespecItem = Bind("05 - Passive Reset", "Item", "Coins",
            "Prefab of the item paid to remove confirmed passives.");
        RespecBaseAmount = Bind("05 - Passive Reset", "BaseAmount", 89,
            "Base price of one confirmed combat point; 0 makes resets free.", new AcceptableValueRange<int>(0, 100000));
        // Using the formula in the description with the defaults, point 10 costs 89 × (1 + 0.018 ×
        // 10) = 89 × 1.18 ≈ 105 of the respec item.
        RespecPercent = Bind("05 - Passive Reset", "PercentPerPoint", 1.8f,
            "Price growth per confirmed combat point: point N costs BaseAmount × (1 + PercentPerPoint% × N).",
            new AcceptableValueRange<float>(0, 100));
        ExplorationRespecAmount = Bind("05 - Passive Reset", "ExplorationAmount", 25000,
            "Total price to return all 200 exploration points; 0 makes resets free.", new AcceptableValueRange<int>(0, 100000000));
        ExplorationRespecPercent = Bind("05 - Passive Reset", "ExplorationPercentPerPoint", 1.8f,
            "Price growth per confirmed exploration point.", new AcceptableValueRange<float>(0, 100));
        // One multiplier per combat category, each defaulting to 1 and limited to 0 to 10; the
        // description text comes from BalanceDescriptions.
        foreach (string category in AscensionRules.BalanceCategories)
            BalanceEntries[category] = Bind("06 - Passive Balance", category, 1f,
                "Multiplier for the combat tree bonuses of " + BalanceDescriptions[category] + " 1 = default, 0 = off.", new AcceptableValueRange<float>(0, 10));
        // Exploration categories reuse BalanceDescriptions but are bound under their own section,
        // so the same category name can hold a different multiplier here.
        foreach (string category in AscensionRules.ExplorationBalanceCategories)
            ExplorationBalanceEntries[category] = Bind("07 - Exploration Balance", category, 1f,
                "Multiplier for the exploration tree bonuses of " + BalanceDescriptions[category] + " 1 = default, 0 = off.", new AcceptableValueRange<float>(0, 10));
        _multiplier = Bind("08 - Experience", "ExperienceMultiplier", 1f, "Multiplier for all earned XP; 0 stops XP gains.",
            new AcceptableValueRange<float>(0, 100));
        // The minimum of 1 keeps the first level cost above zero.
        _baseExperience = Bind("08 - Experience", "BaseExperience", 300, "XP needed from level 1 to level 2.", new AcceptableValueRange<int>(1, 100000000));
        // Per its description, with the defaults level 1 to 2 costs 300 and level 2 to 3 costs 300
        // × 1.06 + 300 = 618.
        _levelGrowth = Bind("08 - Experience", "LevelGrowth", 1.06f,
            "Each level costs the previous one times this value, plus AdditionalExperiencePerLevel.", new AcceptableValueRange<float>(1, 2));
        _additionalExperience = Bind("08 - Experience", "AdditionalExperiencePerLevel", 300,
            "Flat XP added to the cost of each next level.", new AcceptableValueRange<int>(0, 100000000));
        _rewardRange = Bind("08 - Experience", "RewardRangeMeters", 70f,
            "Maximum distance from the kill or activity to receive XP, also used for guild sharing.", new AcceptableValueRange<float>(1, 1000));
        // Per its description, with 0.25 a two-star creature adds 0.5 of the creature's maximum XP
        // on top of the kill reward.
        _experiencePerStar = Bind("08 - Experience", "ExperiencePerStar", .25f,
            "Extra XP per creature star as a fraction of the creature's maximum XP; 0 disables it.", new AcceptableValueRange<float>(0, 10));
        _summonExperience = Bind("08 - Experience", "SummonKillPercent", 100,
            "Share of the kill XP given to the owner of a summon.", new AcceptableValueRange<int>(0, 100));
        BuildingCooldown = Bind("08 - Experience", "BuildingCooldownMinutes", 5,
            "Wait before the same kind of build piece gives XP again; 0 = no wait.", new AcceptableValueRange<int>(0, 120));
        DeathPenalty = Bind("08 - Experience", "DeathPenaltyPercent", 5f,
            "XP lost on death, as a share of the XP needed for the next level; never lowers the level.", new AcceptableValueRange<float>(0, 100));
        // The key is the source name with its first letter in upper case, so "creatures" is bound
        // as "Creatures" under section 09.
        foreach (string source in AscensionRules.Sources)
            SourceEntries[source] = Bind("09 - Experience Sources", char.ToUpperInvariant(source[0]) + source.Substring(1), true,
                "Gives XP for " + SourceDescriptions[source] + ".");
        _damageCap = Bind("10 - Level Difference", "DamageCapEnabled", true,
            "Reduces player damage against creatures above the allowed Ascension level difference.");
        _allowedDifference = Bind("10 - Level Difference", "AllowedLevelDifference", 10,
            "Levels a creature can be above the player before the damage penalty starts.", new AcceptableValueRange<int>(0, 1000));
        _minimumDamage = Bind("10 - Level Difference", "MinimumDamageMultiplier", .1f,
            "Lowest damage multiplier the level difference penalty can reach.", new AcceptableValueRange<float>(0, 1));

        // ConfigureStations also binds the socket and stone-refining entries. ConfigureRunes runs
        // after it, and its final loop reads DropBiomes and DropAmount entries for both runes and
        // stones.
        ConfigureOrbs();
        ConfigurePotions();
        ConfigureStations();
        ConfigureRunes();
        // Runs once every rune, stone and drop entry exists, so the first rune reload sees all of
        // them.
        AscensionRunes.Reload();
    }

    /// <summary>
    /// Reads the user's table files and falls back to the embedded models when reading fails or the
    /// tables are rejected. It then records the tables that were accepted as this instance's synced
    /// value.
    /// </summary>
    private void LoadConfiguration()
    {
        Dictionary<string, string> files;
        try
        {
            // AscensionTables.Generated is passed in; the catch below builds the same model set
            // when the folder cannot be read.
            files = AscensionConfigFiles.ReadAll(ConfigDirectory, AscensionTables.Generated);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            Logger.LogWarning("Could not read the XP tables; using the embedded tables for this session. " + error.Message);
            files = AscensionConfigFiles.Models(AscensionTables.Generated);
        }
        // When the user's tables are rejected, the embedded models are tried. If those fail too,
        // ApplyTables restores the previous _tables, which at startup is still the empty
        // dictionary.
        if (!ApplyTables(files))
            ApplyTables(AscensionConfigFiles.Models(AscensionTables.Generated));
        // Whatever _tables holds after these attempts is serialized as the local value of the
        // synced tables.
        _experienceTables.AssignLocalValue(AscensionYaml.Writer.Serialize(new SynchronizedTables { Tables = _tables }));
    }

    /// <summary>
    /// _tables is swapped in first because RebuildSettings reads the static field. On failure the
    /// old dictionary is put back, so _tables keeps matching the Experience that is in use.
    /// </summary>
    private static bool ApplyTables(Dictionary<string, string> tables)
    {
        Dictionary<string, string> previous = _tables;
        _tables = tables;
        if (RebuildSettings()) return true;
        _tables = previous;
        return false;
    }

    /// <summary>
    /// Cancelling the pending call first turns a burst of changes into one rebuild 0.2 s after the
    /// last change, such as when ServerSync applies many entries at once.
    /// </summary>
    private void ScheduleRebuild()
    {
        CancelInvoke(nameof(RebuildFromConfig));
        Invoke(nameof(RebuildFromConfig), .2f);
    }

    /// <summary>
    /// Instance method that Invoke and CancelInvoke target by name; the bool result is dropped
    /// because RebuildSettings logs its own failures.
    /// </summary>
    private void RebuildFromConfig() => RebuildSettings();

    /// <summary>
    /// Builds a complete new ExperienceSettings from the current entries and tables, validates it
    /// and computes the thresholds. It publishes nothing until all of that succeeds. Only argument,
    /// YAML and overflow exceptions are caught and turned into false; any other exception reaches
    /// the caller.
    /// </summary>
    private static bool RebuildSettings()
    {
        try
        {
            ExperienceSettings settings = new()
            {
                RoadStrength = _roadStrength.Value,
                RoadResistance = _roadDexterity.Value,
                RoadIntelligence = _roadIntelligence.Value,
                ExtraLevels = _extraLevels.Value,
                BaseExperience = _baseExperience.Value,
                LevelGrowth = _levelGrowth.Value,
                AdditionalExperiencePerLevel = _additionalExperience.Value,
                Multiplier = _multiplier.Value,
                RewardRange = _rewardRange.Value,
                ExperiencePerStar = _experiencePerStar.Value,
                SummonKillExperience = _summonExperience.Value,
                DamageCap = new DamageCapSettings
                {
                    Enabled = _damageCap.Value,
                    AllowedLevelDifference = _allowedDifference.Value,
                    MinimumDamageMultiplier = _minimumDamage.Value
                },
                Balance = BalanceEntries.ToDictionary(pair => pair.Key, pair => pair.Value.Value),
                ExplorationBalance = ExplorationBalanceEntries.ToDictionary(pair => pair.Key, pair => pair.Value.Value),
                ExplorationExtraLevels = _explorationExtraLevels.Value
            };
            // Parse reports non-fatal table problems into this list; they are logged but do not
            // reject the settings.
            List<string> warnings = new();
            // A source's Enabled flag comes from its config switch when one exists. A table source
            // with no switch is enabled, so a key missing from SourceEntries yields true, while
            // "creatures" with Creatures=false yields false.
            foreach (KeyValuePair<string, Dictionary<string, RewardSettings>> pair in AscensionTables.Parse(_tables, AscensionYaml.Reader, warnings))
                settings.Sources[pair.Key] = new SourceSettings
                {
                    Enabled = !SourceEntries.TryGetValue(pair.Key, out ConfigEntry<bool> enabled) || enabled.Value,
                    Prefabs = pair.Value
                };
            foreach (string warning in warnings) Log.LogWarning("XP table: " + warning);
            // Validation and threshold building both run before any field is assigned, so an
            // exception from either leaves the previous Experience and Thresholds untouched.
            AscensionRules.Validate(settings);
            long[] thresholds = AscensionRules.BuildThresholds(settings);
            Experience = settings;
            Thresholds = thresholds;
            // These three run only after the swap, so enemy levels, progression and UI are
            // recomputed from the new settings and thresholds.
            AscensionEnemyLevel.Clear();
            AscensionProgression.Reload();
            AscensionUI.Rebuild();
            return true;
        }
        catch (Exception error) when (error is ArgumentException or YamlDotNet.Core.YamlException or OverflowException)
        {
            Log.LogError("Ascension configuration rejected; keeping the last valid settings. " + error.Message);
            return false;
        }
    }

    /// <summary>
    /// Watches the Experience folder for *.yml changes, so files ending in .yaml are not watched.
    /// It returns without a watcher when the folder is missing at startup.
    /// </summary>
    private void SetupWatcher()
    {
        if (!Directory.Exists(ConfigDirectory)) return;
        try
        {
            // SynchronizingObject makes the events run on the main thread, where the handler's
            // Invoke and CancelInvoke calls are made.
            _watcher = new FileSystemWatcher(ConfigDirectory, "*.yml")
            {
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite,
                SynchronizingObject = ThreadingHelper.SynchronizingObject
            };
            _watcher.Changed += OnConfigurationChanged;
            _watcher.Created += OnConfigurationChanged;
            _watcher.Renamed += OnConfigurationChanged;
            _watcher.Deleted += OnConfigurationChanged;
            _watcher.EnableRaisingEvents = true;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or ArgumentException)
        {
            _watcher?.Dispose();
            _watcher = null;
            Logger.LogWarning("Configuration loaded; automatic reload unavailable. " + error.Message);
        }
    }

    /// <summary>
    /// Only the instance that owns the configuration reloads local files; others take their tables
    /// from the server. The 0.5 s delay merges the several events one file save raises.
    /// </summary>
    private void OnConfigurationChanged(object sender, FileSystemEventArgs args)
    {
        if (!_configSync.IsSourceOfTruth) return;
        CancelInvoke(nameof(ReloadConfiguration));
        Invoke(nameof(ReloadConfiguration), .5f);
    }

    /// <summary>
    /// Unlike LoadConfiguration there is no fallback to the embedded tables: rejected tables return
    /// quietly, since RebuildSettings already logged why, and a read error keeps the last valid
    /// tables.
    /// </summary>
    private void ReloadConfiguration()
    {
        try
        {
            if (!ApplyTables(AscensionConfigFiles.ReadAll(ConfigDirectory, AscensionTables.Generated))) return;
            // Assigning Value, rather than AssignLocalValue, shares the new tables with connected
            // clients.
            _experienceTables.Value = AscensionYaml.Writer.Serialize(new SynchronizedTables { Tables = _tables });
            Logger.LogInfo("Ascension XP tables reloaded.");
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            Logger.LogError("XP tables could not be read; keeping the last valid tables. " + error.Message);
        }
    }

    /// <summary>
    /// Binds six entries per orb tier under sections numbered in tier order; the cooldown handlers
    /// are attached after the loop, once every tier's entry exists.
    /// </summary>
    private void ConfigureOrbs()
    {
        int order = 0;
        foreach (OrbTier tier in AscensionOrbs.Tiers)
        {
            // The prefix increment makes the first tier "19.1 - Orb " followed by its label, the
            // second "19.2 ...", and so on.
            string section = "19." + ++order + " - Orb " + tier.Label;
            OrbEnabled[tier.Key] = Bind(section, "Enabled", true, "Turns this orb on or off; orbs already in inventories can still be used.");
            OrbDropChance[tier.Key] = Bind(section, "DropChancePercent", 1f, "Chance for a regular creature killed in the " + tier.Label + " to drop this orb.",
                new AcceptableValueRange<float>(0, 100));
            OrbBossDropChance[tier.Key] = Bind(section, "BossDropChancePercent", 100f, "Chance for a boss killed in the " + tier.Label + " to drop this orb.",
                new AcceptableValueRange<float>(0, 100));
            OrbBossMaxAmount[tier.Key] = Bind(section, "BossMaxAmount", 3, "Maximum orbs a boss drops, chosen at random from 1 to this value.", new AcceptableValueRange<int>(1, 50));
            OrbCooldown[tier.Key] = Bind(section, "CooldownSeconds", 60, "Wait after using this orb before any orb can be used again; 0 = no wait.", new AcceptableValueRange<int>(0, 3600));
            // The default XP is the tier's own Experience value, limited to 1 to 10,000,000.
            OrbExperience[tier.Key] = Bind(section, "Experience", tier.Experience, "XP granted when using this orb.", new AcceptableValueRange<int>(1, 10000000));
        }
        foreach (ConfigEntry<int> cooldown in OrbCooldown.Values)
            cooldown.SettingChanged += (_, _) => AscensionOrbs.ApplyCooldown();
    }

    /// <summary>
    /// Binds five entries per potion tier under sections "20.n", keyed by the tier's orb key, then
    /// makes every potion entry call AscensionPotions.Apply when it changes.
    /// </summary>
    private void ConfigurePotions()
    {
        int order = 0;
        foreach (PotionTier tier in AscensionPotions.Tiers)
        {
            string section = "20." + ++order + " - Potion " + tier.Orb.Label;
            PotionEnabled[tier.Orb.Key] = Bind(section, "Enabled", true, "Turns this potion on or off; potions already made still work.");
            // The default recipe is three of the tier's orb prefab plus five Honey.
            PotionCosts[tier.Orb.Key] = Bind(section, "Recipe", tier.Orb.Prefab + ":3,Honey:5", "Items to craft this potion base at the Ascension Cauldron, as Prefab:Amount,Prefab:Amount.");
            PotionYield[tier.Orb.Key] = Bind(section, "FermenterYield", 3, "Potions the Ascension Fermenter makes from one base.", new AcceptableValueRange<int>(1, 20));
            PotionBonus[tier.Orb.Key] = Bind(section, "ExperienceBonusPercent", tier.Bonus, "Extra XP from kills and activities while the potion is active; XP orbs are not affected.",
                new AcceptableValueRange<int>(1, 1000));
            PotionDuration[tier.Orb.Key] = Bind(section, "DurationMinutes", 10, "How long the potion lasts; only one XP potion can be active at a time.", new AcceptableValueRange<int>(1, 240));
        }
        foreach (ConfigEntry<string> cost in PotionCosts.Values) cost.SettingChanged += (_, _) => AscensionPotions.Apply();
        foreach (ConfigEntry<bool> enabled in PotionEnabled.Values) enabled.SettingChanged += (_, _) => AscensionPotions.Apply();
        // Duration, yield and bonus changes also go through AscensionPotions.Apply, as do recipe
        // and enable changes.
        foreach (ConfigEntry<int> value in PotionDuration.Values.Concat(PotionYield.Values).Concat(PotionBonus.Values)) value.SettingChanged += (_, _) => AscensionPotions.Apply();
    }

    /// <summary>
    /// Binds refining for levels 1 to 7. The chance defaults to 50 − (level − 1) × 5, so 50% at
    /// level 1 and 20% at level 7, and the cost defaults to Coins:(100 + level × 100), so Coins:200
    /// at level 1 and Coins:800 at level 7.
    /// </summary>
    private void ConfigureStoneRefining()
    {
        for (int level = 1; level < AscensionEvolutionStones.Count; level++)
        {
            string section = "18 - Evolution Stone Refining";
            string key = "EvolutionStone" + level;
            StoneRefineChance[level] = Bind(section, key + "ChancePercent", 50f - (level - 1) * 5f,
                "Chance of refining three Evolution Stones +" + level + " into one +" + (level + 1) + ".", new AcceptableValueRange<float>(0, 100));
            StoneRefineCost[level] = Bind(section, key + "Cost", "Coins:" + (100 + level * 100),
                "Cost of refining Evolution Stones +" + level + ", as Prefab:Amount,Prefab:Amount; disabled blocks it.");
            // A cost change clears the cached stone costs before invalidating rune data; a chance
            // change only invalidates.
            StoneRefineCost[level].SettingChanged += (_, _) =>
            {
                AscensionEvolutionStones.ResetCosts();
                AscensionRunes.Invalidate();
            };
            StoneRefineChance[level].SettingChanged += (_, _) => AscensionRunes.Invalidate();
        }
        // One to three of the stones used are destroyed when a refining fails.
        StonesLostOnFailure = Bind("18 - Evolution Stone Refining", "StonesLostOnFailure", 1,
            "Evolution Stones destroyed when a refining fails.", new AcceptableValueRange<int>(1, AscensionEvolutionStones.Refined));
        StonesLostOnFailure.SettingChanged += (_, _) => AscensionRunes.Invalidate();
    }

    /// <summary>
    /// Binds each rune's switch, drop, chance and value entries, then the eight Evolution Stones.
    /// The final loops make string edits reload rune data and switch edits invalidate it.
    /// </summary>
    private void ConfigureRunes()
    {
        int order = 0;
        foreach (RuneEffect effect in AscensionRunes.Effects)
        {
            // The two-digit format gives "21.01", "21.02", ... "21.10", so sections keep their
            // order past nine effects, unlike the orb and potion sections.
            string section = "21." + (++order).ToString("00") + " - Rune " + effect.Label;
            RuneEnabled[effect.Key] = Bind(section, "Enabled", true,
                "Turns this rune on or off; items that already have it lose the bonus while it is off.");
            BindDrops(section, effect.Key, effect.DropChance, effect.BossDropChance);
            // Nine comma-separated percentages, from +1 to +9; per its description the first value
            // is never used because runes drop at +1.
            RuneSuccessChances[effect.Key] = Bind(section, "SuccessChancesPercent", AscensionRunes.DefaultSuccess,
                "Chance to evolve the rune into each level from +1 to +9; the first value is unused because runes drop at +1.");
            RuneValues[effect.Key] = Bind(section, "Values", effect.Values, effect.Description + " Nine values, for +1 to +9.");
            // Only effects with these exact keys get the extra cooldown and boss entries.
            if (effect.Key == AscensionRunes.LastStand)
                RuneLastStandCooldown = Bind(section, "CooldownMinutes", "30,28,25,23,20,18,15,13,10",
                    "Wait before this rune can save the same item again, for +1 to +9.");
            if (effect.Key == AscensionRunes.Challenge)
                RuneChallengeBosses = Bind(section, "AffectsBosses", false, "Lets bosses gain the extra star too.");
        }
        // Stone n evolves runes from +n to +(n+1), and DefaultBiomes[stone − 1] supplies its
        // biomes, so that array needs eight entries.
        for (int stone = 1; stone <= AscensionEvolutionStones.Count; stone++)
        {
            string section = "22." + stone + " - " + AscensionEvolutionStones.Name(stone);
            StoneEnabled[stone] = Bind(section, "Enabled", true,
                "Turns this stone on or off; while off it does not drop and cannot evolve runes from +" + stone + " to +" + (stone + 1) + ".");
            // Default drop chances by tier: stones 1–3 drop at 1% from regular creatures and 10%
            // from bosses, 4–6 at 0.5% and 5%, 7–8 at 0.25% and 3%.
            float chance = stone <= 3 ? 1f : stone <= 6 ? .5f : .25f;
            float bossChance = stone <= 3 ? 10f : stone <= 6 ? 5f : 3f;
            BindDrops(section, AscensionEvolutionStones.Id(stone), chance, bossChance, AscensionEvolutionStones.DefaultBiomes[stone - 1]);
        }
        // Second handler on Enabled, alongside the one in Configure.
        Enabled.SettingChanged += (_, _) => AscensionRunes.Invalidate();
        foreach (ConfigEntry<bool> enabled in StoneEnabled.Values) enabled.SettingChanged += (_, _) => AscensionRunes.Invalidate();
        foreach (ConfigEntry<bool> enabled in RuneEnabled.Values) enabled.SettingChanged += (_, _) => AscensionRunes.Invalidate();
        // String entries trigger a full AscensionRunes.Reload, where switches only invalidate.
        // DropBiomes and DropAmount are already filled by both loops above, so edits to stone
        // drops reload rune data too.
        foreach (ConfigEntry<string> value in RuneSuccessChances.Values.Concat(RuneValues.Values).Concat(DropBiomes.Values).Concat(DropAmount.Values).Append(RuneLastStandCooldown))
            value.SettingChanged += (_, _) => AscensionRunes.Reload();
    }

    /// <summary>
    /// Binds the seven drop entries for one rune or stone id, all under that item's section.
    /// </summary>
    private void BindDrops(string section, string id, float chance, float bossChance,
        string biomes = AllBiomes)
    {
        DropChance[id] = Bind(section, "DropChancePercent", chance,
            "Chance for a regular creature killed in one of the drop biomes to drop this.", new AcceptableValueRange<float>(0, 100));
        BossDropChance[id] = Bind(section, "BossDropChancePercent", bossChance,
            "Chance for a boss killed in one of the drop biomes to drop this.", new AcceptableValueRange<float>(0, 100));
        DropBiomes[id] = Bind(section, "DropBiomes", biomes,
            "Biomes where this drops, from " + AllBiomes + "; empty means every biome.");
        // "1-1" drops exactly one item; per the description, a single number also works.
        DropAmount[id] = Bind(section, "DropAmount", "1-1", "How many drop at once, as Min-Max or a single number.");
        DropStarMultiplier[id] = Bind(section, "StarMultiplier", false,
            "Lets creature stars multiply the drop chance and amount, like vanilla drops.");
        DropOnePerPlayer[id] = Bind(section, "OnePerPlayer", false,
            "Drops one for each player on the server instead of DropAmount.");
        DropWorldScaling[id] = Bind(section, "WorldLootScaling", false,
            "Makes the amount follow the world's loot multiplier.");
    }

    /// <summary>
    /// Creates the ServerSync object that every Bind call needs. Because the minimum and current
    /// versions are equal and the mod is required, clients must have this exact version installed.
    /// </summary>
    private void SetupServerSync()
    {
        _configSync = new ConfigSync(ModGuid) { DisplayName = ModName, CurrentVersion = ModVersion, MinimumRequiredVersion = ModVersion, ModRequired = true };
        // Bound with Config.Bind instead of Bind, so it gets no sync tag and no rebuild handler;
        // ServerSync uses it as the lock switch for all synced entries.
        ConfigEntry<bool> lockConfiguration = Config.Bind("01 - General", "LockConfiguration", true,
            "Makes the server settings, XP tables, item requirements and guild quests override the clients' values.");
        _configSync.AddLockingConfigEntry(lockConfiguration);
        // Starts as an empty string, which OnServerTables ignores, so the default value never
        // replaces locally loaded tables.
        _experienceTables = new CustomSyncedValue<string>(_configSync, "ExperienceTables", "");
        _experienceTables.ValueChanged += OnServerTables;
    }

    /// <summary>
    /// Applies the tables carried by the synced value. Rejected or unreadable data is logged and
    /// the current tables stay in place, since ApplyTables restores them on failure.
    /// </summary>
    private void OnServerTables()
    {
        if (string.IsNullOrWhiteSpace(_experienceTables.Value)) return;
        try
        {
            SynchronizedTables? server = AscensionYaml.Reader.Deserialize<SynchronizedTables>(_experienceTables.Value);
            // A payload without Tables is ignored without a message; only a rejected table set is
            // logged here.
            if (server?.Tables is not null && !ApplyTables(server.Tables))
                Logger.LogError("Server XP tables rejected.");
        }
        catch (Exception error) { Logger.LogError("Server XP tables rejected: " + error.Message); }
    }

    /// <summary>
    /// Binds the socket rules, the ten socket chances and one cost string per socket biome. Each
    /// entry that affects rune data invalidates it when changed.
    /// </summary>
    private void ConfigureSockets()
    {
        SocketCostMode = Bind(CrystalSection, "SocketCostMode", AscensionSocketCost.CostsItems,
            "What a failed socket attempt does: ItemMayBreak breaks the item, CostsItems spends the materials, " +
            "BreakOrCost and BreakAndCost combine both.");
        SocketLimit = Bind(CrystalSection, "MaximumSockets", 3, "Maximum sockets that can be opened on an item.", new AcceptableValueRange<int>(1, AscensionSockets.Limit));
        SocketLimitByStation = Bind(CrystalSection, "LimitSocketsByCrystalLevel", false, "Also limits the sockets to the Rune Crystal level.");
        SocketBlacklist = Bind(CrystalSection, "SocketBlacklist", "", "Prefabs that never receive sockets, as Prefab,Prefab.");
        // The set is filled at once after binding, so it is current before any rune code reads it,
        // and it is refilled on every change.
        ReloadSocketBlacklist();
        SocketBlacklist.SettingChanged += (_, _) => ReloadSocketBlacklist();
        SocketExtraction = Bind(CrystalSection, "AllowRuneExtraction", true, "Lets players take runes out of sockets.");
        SocketExtractBreakChance = Bind(CrystalSection, "ExtractionBreakChancePercent", 0f, "Chance of destroying a rune when it is taken out or swapped.",
            new AcceptableValueRange<float>(0, 100));
        SocketRequireStation = Bind(CrystalSection, "RequireCrystalForRunes", false,
            "Only allows inserting, swapping and taking out runes while using the Rune Crystal.");
        SocketBiomeOverrides = Bind(CrystalSection, "SocketBiomeOverrides", "",
            "Sets which biome cost an item uses, as Prefab:Biome,Prefab:Biome, for example SwordIron:Swamp.");
        ReloadSocketBiomes();
        SocketBiomeOverrides.SettingChanged += (_, _) => ReloadSocketBiomes();
        SocketBaseRecovery = Bind(CrystalSection, "BreakBaseRecoveryPercent", 0,
            "Share of the item's base materials returned when a failed socket attempt breaks it.", new AcceptableValueRange<int>(0, 100));
        SocketUpgradeRecovery = Bind(CrystalSection, "BreakUpgradeRecoveryPercent", 0,
            "Share of the item's upgrade materials returned when a failed socket attempt breaks it.", new AcceptableValueRange<int>(0, 100));
        // Default chances: sockets 1–6 use 80 − i × 10 (80, 70, 60, 50, 40, 30); sockets 7–10 use
        // 55 − i × 5 (25, 20, 15, 10), where i is the zero-based index.
        for (int socket = 0; socket < AscensionSockets.Limit; socket++)
            SocketChances.Add(Bind("16 - Socket Chances", "Socket" + (socket + 1) + "Percent", socket <= 5 ? 80 - socket * 10 : 55 - socket * 5,
                "Chance of opening socket " + (socket + 1) + ".", new AcceptableValueRange<int>(0, 100)));
        // One entry per name in AscensionSocketMaterials.Biomes, with the matching default from
        // Defaults, so Defaults must be at least as long as Biomes.
        for (int biome = 0; biome < AscensionSocketMaterials.Biomes.Length; biome++)
            SocketCosts.Add(Bind("17 - Socket Costs", AscensionSocketMaterials.Biomes[biome], AscensionSocketMaterials.Defaults[biome],
                "Cost of each socket for items from this biome, as Prefab:Amount,Prefab:Amount separated by ; per socket; disabled blocks a socket."));
        SocketCostMode.SettingChanged += (_, _) => AscensionRunes.Invalidate();
        SocketLimit.SettingChanged += (_, _) => AscensionRunes.Invalidate();
        SocketLimitByStation.SettingChanged += (_, _) => AscensionRunes.Invalidate();
        SocketExtraction.SettingChanged += (_, _) => AscensionRunes.Invalidate();
        SocketExtractBreakChance.SettingChanged += (_, _) => AscensionRunes.Invalidate();
        foreach (ConfigEntry<int> chance in SocketChances) chance.SettingChanged += (_, _) => AscensionRunes.Invalidate();
        foreach (ConfigEntry<string> cost in SocketCosts) cost.SettingChanged += (_, _) => AscensionRunes.Invalidate();
    }

    /// <summary>
    /// Parses "Prefab:Biome" pairs and clears the map first, so removed overrides disappear. Biome
    /// names are compared with spaces removed and case ignored: "black forest" would match a listed
    /// "Black Forest" or "BlackForest".
    /// </summary>
    private static void ReloadSocketBiomes()
    {
        SocketBiomeByPrefab.Clear();
        foreach (string entry in SocketBiomeOverrides.Value.Split(','))
        {
            string[] pair = entry.Split(':');
            // Pieces without exactly one colon are skipped without a warning, including the single
            // empty piece an empty setting splits into.
            if (pair.Length != 2) continue;
            string prefab = pair[0].Trim();
            string biome = pair[1].Replace(" ", "").Trim();
            int match = Array.FindIndex(AscensionSocketMaterials.Biomes,
                name => string.Equals(name.Replace(" ", ""), biome, StringComparison.OrdinalIgnoreCase));
            // An empty prefab or unknown biome is reported and skipped; when a prefab repeats, the
            // last valid pair wins.
            if (prefab.Length == 0 || match < 0) Warn("Socket biome override ignored: " + entry.Trim());
            else SocketBiomeByPrefab[prefab] = match;
        }
        AscensionRunes.Invalidate();
    }

    /// <summary>
    /// Rebuilds the blocked set from a comma list, trimming each name and skipping empty pieces
    /// such as those from ",," or an empty setting.
    /// </summary>
    private static void ReloadSocketBlacklist()
    {
        SocketBlockedPrefabs.Clear();
        foreach (string entry in SocketBlacklist.Value.Split(','))
        {
            string prefab = entry.Trim();
            if (prefab.Length > 0) SocketBlockedPrefabs.Add(prefab);
        }
        AscensionRunes.Invalidate();
    }

    /// <summary>
    /// Binds the socket and refining entries first, then the build switches and costs of the three
    /// stations; any change to those six entries reapplies the station registry.
    /// </summary>
    private void ConfigureStations()
    {
        ConfigureSockets();
        ConfigureStoneRefining();
        StationEnabled = Bind(CrystalSection, "Enabled", true, "Lets the Rune Crystal be built with the hammer; existing crystals keep working.");
        StationBuildCost = Bind(CrystalSection, "BuildCost", "Stone:20,Flint:10,Resin:5", "Items to build the Rune Crystal, as Prefab:Amount,Prefab:Amount.");
        CauldronEnabled = Bind("13 - Potion Cauldron", "Enabled", true, "Lets the Ascension Cauldron be built with the hammer; existing cauldrons keep working.");
        CauldronBuildCost = Bind("13 - Potion Cauldron", "BuildCost", "Stone:20,Wood:10,LeatherScraps:5", "Items to build the Ascension Cauldron, as Prefab:Amount,Prefab:Amount.");
        FermenterEnabled = Bind("14 - Potion Fermenter", "Enabled", true, "Lets the Ascension Fermenter be built with the hammer; existing fermenters keep working.");
        FermenterBuildCost = Bind("14 - Potion Fermenter", "BuildCost", "Wood:30,Resin:10,LeatherScraps:5", "Items to build the Ascension Fermenter, as Prefab:Amount,Prefab:Amount.");
        // The fermentation time is limited to 1 second through 24 × 60 × 60 = 86,400 seconds.
        FermenterDuration = Bind("14 - Potion Fermenter", "FermentationSeconds", 2400, "Time the Ascension Fermenter takes to finish a batch; vanilla fermenters are unchanged.", new AcceptableValueRange<int>(1, 24 * 60 * 60));
        foreach (ConfigEntry<bool> enabled in new[] { StationEnabled, CauldronEnabled, FermenterEnabled }) enabled.SettingChanged += (_, _) => AscensionStationRegistry.Apply();
        foreach (ConfigEntry<string> cost in new[] { StationBuildCost, CauldronBuildCost, FermenterBuildCost }) cost.SettingChanged += (_, _) => AscensionStationRegistry.Apply();
    }

    /// <summary>
    /// Both the master switch and the guild switch must be on.
    /// </summary>
    internal static bool GuildsActive => Enabled.Value && GuildsEnabled.Value;
    internal static string GuildDirectory => Path.Combine(Paths.ConfigPath, ModName, "Guilds", "Data");

    /// <summary>
    /// The sync object goes to AscensionGuilds before the guild entries are bound.
    /// </summary>
    private void ConfigureGuilds()
    {
        AscensionGuilds.ConfigureSync(_configSync);
        GuildsEnabled = Bind("12 - Guilds", "Enabled", true,
            "Enables guilds and guild quests; turning it off keeps all guild and quest data.");
        GuildCapacity = Bind("12 - Guilds", "MemberLimit", 50, "Maximum members per guild; lowering it never removes members.", new AcceptableValueRange<int>(2, 500));
        GuildFriendlyFire = Bind("12 - Guilds", "FriendlyFire", false, "Allows damage between members of the same guild when PvP is on.");
        GuildSharedExperience = Bind("12 - Guilds", "SharedExperiencePercent", 50,
            "Share of the kill XP given to each nearby guild member when the leader turns sharing on; 0 disables it.", new AcceptableValueRange<int>(0, 100));
        QuestsEnabled = Bind("12 - Guilds", "QuestsEnabled", true,
            "Enables guild quests, read from BepInEx/config/VikingsAscension/Quests/Guilds.");
        QuestsActiveLimit = Bind("12 - Guilds", "QuestsActiveLimit", 2, "Maximum active quests per guild at the same time.", new AcceptableValueRange<int>(1, 10));
    }

    /// <summary>
    /// Creates BepInEx/config/VikingsAscension/Guilds/Data; an I/O or permission error only logs a
    /// warning, and startup goes on.
    /// </summary>
    private void EnsureGuildFolders()
    {
        try
        {
            Directory.CreateDirectory(GuildDirectory);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        { Warn("Could not create the guild folders. " + error.Message); }
    }

    internal static string QuestDirectory => Path.Combine(Paths.ConfigPath, ModName, "Quests", "Guilds");

    /// <summary>
    /// Passes the quest folder, a second folder under Guilds/Quests and the embedded quest models
    /// to QuestFiles.EnsureDirectory. I/O or permission errors only log a warning.
    /// </summary>
    private void EnsureQuestFolders()
    {
        try
        {
            QuestFiles.EnsureDirectory(QuestDirectory,
                Path.Combine(Paths.ConfigPath, ModName, "Guilds", "Quests"),
                AscensionConfigFiles.GuildQuestModels());
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        { Warn("Could not prepare guild quest files; existing files preserved. " + error.Message); }
    }

    /// <summary>
    /// Item requirements apply only when both the master switch and the requirements switch are on.
    /// </summary>
    internal static bool RequirementsActive => Enabled.Value && RequirementsEnabled.Value;
    private string RequirementsDirectory => Path.Combine(Paths.ConfigPath, ModName, "Requirements");

    /// <summary>
    /// Binds the requirement switches, loads and publishes the local rule files, then watches the
    /// folder. The two try blocks are separate, so a bad file still leaves the watcher running to
    /// pick up a corrected one.
    /// </summary>
    private void SetupRequirements()
    {
        RequirementsEnabled = Bind("11 - Item Requirements", "Enabled", true,
            "Enables item use and building requirements and the requirements window; turning it off keeps the YAML files.");
        ClassRestrictions = Bind("11 - Item Requirements", "ClassRestrictions", true,
            "Enforces the primary classes listed in classes; affinity classes do not count.");
        ClassPointRequirements = Bind("11 - Item Requirements", "ClassPointRequirements", true,
            "Enforces the combat point conditions in anyOf and allOf.");
        ExplorationPointRequirements = Bind("11 - Item Requirements", "ExplorationPointRequirements", true,
            "Enforces the exploration point conditions in anyOf and allOf.");
        AttributePointRequirements = Bind("11 - Item Requirements", "AttributePointRequirements", true,
            "Enforces the Strength, Dexterity and Intelligence point conditions in anyOf and allOf.");
        BlockedItems = Bind("11 - Item Requirements", "BlockedItems", true,
            "Enforces blocked: true, which prevents use and building and hides the recipes.");
        // These five toggles only refresh requirement checks, on top of the rebuild handler from
        // Bind.
        foreach (ConfigEntry<bool> setting in new[] { ClassRestrictions, ClassPointRequirements, ExplorationPointRequirements, AttributePointRequirements, BlockedItems })
            setting.SettingChanged += (_, _) => AscensionRequirements.Refresh();
        _itemRequirements = new CustomSyncedValue<string>(_configSync, "ItemRequirements", "");
        _itemRequirements.ValueChanged += ReceiveRequirements;
        try
        {
            SynchronizedTables files = ReadRequirementFiles();
            ApplyRequirements(files);
            // Reached only when ApplyRequirements did not throw, so rejected local files are never
            // published as this instance's value.
            _itemRequirements.AssignLocalValue(AscensionYaml.Writer.Serialize(files));
        }
        catch (Exception error) { Warn("Could not initialize item requirement files: " + error.Message); }
        try
        {
            // Creating the folder here means the watcher constructor finds it, even if the read
            // above failed.
            Directory.CreateDirectory(RequirementsDirectory);
            _requirementsWatcher = new FileSystemWatcher(RequirementsDirectory, "*.yml")
            {
                SynchronizingObject = ThreadingHelper.SynchronizingObject,
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite
            };
            _requirementsWatcher.Changed += RequirementsChanged;
            _requirementsWatcher.Created += RequirementsChanged;
            _requirementsWatcher.Deleted += RequirementsChanged;
            _requirementsWatcher.Renamed += RequirementsChanged;
            _requirementsWatcher.EnableRaisingEvents = true;
        }
        catch (Exception error) { Warn("Automatic item requirement reload unavailable: " + error.Message); }
    }

    /// <summary>
    /// Seeds the folder with the model files only when it holds no .yml file at all. Deleting one
    /// model file while others remain does not bring it back.
    /// </summary>
    private SynchronizedTables ReadRequirementFiles()
    {
        Directory.CreateDirectory(RequirementsDirectory);
        if (Directory.GetFiles(RequirementsDirectory, "*.yml").Length == 0)
        {
            // If every .yml is deleted while the game runs, the next reload writes the models
            // again, and those writes raise watcher events that schedule one more reload.
            File.WriteAllText(Path.Combine(RequirementsDirectory, "items.yml"), AscensionConfigFiles.Model("requirements.yml"));
            foreach (KeyValuePair<string, string> model in AscensionConfigFiles.RequirementModels())
                File.WriteAllText(Path.Combine(RequirementsDirectory, model.Key), model.Value);
        }
        return new SynchronizedTables { Tables = AscensionConfigFiles.ReadAll(RequirementsDirectory) };
    }

    /// <summary>
    /// Throws when Tables is null, which the callers catch and log, keeping the previous rules.
    /// </summary>
    private static void ApplyRequirements(SynchronizedTables data)
    {
        if (data.Tables is null) throw new InvalidDataException("Missing item requirements.");
        AscensionRequirements.Apply(AscensionRequirementRules.Parse(data.Tables, AscensionYaml.Reader, AscensionRequirementRules.Keys));
    }

    /// <summary>
    /// Same 0.5 s debounce as the XP tables; only the instance that owns the configuration reacts
    /// to local file edits.
    /// </summary>
    private void RequirementsChanged(object sender, FileSystemEventArgs args)
    {
        if (!_configSync.IsSourceOfTruth) return;
        CancelInvoke(nameof(ReloadRequirements));
        Invoke(nameof(ReloadRequirements), .5f);
    }

    /// <summary>
    /// The ownership check is repeated because it can change between scheduling and running, for
    /// example after connecting to a server.
    /// </summary>
    private void ReloadRequirements()
    {
        if (!_configSync.IsSourceOfTruth) return;
        try
        {
            SynchronizedTables files = ReadRequirementFiles();
            ApplyRequirements(files);
            // Published only after the rules were applied; assigning Value sends them to connected
            // clients.
            _itemRequirements.Value = AscensionYaml.Writer.Serialize(files);
        }
        catch (Exception error) { Warn("Item requirements rejected; previous rules retained: " + error.Message); }
    }

    /// <summary>
    /// Applies rules received through sync. An empty value is ignored, and a YAML document that
    /// deserializes to null is treated as an error, so the previous rules stay in force.
    /// </summary>
    private void ReceiveRequirements()
    {
        if (string.IsNullOrWhiteSpace(_itemRequirements.Value)) return;
        try
        {
            SynchronizedTables data = AscensionYaml.Reader.Deserialize<SynchronizedTables>(_itemRequirements.Value) ?? throw new InvalidDataException("Missing item requirement tables.");
            ApplyRequirements(data);
        }
        catch (Exception error) { Warn("Server item requirements rejected; previous rules retained: " + error.Message); }
    }
}
