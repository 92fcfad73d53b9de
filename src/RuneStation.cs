/*
 * Hooks four InventoryGui crafting-window methods and hands each one to AscensionRuneStation. For
 * the three prefixes, the bool returned by Panel, Draw and Press decides whether the game's own
 * method still runs afterwards. Selection changes are reported only after the game has handled
 * them. AscensionRuneWidgets rewrites a button's caption.
 */
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace VikingsAscension {
    [HarmonyPatch(typeof(InventoryGui), "UpdateCraftingPanel")]
    internal static class AscensionRuneStationPanel {
        [HarmonyPrefix]
        static bool Prefix(InventoryGui __instance, bool focusView) {
            return AscensionRuneStation.Panel(__instance, focusView);
        }
    }
    [HarmonyPatch(typeof(InventoryGui), "UpdateRecipe")]
    internal static class AscensionRuneStationRecipe {
        [HarmonyPrefix]
        static bool Prefix(InventoryGui __instance, Player player, float dt) {
            return AscensionRuneStation.Draw(__instance, player, dt);
        }
    }
    [HarmonyPatch(typeof(InventoryGui), "OnCraftPressed")]
    internal static class AscensionRuneStationCraft {
        [HarmonyPrefix]
        static bool Prefix(InventoryGui __instance) {
            return AscensionRuneStation.Press(__instance);
        }
    }
    [HarmonyPatch(typeof(InventoryGui), "OnSelectedRecipe")]
    internal static class AscensionRuneStationSelect {
        [HarmonyPostfix]
        static void Postfix() {
            AscensionRuneStation.Selected();
        }
    }
    internal static class AscensionRuneWidgets {
        /// <summary>
        /// Inactive children are searched too, so a hidden caption is still found. Nothing happens
        /// when the button has no TMP_Text, and the text is assigned only when it differs from the
        /// current one.
        /// </summary>
        internal static void Label(Button button, string text) {
            TMP_Text label = button.GetComponentInChildren<TMP_Text>(true);
            if (label && label.text != text) {
                label.text = text;
            }
        }
    }
}
