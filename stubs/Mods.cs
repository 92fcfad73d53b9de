// Stand-ins for other code the mod names: the Localizer library (LocalizationManager), the
// platform layer (Splatform) and the optional archer mod's quiver API (Vikings_Archer).
// Also the optional creature level mod (CreatureLevelControl.API), which is absent until a host marks it loaded.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using YamlDotNet.Serialization;

namespace LocalizationManager
{
    /// <summary>Outside translation loader: adds the calling plug-in's embedded translation files
    /// (resources ending in "Language.yml", each line key: text) to the game's words, English
    /// first, then the selected language over it.</summary>
    public static class Localizer
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Load()
        {
            Assembly plugin = Assembly.GetCallingAssembly();
            foreach (string language in new[] { "English", Localization.instance.GetSelectedLanguage() }.Distinct())
                foreach (string resource in plugin.GetManifestResourceNames().Where(name => name.EndsWith(language + ".yml")))
                {
                    using StreamReader reader = new StreamReader(plugin.GetManifestResourceStream(resource));
                    foreach (KeyValuePair<string, string> word in new DeserializerBuilder().Build().Deserialize<Dictionary<string, string>>(reader) ?? new Dictionary<string, string>())
                        Localization.instance.AddWord(word.Key, word.Value);
                }
        }
    }
}

namespace Splatform
{
    /// <summary>A user platform such as "Steam".</summary>
    public readonly struct Platform : IEquatable<Platform>
    {
        private readonly string _name;
        public Platform(string name) => _name = name ?? "";
        public bool Equals(Platform other) => ToString() == other.ToString();
        public override bool Equals(object obj) => obj is Platform other && Equals(other);
        public override int GetHashCode() => ToString().GetHashCode();
        public override string ToString() => _name ?? "";
    }

    /// <summary>A platform user id, written as "Platform_UserID" (e.g. "Steam_76561190000000000").</summary>
    public readonly struct PlatformUserID : IEquatable<PlatformUserID>
    {
        public readonly Platform m_platform;
        public readonly string m_userID;

        public PlatformUserID(Platform platform, string userID)
        {
            m_platform = platform;
            m_userID = userID ?? "";
        }

        /// <summary>Parses the combined "Platform_UserID" form.</summary>
        public PlatformUserID(string platformCombinedUserID)
        {
            string text = platformCombinedUserID ?? "";
            int split = text.IndexOf('_');
            m_platform = new Platform(split > 0 ? text.Substring(0, split) : "");
            m_userID = split > 0 ? text.Substring(split + 1) : text;
        }

        public bool Equals(PlatformUserID other) => m_platform.Equals(other.m_platform) && m_userID == other.m_userID;
        public override bool Equals(object obj) => obj is PlatformUserID other && Equals(other);
        public override int GetHashCode() => HashCode.Combine(m_platform, m_userID);
        public override string ToString() => m_platform + "_" + m_userID;
    }

    public interface IUser
    {
        PlatformUserID PlatformUserID { get; }
    }

    public interface IDistributionPlatform
    {
        IUser LocalUser { get; }
    }

    public static class PlatformManager
    {
        /// <summary>The store platform the game runs on; null until the host sets one.</summary>
        public static IDistributionPlatform DistributionPlatform { get; set; }
    }
}

namespace Vikings_Archer
{
    /// <summary>
    /// The archer mod's quiver API. It keeps the registered validators; there is no quiver here, so
    /// no quiver ammo is ever found. ClearInvalidEquippedArrow unequips equipped ammo that a
    /// validator rejects.
    /// </summary>
    public static class VikingsArcherQuiverAPI
    {
        private static readonly Dictionary<string, Func<ItemDrop.ItemData, bool>> Validators = new Dictionary<string, Func<ItemDrop.ItemData, bool>>();

        public static bool RegisterAmmoValidator(string id, Func<ItemDrop.ItemData, bool> validator)
        {
            if (string.IsNullOrEmpty(id) || validator == null) return false;
            Validators[id] = validator;
            return true;
        }

        public static bool UnregisterAmmoValidator(string id) => id != null && Validators.Remove(id);

        public static void ClearInvalidEquippedArrow(Player player)
        {
            if (!player) return;
            ItemDrop.ItemData ammo = player.GetAmmoItem();
            if (ammo == null) return;
            foreach (Func<ItemDrop.ItemData, bool> validator in Validators.Values)
                if (!validator(ammo)) { player.UnequipItem(ammo, false); return; }
        }

        public static bool TryFindRawEquippedQuiverAmmo(Humanoid player, string ammoType, out ItemDrop.ItemData item)
        {
            item = null;
            return false;
        }
    }
}

namespace CreatureLevelControl
{
    /// <summary>Optional creature level mod; not installed unless the host sets Loaded (and Enabled for its level rules).</summary>
    public static class API
    {
        public static bool Loaded;
        public static bool Enabled;
        public static bool IsLoaded() => Loaded;
        public static bool IsEnabled() => Loaded && Enabled;
    }
}
