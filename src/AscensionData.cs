/*
 * Hooks game startup so that network prefabs are registered before the scene's own Awake runs, and
 * items, runes, stations, potions and mechanics are registered after an object database wakes or
 * copies another. Cost strings become piece requirements, and any bad entry rejects the whole
 * list. Settings tables are YAML text keyed by file name. A new folder is first seeded with
 * embedded defaults, then every .yml file in it is read, each capped at 2 MB.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using YamlDotNet.Serialization;
using YamlDotNet.Serialization.NamingConventions;

namespace VikingsAscension
{
    /// <summary>
    /// Runs as a prefix, so the prefabs are added before ZNetScene.Awake itself executes.
    /// </summary>
    [HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.Awake))]
    internal static class AscensionRegistrationNetwork
    {
        [HarmonyPrefix] private static void Prefix(ZNetScene __instance) => AscensionRegistration.Network(__instance);
    }

    [HarmonyPatch(typeof(ObjectDB), nameof(ObjectDB.Awake))] internal static class AscensionRegistrationItems
    { [HarmonyPostfix] private static void Postfix(ObjectDB __instance) => AscensionRegistration.Items(__instance); }
    /// <summary>
    /// Also patched on CopyOtherDB so that a database filled by copying gets the same registrations
    /// as one built in Awake, which means Items may be called more than once.
    /// </summary>
    [HarmonyPatch(typeof(ObjectDB), nameof(ObjectDB.CopyOtherDB))] internal static class AscensionRegistrationItemsCopy
    { [HarmonyPostfix] private static void Postfix(ObjectDB __instance) => AscensionRegistration.Items(__instance); }

    internal static class AscensionRegistration
    {
        internal static void Network(ZNetScene scene)
        {
            AscensionOrbs.RegisterNetwork(scene);
            AscensionRuneRegistry.RegisterNetwork(scene);
            AscensionStationRegistry.RegisterNetwork(scene);
            AscensionPotions.RegisterNetwork(scene);
        }
        internal static void Items(ObjectDB database)
        {
            AscensionOrbs.RegisterItems(database);
            AscensionRuneRegistry.RegisterItems(database);
            AscensionStationRegistry.RegisterPieces(database);
            AscensionPotions.RegisterItems(database);
            AscensionMechanics.Register(database);
        }
    }

    internal static class AscensionCosts
    {
        /// <summary>
        /// Expects "prefab:amount" entries separated by commas. For example, "Wood:10, Stone:5"
        /// gives two requirements of 10 and 5. Empty text yields an empty array, while any one bad
        /// entry makes the result null rather than a partial list.
        /// </summary>
        internal static Piece.Requirement[] Parse(ObjectDB database, string text, string owner)
        {
            List<Piece.Requirement> requirements = new List<Piece.Requirement>();
            foreach (string part in text.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] pair = part.Split(':'); ItemDrop item = pair.Length == 2 ? database.GetItemPrefab(pair[0].Trim())?.GetComponent<ItemDrop>() : null;
                // When pair does not have two pieces, item is null, so the || stops before pair[1]
                // is read. Amounts of zero or below are rejected.
                if (item == null || !int.TryParse(pair[1].Trim(), out int amount) || amount < 1)
                { AscensionPlugin.Warn(owner + " ignored, invalid entry: " + part.Trim()); return null; }
                requirements.Add(new Piece.Requirement { m_resItem = item, m_amount = amount, m_recover = true });
            }
            return requirements.ToArray();
        }
    }

    public sealed class SynchronizedTables { public Dictionary<string, string> Tables { get; set; } = new Dictionary<string, string>(); }

    internal static class AscensionYaml
    {
        /// <summary>
        /// Both use camelCase, so YAML keys are read into and written from properties under
        /// camelCase names.
        /// </summary>
        internal static readonly IDeserializer Reader = new DeserializerBuilder().WithNamingConvention(CamelCaseNamingConvention.Instance).Build();
        internal static readonly ISerializer Writer = new SerializerBuilder().WithNamingConvention(CamelCaseNamingConvention.Instance).Build();
    }

    internal static class AscensionConfigFiles
    {
        /// <summary>
        /// 2 * 1024 * 1024 = 2,097,152 bytes, checked for each file in ReadAll.
        /// </summary>
        internal const long MaxSize = 2 * 1024 * 1024;
        internal static string Model(string name)
        {
            using (Stream stream = typeof(AscensionConfigFiles).Assembly.GetManifestResourceStream("VikingsAscension.Defaults." + name))
            { if (stream == null) throw new InvalidDataException("Missing embedded model: " + name); using (StreamReader reader = new StreamReader(stream)) return reader.ReadToEnd(); }
        }
        internal static Dictionary<string, string> RequirementModels() => Embedded("VikingsAscension.Requirements.");
        internal static Dictionary<string, string> GuildQuestModels() => Embedded("VikingsAscension.Quests.Guilds.");
        /// <summary>
        /// Keys are resource names with the prefix stripped and compare case-insensitively, so a
        /// later name differing only by case overwrites an earlier one.
        /// </summary>
        private static Dictionary<string, string> Embedded(string prefix)
        { Assembly assembly = typeof(AscensionConfigFiles).Assembly; Dictionary<string, string> models = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string name in assembly.GetManifestResourceNames().Where(name => name.StartsWith(prefix, StringComparison.Ordinal)))
            using (Stream stream = assembly.GetManifestResourceStream(name)) using (StreamReader reader = new StreamReader(stream)) models[name.Substring(prefix.Length)] = reader.ReadToEnd();
            return models; }
        /// <summary>
        /// Appends .yml to each name, so "items" gives the key "items.yml". Names that are equal
        /// apart from case make ToDictionary throw.
        /// </summary>
        internal static Dictionary<string, string> Models(IEnumerable<string> names) => names.ToDictionary(name => name + ".yml", name => Model(name + ".yml"), StringComparer.OrdinalIgnoreCase);

        internal static Dictionary<string, string> ReadAll(string directory, IEnumerable<string> defaults = null)
        {
            // Existence is checked before creation, so defaults are written only into a folder
            // that did not exist, and an existing folder, even an empty one, is left unseeded.
            bool created = !Directory.Exists(directory); Directory.CreateDirectory(directory);
            if (created) foreach (KeyValuePair<string, string> model in Models(defaults)) File.WriteAllText(Path.Combine(directory, model.Key), model.Value);
            Dictionary<string, string> tables = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Files are read in case-insensitive name order and keyed by file name. One oversized
            // file throws and aborts the whole read.
            foreach (string path in Directory.GetFiles(directory, "*.yml").OrderBy(path => path, StringComparer.OrdinalIgnoreCase))
            { if (new FileInfo(path).Length > MaxSize) throw new InvalidDataException(Path.GetFileName(path) + " exceeds 2 MB."); tables[Path.GetFileName(path)] = File.ReadAllText(path); }
            return tables;
        }
    }
}
