/*
 * Harmony patches that tie the requirement checks into the game for the local player. Equip and
 * toggle prefixes refuse unusable gear, and a load prefix prepares progression. Tooltip and
 * crafting postfixes add requirement text, while the recipe postfix hides blocked items. Ammo
 * lookups are rerouted to usable stacks, HaveAmmo and UseAmmo gate attacks, piece checks tighten
 * build requirements, and a flag marks placement updates.
 */
using System;
using System.Linq;
using HarmonyLib;

namespace VikingsAscension
{
    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.EquipItem),
        typeof(ItemDrop.ItemData), typeof(bool))]
    internal static class AscensionEquipRequirement
    {
        /// <summary>
        /// Returning false skips EquipItem with a false result; First priority, plus the ordering
        /// attribute, runs this ahead of other prefixes.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyBefore(AscensionArcherCompatibility.Guid)]
        [HarmonyPriority(Priority.First)]
        private static bool Prefix(
            Humanoid __instance, ItemDrop.ItemData item, ref bool __result)
        {
            // Other characters and null items go straight through to the game.
            if (__instance != Player.m_localPlayer || item == null ||
                AscensionRequirements.Check(item)) return true;
            __result = false;
            return false;
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.ToggleEquipped),
        typeof(ItemDrop.ItemData))]
    internal static class AscensionToggleRequirement
    {
        [HarmonyPrefix]
        private static bool Prefix(
            Player __instance, ItemDrop.ItemData item, ref bool __result)
        {
            // An item already equipped passes, so toggling it off to unequip is never refused.
            if (__instance != Player.m_localPlayer || item == null ||
                __instance.IsItemEquiped(item) ||
                AscensionRequirements.Check(item)) return true;
            __result = false;
            return false;
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.Load), typeof(ZPackage))]
    internal static class AscensionRequirementLoading
    {
        [HarmonyPrefix]
        private static void Prefix(Player __instance)
        {
            // Runs before Player.Load reads the save package.
            AscensionProgression.PrepareLoad(__instance);
        }
    }

    [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetTooltip),
        typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float),
        typeof(int), typeof(bool))]
    internal static class AscensionRequirementTooltip
    {
        [HarmonyPostfix]
        private static void Postfix(ItemDrop.ItemData item, bool crafting,
            bool appending, ref string __result)
        {
            // Crafting and appending tooltips are skipped, because the crafting panel gets its
            // text from the UpdateRecipe postfix.
            if (!crafting && !appending)
                __result += AscensionRequirements.Text(item);
        }
    }

    [HarmonyPatch(typeof(InventoryGui), "UpdateRecipe", typeof(Player),
        typeof(float))]
    internal static class AscensionCraftingRequirement
    {
        /// <summary>
        /// Last priority lets other postfixes finish the description before the requirement text is
        /// inserted.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPriority(Priority.Last)]
        private static void Postfix(InventoryGui __instance)
        {
            var recipe = __instance.m_selectedRecipe.Recipe;
            if (!recipe || !recipe.m_item || !__instance.m_recipeDecription) return;
            var item = recipe.m_item.m_itemData;
            string requirement = AscensionRequirements.Text(item,
                recipe.m_item.gameObject.name);
            if (requirement.Length == 0) return;
            string description = __instance.m_recipeDecription.text;
            string itemDescription = Localization.instance.Localize(
                item.m_shared.m_description);
            // The text goes right after the item's localized description, or at the very start
            // when that description is empty or not found.
            int index = itemDescription.Length == 0 ? -1 :
                description.IndexOf(
                    itemDescription, System.StringComparison.Ordinal);
            int insert = index < 0 ? 0 : index + itemDescription.Length;
            __instance.m_recipeDecription.text = description.Insert(
                insert, requirement + "\n");
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.GetAvailableRecipes))]
    internal static class AscensionBlockedRecipes
    {
        [HarmonyPostfix]
        private static void Postfix(ref System.Collections.Generic.List<Recipe> available)
        {
            // Only blocked prefabs are removed; points-gated recipes stay listed and show their
            // requirements instead.
            available.RemoveAll(recipe => recipe && recipe.m_item &&
                AscensionRequirements.Blocked(Utils.GetPrefabName(recipe.m_item.gameObject.name)));
        }
    }

    [HarmonyPatch(typeof(Inventory), nameof(Inventory.GetAmmoItem),
        typeof(string), typeof(string))]
    internal static class AscensionInventoryAmmoRequirement
    {
        [HarmonyPostfix]
        [HarmonyAfter(AscensionArcherCompatibility.Guid)]
        [HarmonyPriority(Priority.Last)]
        private static void Postfix(
            Inventory __instance, string ammoName,
            string matchPrefabName, ref ItemDrop.ItemData __result)
        {
            // Only the local player's inventory is filtered; an unusable result becomes the first
            // usable matching stack, or null.
            if (!Player.m_localPlayer || __instance != Player.m_localPlayer.GetInventory() ||
                __result == null || AscensionRequirements.CanUse(__result)) return;
            __result = AscensionRequirements.InventoryAmmo(
                __instance, ammoName, matchPrefabName);
        }
    }

    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.GetAmmoItem))]
    internal static class AscensionSelectedAmmoRequirement
    {
        [HarmonyPostfix]
        [HarmonyAfter(AscensionArcherCompatibility.Guid)]
        [HarmonyPriority(Priority.Last)]
        private static void Postfix(Humanoid __instance, ref ItemDrop.ItemData __result)
        {
            // The replacement keeps the ammo type but not the prefab, so any usable stack of that
            // type can stand in.
            if (__instance != Player.m_localPlayer ||
                __result == null || AscensionRequirements.CanUse(__result)) return;
            string type = __result.m_shared.m_ammoType;
            __result = AscensionRequirements.InventoryAmmo(
                __instance.GetInventory(), type);
        }
    }

    // Attack.HaveAmmo and Attack.UseAmmo are the actual gates; ammo the player
    // cannot use warns once and fails closed.
    [HarmonyPatch(typeof(Attack), nameof(Attack.HaveAmmo),
        typeof(Humanoid), typeof(ItemDrop.ItemData))]
    internal static class AscensionHaveAmmoRequirement
    {
        [HarmonyPrefix]
        private static bool Prefix(Humanoid character, ItemDrop.ItemData weapon, ref bool __result)
        {
            // CheckAmmo returning false skips the original and reports no ammo.
            if (AscensionRequirements.CheckAmmo(character, weapon)) return true;
            __result = false;
            return false;
        }
    }

    [HarmonyPatch(typeof(Attack), nameof(Attack.UseAmmo),
        new[] { typeof(ItemDrop.ItemData) }, new[] { ArgumentType.Out })]
    internal static class AscensionUseAmmoRequirement
    {
        [HarmonyPrefix]
        [HarmonyBefore(AscensionArcherCompatibility.Guid)]
        [HarmonyPriority(Priority.First)]
        private static bool Prefix(
            Attack __instance, ref ItemDrop.ItemData ammoItem, ref bool __result)
        {
            if (AscensionRequirements.CheckAmmo(
                    __instance.m_character, __instance.m_weapon)) return true;
            // Clearing both the out argument and the attack's stored ammo keeps later code from
            // using the refused stack.
            ammoItem = null;
            __instance.m_ammoItem = null;
            __result = false;
            return false;
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.HaveRequirements),
        typeof(Piece), typeof(Player.RequirementMode))]
    internal static class AscensionPieceRequirement
    {
        [HarmonyPostfix]
        private static void Postfix(Player __instance, Piece piece,
            Player.RequirementMode mode, ref bool __result)
        {
            // Can only turn an allowed result into a refusal, never the reverse.
            if (__result && __instance == Player.m_localPlayer &&
                !AscensionRequirements.CanBuild(piece)) __result = false;
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.UpdatePlacement))]
    internal static class AscensionPlacementScope
    {
        /// <summary>
        /// True while UpdatePlacement runs; the finalizer resets it even when the method throws and
        /// passes the exception on unchanged.
        /// </summary>
        internal static bool Placing;
        [HarmonyPrefix] private static void Prefix() => Placing = true;
        [HarmonyFinalizer]
        private static Exception Finalizer(Exception __exception)
        {
            Placing = false;
            return __exception;
        }
    }
}
