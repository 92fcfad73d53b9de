/*
 * Turns creature deaths into biome-matched experience orbs. Loaded fetches the nine orb prefabs
 * once, attaches the hover behaviour and records each orb's consume status effect. RegisterNetwork
 * and RegisterItems then put them into the scene and item database. A postfix on drop generation
 * calls AddDrops, which picks the tier from the biome at the creature's origin and rolls the
 * configured chances. Further patches block eating unless progression is ready and experience
 * isn't full, grant experience after a successful eat and append the amount to the tooltip.
 * AscensionOrbFloat keeps dropped orbs hovering above ground or water.
 */
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
namespace VikingsAscension {
    internal static class AscensionOrbs {
        /// <summary>
        /// Each Key derives the prefab name, item token and config lookups, for example "swamp"
        /// gives va_orb_swamp and $va_orb_swamp. AscensionPotions pairs its bonus list with these
        /// tiers by index, so the order matters there. Experience is the fallback when no config
        /// entry exists.
        /// </summary>
        internal static readonly OrbTier[] Tiers = new OrbTier[] {
            new OrbTier {
                Key = "meadows",
                Label = "Meadows",
                Experience = 300,
                Biomes = new Heightmap.Biome[] { Heightmap.Biome.Meadows }
            },
            new OrbTier {
                Key = "blackforest",
                Label = "Black Forest",
                Experience = 600,
                Biomes = new Heightmap.Biome[] { Heightmap.Biome.BlackForest }
            },
            new OrbTier {
                Key = "swamp",
                Label = "Swamp",
                Experience = 1000,
                Biomes = new Heightmap.Biome[] { Heightmap.Biome.Swamp }
            },
            new OrbTier {
                Key = "ocean",
                Label = "Ocean",
                Experience = 1500,
                Biomes = new Heightmap.Biome[] { Heightmap.Biome.Ocean }
            },
            new OrbTier {
                Key = "mountain",
                Label = "Mountain",
                Experience = 2000,
                Biomes = new Heightmap.Biome[] { Heightmap.Biome.Mountain }
            },
            new OrbTier {
                Key = "plains",
                Label = "Plains",
                Experience = 4000,
                Biomes = new Heightmap.Biome[] { Heightmap.Biome.Plains }
            },
            new OrbTier {
                Key = "mistlands",
                Label = "Mistlands",
                Experience = 8000,
                Biomes = new Heightmap.Biome[] { Heightmap.Biome.Mistlands }
            },
            new OrbTier {
                Key = "ashlands",
                Label = "Ashlands",
                Experience = 16000,
                Biomes = new Heightmap.Biome[] { Heightmap.Biome.AshLands }
            },
            new OrbTier {
                Key = "deepnorth",
                Label = "Deep North",
                Experience = 32000,
                Biomes = new Heightmap.Biome[] { Heightmap.Biome.DeepNorth }
            }
        };
        /// <summary>
        /// An orb item is recognised only when its shared m_name equals "$va_orb_" plus Key. A
        /// duplicate Key would make ToDictionary throw during type initialisation.
        /// </summary>
        private static readonly Dictionary<string, OrbTier> ByToken = Tiers.ToDictionary(tier => tier.Token);
        /// <summary>
        /// Flattens every tier's biome list into biome-to-tier pairs. A biome claimed by two tiers
        /// would throw here, and a biome with no tier produces no orb.
        /// </summary>
        private static readonly Dictionary<Heightmap.Biome, OrbTier> ByBiome = Tiers.SelectMany(
            tier => tier.Biomes.Select(biome => new {
                biome,
                tier
            })
        ).ToDictionary(pair => pair.biome, pair => pair.tier);
        private static readonly List<GameObject> Prefabs = new List<GameObject>();
        /// <summary>
        /// Maps each orb prefab to its consume effect. The map keeps the effect even after
        /// ApplyCooldown detaches it from the item, so a later config change can attach it again.
        /// </summary>
        private static readonly Dictionary<ItemDrop, StatusEffect> Cooldowns = new Dictionary<ItemDrop, StatusEffect>();
        /// <summary>
        /// The cache is filled only while it is empty. If every asset failed to load, it retries on
        /// the next call. Missing assets are skipped, so the list can hold fewer than nine prefabs.
        /// </summary>
        private static List<GameObject> Loaded() {
            if (Prefabs.Count == 0) {
                foreach (OrbTier tier in Tiers) {
                    GameObject asset = AscensionAssets.Prefab(tier.Prefab);
                    if (asset != null) {
                        // Prefabs are shared, so the hover component is added only once per
                        // prefab.
                        if (!asset.GetComponent<AscensionOrbFloat>()) {
                            asset.AddComponent<AscensionOrbFloat>();
                        }
                        ItemDrop orb = asset.GetComponent<ItemDrop>();
                        // The effect is captured here, before ApplyCooldown may set the item's
                        // reference to null.
                        if (orb && orb.m_itemData.m_shared.m_consumeStatusEffect) {
                            Cooldowns[orb] = orb.m_itemData.m_shared.m_consumeStatusEffect;
                        }
                        Prefabs.Add(asset);
                    }
                }
            }
            return Prefabs;
        }
        internal static void RegisterNetwork(ZNetScene scene) {
            foreach (GameObject prefab in Loaded()) {
                if (!scene.m_prefabs.Contains(prefab)) {
                    scene.m_prefabs.Add(prefab);
                }
            }
        }
        internal static void RegisterItems(ObjectDB database) {
            // Returns early until the database holds the game's items, meaning the list is
            // non-empty and the Amber prefab resolves.
            if (database.m_items.Count == 0 || database.GetItemPrefab("Amber") == null) {
                return;
            }
            bool dirty = false;
            foreach (GameObject prefab in Loaded()) {
                if (!database.m_items.Contains(prefab)) {
                    database.m_items.Add(prefab);
                    dirty = true;
                }
            }
            // UpdateRegisters rebuilds the database lookups, and it runs only when a prefab was
            // actually added.
            if (dirty) {
                database.UpdateRegisters();
            }
            // Effects are registered from Cooldowns, not from the items, so they stay in the
            // database even when ApplyCooldown has detached them.
            ApplyCooldown();
            foreach (StatusEffect cooldown in Cooldowns.Values) {
                if (!database.m_StatusEffects.Contains(cooldown)) {
                    database.m_StatusEffects.Add(cooldown);
                }
            }
        }
        /// <summary>
        /// Copies each orb's configured cooldown into its effect's m_ttl, using 0 when there is no
        /// entry. A value above zero keeps the effect attached, so an entry of 30 gives m_ttl 30. A
        /// value of 0 removes it from the item, so eating that orb applies no cooldown effect.
        /// </summary>
        internal static void ApplyCooldown() {
            // Called for its side effect of filling Cooldowns before the loop reads it.
            Loaded();
            foreach (KeyValuePair<ItemDrop, StatusEffect> pair in Cooldowns) {
                if (pair.Key && pair.Value && TryFind(pair.Key.m_itemData, out OrbTier tier)) {
                    float ttl = AscensionPlugin.OrbCooldown.TryGetValue(tier.Key, out ConfigEntry<int> entry) ? entry.Value : 0;
                    pair.Value.m_ttl = ttl;
                    pair.Key.m_itemData.m_shared.m_consumeStatusEffect = ttl > 0f ? pair.Value : null;
                }
            }
        }
        internal static bool TryFind(ItemDrop.ItemData item, out OrbTier tier) {
            tier = null;
            return item != null && ByToken.TryGetValue(item.m_shared.m_name, out tier);
        }
        internal static int Experience(OrbTier tier) {
            return AscensionPlugin.OrbExperience.TryGetValue(tier.Key, out ConfigEntry<int> entry)
                ? entry.Value
                : tier.Experience;
        }
        /// <summary>
        /// The guards run cheapest first. Players and tamed creatures never drop orbs, and neither
        /// do creatures without AscensionDamageCredit credit or any creature when the world
        /// generator isn't available.
        /// </summary>
        internal static void AddDrops(CharacterDrop drop, List<KeyValuePair<GameObject, int>> drops) {
            Character character = drop.m_character;
            if (!AscensionPlugin.Enabled.Value || !character || character.IsPlayer() || character.IsTamed()) {
                return;
            }
            if (!AscensionDamageCredit.Credited(character) || WorldGenerator.instance == null) {
                return;
            }
            // The tier comes from the biome at the point returned by AscensionRuneDrops.Origin. An
            // unmapped biome drops nothing.
            if (!ByBiome.TryGetValue(
                WorldGenerator.instance.GetBiome(AscensionRuneDrops.Origin(character)),
                out OrbTier tier)) {
                return;
            }
            if (!AscensionPlugin.OrbEnabled[tier.Key].Value) {
                return;
            }
            // Matches by prefab name, so an orb whose asset failed to load is silently skipped.
            GameObject prefab = Loaded().FirstOrDefault(item => item.name == tier.Prefab);
            if (!prefab) {
                return;
            }
            bool boss = character.IsBoss();
            float chance = boss
                ? AscensionPlugin.OrbBossDropChance[tier.Key].Value
                : AscensionPlugin.OrbDropChance[tier.Key].Value;
            // Chance is a percentage and Random.value lies in [0,1]. With chance 25, a roll of 0.2
            // gives 20, which drops, and 0.3 gives 30, which doesn't. A chance of 0 never drops.
            if (UnityEngine.Random.value * 100f >= chance) {
                return;
            }
            // Unity's integer Range excludes its upper bound, so the +1 makes the configured
            // maximum reachable. A maximum of 3 yields 1, 2 or 3, while normal creatures always
            // drop exactly one orb.
            int amount = boss
                ? UnityEngine.Random.Range(1, AscensionPlugin.OrbBossMaxAmount[tier.Key].Value + 1)
                : 1;
            drops.Add(new KeyValuePair<GameObject, int>(prefab, amount));
        }
    }
    /// <summary>
    /// Hover behaviour for dropped orbs. The constants set a rest height of 1 unit, a bob of plus
    /// or minus 0.1 and a vertical spring gain of 4. Horizontal velocity keeps 90% per physics
    /// step, and the sound window is two seconds.
    /// </summary>
    internal sealed class AscensionOrbFloat : MonoBehaviour {
        private const float Height = 1f;
        private const float Amplitude = 0.1f;
        private const float Frequency = 1.6f;
        private const float Lift = 4f;
        private const float Drag = 0.9f;
        private const float FreshSeconds = 2f;
        private ZNetView _view;
        private Rigidbody _body;
        private AudioSource _sound;
        private float _phase;
        private void Awake() {
            _view = GetComponent<ZNetView>();
            _body = GetComponent<Rigidbody>();
            _sound = GetComponent<AudioSource>();
            // A random phase in [0, 2π) keeps orbs dropped together from bobbing in unison.
            _phase = UnityEngine.Random.value * Mathf.PI * 2f;
            if (_sound && Fresh()) {
                _sound.Play();
            }
        }
        /// <summary>
        /// Returns true when the network clock says the orb spawned under two seconds ago, so the
        /// drop sound plays for new drops but not for older orbs loaded into view. When no spawn
        /// time is stored, the orb counts as fresh.
        /// </summary>
        private bool Fresh() {
            if (!_view || !_view.IsValid() || !ZNet.instance) {
                return false;
            }
            long spawned = _view.GetZDO().GetLong(ZDOVars.s_spawnTime, 0L);
            if (spawned != 0L) {
                // The ZDO holds the spawn time as DateTime ticks, hence new DateTime(spawned).
                return (ZNet.instance.GetTime() - new DateTime(spawned)).TotalSeconds < FreshSeconds;
            }
            return true;
        }
        private void FixedUpdate() {
            // Only the owning client drives the physics, so several clients never fight over the
            // same body.
            if (!_body || !_view || !_view.IsValid() || !_view.IsOwner() || !ZoneSystem.instance) {
                return;
            }
            Vector3 position = _body.position;
            // Solid height is tried first, with the plain ground height as the fallback when the
            // solid probe finds nothing.
            if (!ZoneSystem.instance.GetSolidHeight(position, out float ground, 1)) {
                ground = ZoneSystem.instance.GetGroundHeight(position);
            }
            // Taking the maximum with the water level makes orbs over the ocean hover above the
            // surface instead of the seabed.
            ground = Mathf.Max(ground, ZoneSystem.instance.m_waterLevel);
            float target = ground + Height + Mathf.Sin(Time.time * Frequency + _phase) * Amplitude;
            Vector3 velocity = _body.linearVelocity;
            // The vertical velocity is proportional to the height error, so being 0.5 below the
            // target gives 2 upward. Horizontal drift decays by 10% per step until the orb
            // settles.
            _body.linearVelocity = new Vector3(velocity.x * Drag, (target - position.y) * Lift, velocity.z * Drag);
            // Spin is cancelled and the rotation snapped to identity so the orb always stays
            // upright.
            _body.angularVelocity = Vector3.zero;
            if (transform.rotation != Quaternion.identity) {
                _body.MoveRotation(Quaternion.identity);
            }
        }
    }
    internal sealed class OrbTier {
        internal int Experience;
        internal string Prefab => "va_orb_" + Key;
        internal string Token => "$va_orb_" + Key;
        internal string Key = "";
        internal string Label = "";
        internal Heightmap.Biome[] Biomes = new Heightmap.Biome[0];
    }
    [HarmonyPatch(typeof(CharacterDrop), "GenerateDropList")]
    internal static class AscensionOrbDrop {
        /// <summary>
        /// Priority 200 is below Harmony's normal 400, so this postfix runs after normal-priority
        /// postfixes have shaped the list.
        /// </summary>
        [HarmonyPriority(Priority.Low)]
        [HarmonyPostfix]
        static void Postfix(CharacterDrop __instance, List<KeyValuePair<GameObject, int>> __result) {
            AscensionOrbs.AddDrops(__instance, __result);
        }
    }
    [HarmonyPatch(typeof(Player), "CanConsumeItem")]
    internal static class AscensionOrbConsumable {
        [HarmonyPostfix]
        static void Postfix(Player __instance, ItemDrop.ItemData item, ref bool __result) {
            // Only the local player eating an orb that the game already allows is checked.
            if (!__result || __instance != Player.m_localPlayer || !AscensionOrbs.TryFind(item, out _)) {
                return;
            }
            // Eating is allowed only while the mod is enabled, progression is ready and experience
            // isn't full. In every other case a centre message is shown and the consume is
            // refused.
            if (AscensionPlugin.Enabled.Value && AscensionProgression.Ready && !AscensionProgression.ExperienceFull) {
                return;
            }
            __instance.Message(MessageHud.MessageType.Center, "$va_orb_unusable", 0, null, false);
            __result = false;
        }
    }
    [HarmonyPatch(typeof(Player), "ConsumeItem")]
    internal static class AscensionOrbConsume {
        [HarmonyPostfix]
        static void Postfix(Player __instance, ItemDrop.ItemData item, bool __result) {
            // Experience is granted only after the game reports a successful consume, with the
            // popup placed 1.5 units above the player.
            if (!__result || __instance != Player.m_localPlayer || !AscensionOrbs.TryFind(item, out OrbTier tier)) {
                return;
            }
            AscensionProgression.AddExperience(AscensionOrbs.Experience(tier), __instance.transform.position + Vector3.up * 1.5f);
            AscensionAudio.Play(UnityEngine.Random.value < 0.5f ? "orb_use_01" : "orb_use_02", 0.08f);
        }
    }
    /// <summary>
    /// The explicit parameter list targets one specific GetTooltip overload.
    /// </summary>
    [HarmonyPatch(typeof(ItemDrop.ItemData), "GetTooltip", new Type[] { typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool) })]
    internal static class AscensionOrbTooltip {
        [HarmonyPostfix]
        static void Postfix(ItemDrop.ItemData item, ref string __result) {
            if (AscensionOrbs.TryFind(item, out OrbTier tier)) {
                // The orb's current experience value, including any config override, is appended
                // as a coloured line below the game's tooltip.
                __result = __result + "\n\n<color=#F0C060>" + AscensionKit.L("$va_orb_tooltip", new string[] { AscensionOrbs.Experience(tier).ToString() }) + "</color>";
            }
        }
    }
}
