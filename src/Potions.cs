/*
 * Builds one experience potion tier per orb tier, each with a mead base prefab and a finished
 * potion prefab. RegisterItems adds them and their consume effects to the item database, borrows
 * shaders from the vanilla mead base and creates cauldron recipes. Apply then pushes config into
 * recipe costs, enablement, effect durations and tooltips. A Fermenter Awake prefix gives the
 * mod's fermenter base-to-potion conversions. Multiplier reports the experience factor while a
 * potion effect is active.
 */
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace VikingsAscension {
    internal static class AscensionPotions {
        private const string VanillaBase = "MeadBaseHealthMinor";
        /// <summary>
        /// Read by index alongside AscensionOrbs.Tiers, so there must be at least as many bonuses
        /// as orb tiers or type initialisation throws.
        /// </summary>
        private static readonly int[] Bonuses = new int[] { 10, 15, 20, 25, 30, 35, 40, 45, 50 };
        internal static readonly PotionTier[] Tiers = AscensionOrbs.Tiers.Select((orb, index) => new PotionTier {
            Orb = orb,
            Bonus = Bonuses[index]
        }).ToArray();
        /// <summary>
        /// Keyed by the stable hash of the effect name, which is the form passed to
        /// SEMan.HaveStatusEffect in Multiplier.
        /// </summary>
        private static readonly Dictionary<int, PotionTier> ByEffect = Tiers.ToDictionary(tier => tier.Effect.GetStableHashCode());
        private static readonly List<GameObject> Prefabs = new List<GameObject>();
        /// <summary>
        /// Base is the mead base, which is crafted and fermented, and Potion is the finished
        /// potion, which carries the consume effect.
        /// </summary>
        private static readonly Dictionary<PotionTier, (ItemDrop Base, ItemDrop Potion)> Items = new Dictionary<PotionTier, (ItemDrop, ItemDrop)>();
        private static readonly Dictionary<PotionTier, Recipe> Recipes = new Dictionary<PotionTier, Recipe>();
        /// <summary>
        /// Keeps the shader swap to a single pass.
        /// </summary>
        private static bool _shaded;

        /// <summary>
        /// A tier is recorded only when both its prefabs load, so Items may hold fewer tiers than
        /// Tiers.
        /// </summary>
        private static List<GameObject> Loaded() {
            if (Prefabs.Count > 0) {
                return Prefabs;
            }
            foreach (PotionTier tier in Tiers) {
                GameObject meadBase = AscensionAssets.Prefab(tier.Base);
                GameObject potion = AscensionAssets.Prefab(tier.Potion);
                if (meadBase != null && potion != null) {
                    Prefabs.Add(meadBase);
                    Prefabs.Add(potion);
                    Items[tier] = (meadBase.GetComponent<ItemDrop>(), potion.GetComponent<ItemDrop>());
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
            if (dirty) {
                database.UpdateRegisters();
            }
            // Runs before recipes are built. Shade retries on later calls until the vanilla mead
            // base is available.
            Shade(database);
            foreach (KeyValuePair<PotionTier, (ItemDrop Base, ItemDrop Potion)> item in Items) {
                StatusEffect effect = item.Value.Potion
                    ? item.Value.Potion.m_itemData.m_shared.m_consumeStatusEffect
                    : null;
                if (effect && !database.m_StatusEffects.Contains(effect)) {
                    database.m_StatusEffects.Add(effect);
                }
            }
            AddRecipes(database);
            Apply();
        }
        /// <summary>
        /// Copies shaders from the vanilla mead base onto the mod's mead bases, matching renderers
        /// by name. Only the first renderer of each name is used, and unmatched renderers keep
        /// their material. The flag is set only after a successful pass, and the finished potions
        /// are left as they are.
        /// </summary>
        private static void Shade(ObjectDB database) {
            if (_shaded) {
                return;
            }
            GameObject vanilla = database.GetItemPrefab(VanillaBase);
            if (!vanilla) {
                return;
            }
            Dictionary<string, Shader> shaders = vanilla
                .GetComponentsInChildren<Renderer>(true)
                .Where(renderer => renderer.sharedMaterial)
                .GroupBy(renderer => renderer.name)
                .ToDictionary(group => group.Key, group => group.First().sharedMaterial.shader);
            foreach (KeyValuePair<PotionTier, (ItemDrop Base, ItemDrop Potion)> item in Items) {
                if (!item.Value.Base) {
                    continue;
                }
                foreach (Renderer renderer in item.Value.Base.GetComponentsInChildren<Renderer>(true)) {
                    if (renderer.sharedMaterial && shaders.TryGetValue(renderer.name, out Shader shader)) {
                        renderer.sharedMaterial.shader = shader;
                    }
                }
            }
            _shaded = true;
        }
        /// <summary>
        /// Without a cauldron station no recipes are created. Recipes are cached per tier and
        /// reused when the database is rebuilt, and a Unity-destroyed recipe fails the !recipe test
        /// and is replaced. New recipes start with no resources until Apply fills them.
        /// </summary>
        private static void AddRecipes(ObjectDB database) {
            CraftingStation cauldron = AscensionStationRegistry.Cauldron;
            if (!cauldron) {
                return;
            }
            foreach (KeyValuePair<PotionTier, (ItemDrop Base, ItemDrop Potion)> item in Items) {
                if (!item.Value.Base) {
                    continue;
                }
                if (!Recipes.TryGetValue(item.Key, out Recipe recipe) || !recipe) {
                    recipe = ScriptableObject.CreateInstance<Recipe>();
                    recipe.name = "Recipe_" + item.Key.Base;
                    recipe.m_resources = new Piece.Requirement[0];
                    Recipes[item.Key] = recipe;
                }
                recipe.m_item = item.Value.Base;
                recipe.m_amount = 1;
                recipe.m_craftingStation = cauldron;
                recipe.m_minStationLevel = 1;
                if (!database.m_recipes.Contains(recipe)) {
                    database.m_recipes.Add(recipe);
                }
            }
        }
        /// <summary>
        /// Can be called again after config changes. When Parse returns null, the previous
        /// resources stay. A recipe is enabled only when the mod and that potion are enabled and
        /// the recipe costs at least one resource.
        /// </summary>
        internal static void Apply() {
            ObjectDB database = ObjectDB.instance;
            foreach (KeyValuePair<PotionTier, Recipe> item in Recipes) {
                if (item.Value) {
                    if (database) {
                        Piece.Requirement[] costs = AscensionCosts.Parse(database, RecipeText(item.Key), item.Key.Orb.Label + " XP potion recipe");
                        if (costs != null) {
                            item.Value.m_resources = costs;
                        }
                    }
                    item.Value.m_enabled = AscensionPlugin.Enabled.Value
                        && AscensionPlugin.PotionEnabled[item.Key.Orb.Key].Value
                        && item.Value.m_resources.Length != 0;
                }
            }
            foreach (KeyValuePair<PotionTier, (ItemDrop Base, ItemDrop Potion)> item in Items) {
                StatusEffect effect = item.Value.Potion
                    ? item.Value.Potion.m_itemData.m_shared.m_consumeStatusEffect
                    : null;
                if (effect) {
                    int minutes = AscensionPlugin.PotionDuration.TryGetValue(item.Key.Orb.Key, out ConfigEntry<int> entry)
                        ? entry.Value
                        : 10;
                    // Config minutes are converted to the effect's ttl in seconds, so the default
                    // of 10 gives 600.
                    effect.m_ttl = minutes * 60;
                    // With bonus 20 and 10 minutes, the tooltip reads "+20% $va_xppotion_gain (10
                    // min)", and the token is localised later.
                    effect.m_tooltip = "+" + Bonus(item.Key) + "% $va_xppotion_gain (" + minutes + " min)";
                }
            }
        }
        private static int Bonus(PotionTier tier) {
            return AscensionPlugin.PotionBonus.TryGetValue(tier.Orb.Key, out ConfigEntry<int> entry)
                ? entry.Value
                : tier.Bonus;
        }
        private static string RecipeText(PotionTier tier) {
            return AscensionPlugin.PotionCosts.TryGetValue(tier.Orb.Key, out ConfigEntry<string> entry)
                ? entry.Value
                : "";
        }
        /// <summary>
        /// Acts only on the prefab named va_potion_fermenter. An existing conversion for a base is
        /// reused rather than added again, so repeated Awakes don't duplicate entries. Yield comes
        /// from config, with a default of 3.
        /// </summary>
        internal static void Ferment(Fermenter fermenter) {
            if (Utils.GetPrefabName(fermenter.gameObject.name) != AscensionStationRegistry.FermenterName) {
                return;
            }
            fermenter.m_fermentationDuration = AscensionPlugin.FermenterDuration.Value;
            Loaded();
            foreach (KeyValuePair<PotionTier, (ItemDrop Base, ItemDrop Potion)> pair in Items) {
                if (!pair.Value.Base || !pair.Value.Potion) {
                    continue;
                }
                Fermenter.ItemConversion conversion = fermenter.m_conversion.FirstOrDefault(item => item.m_from == pair.Value.Base);
                if (conversion == null) {
                    conversion = new Fermenter.ItemConversion {
                        m_from = pair.Value.Base,
                        m_to = pair.Value.Potion
                    };
                    fermenter.m_conversion.Add(conversion);
                }
                conversion.m_producedItems = AscensionPlugin.PotionYield.TryGetValue(pair.Key.Orb.Key, out ConfigEntry<int> entry)
                    ? entry.Value
                    : 3;
            }
        }
        /// <summary>
        /// Returns the factor of the first active potion found while enumerating, so potions never
        /// stack. A bonus of 25 gives 1.25, and no active potion gives 1.
        /// </summary>
        internal static double Multiplier(Player player) {
            SEMan effects = player.GetSEMan();
            foreach (KeyValuePair<int, PotionTier> item in ByEffect) {
                if (effects.HaveStatusEffect(item.Key)) {
                    return 1d + Bonus(item.Value) / 100d;
                }
            }
            return 1d;
        }
    }
    internal sealed class PotionTier {
        internal OrbTier Orb;
        internal int Bonus;
        internal string Base => "va_meadbase_" + Orb.Key;
        internal string Potion => "va_xppotion_" + Orb.Key;
        internal string Effect => "SE_VAsc_XpBoost_" + Orb.Key;
    }
    /// <summary>
    /// As a prefix, this sets the duration and conversions before the fermenter's own Awake runs.
    /// </summary>
    [HarmonyPatch(typeof(Fermenter), "Awake")]
    internal static class AscensionPotionFermenter {
        [HarmonyPrefix]
        static void Prefix(Fermenter __instance) {
            AscensionPotions.Ferment(__instance);
        }
    }
}
