/*
 * Three Harmony postfixes read AscensionUI.IsOpen. While it is true, they report the text input as
 * visible, unlock and show the cursor, and zero the mouse scroll wheel.
 */
using HarmonyLib;
using UnityEngine;

namespace VikingsAscension;

// Game input stays quiet while the page is open.
[HarmonyPatch(typeof(TextInput), nameof(TextInput.IsVisible))]
internal static class AscensionInputCapture
{
    [HarmonyPostfix]
    private static void Postfix(ref bool __result)
    {
        __result = __result || AscensionUI.IsOpen;
    }
}

[HarmonyPatch(typeof(GameCamera), "UpdateMouseCapture")]
internal static class AscensionMouseCapture
{
    [HarmonyPostfix]
    private static void Postfix()
    {
        if (!AscensionUI.IsOpen)
        {
            return;
        }
        // As a postfix this runs after the camera's capture step, so the unlocked cursor wins each
        // frame.
        ZCursor.LockState = CursorLockMode.None;
        ZCursor.Show();
    }
}

// Scrolling on the page must not zoom the camera.
[HarmonyPatch(typeof(ZInput), nameof(ZInput.GetMouseScrollWheel))]
internal static class AscensionScrollCapture
{
    [HarmonyPostfix]
    private static void Postfix(ref float __result)
    {
        if (AscensionUI.IsOpen)
        {
            __result = 0f;
        }
    }
}
