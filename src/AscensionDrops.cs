/*
 * Gives gatherers a chance of extra resource drops. Prefixes on the damage and destroy paths of
 * trees, logs, rocks and destructibles store the attacking player. The DropTable.GetDropList
 * postfix uses that player to duplicate drops, and each finalizer clears it again. Drop lists made
 * outside these paths, or with no player attacker, stay unchanged.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace VikingsAscension;

internal static class AscensionDrops {
    /// <summary>
    /// Caches the bonus name for each prefab name, so the string is built only once per prefab.
    /// </summary>
    private static readonly Dictionary<string, string> Keys = new(StringComparer.Ordinal);
    private static string Key(GameObject drop) {
        var name = Utils.GetPrefabName(drop.name);
        if (!Keys.TryGetValue(name, out var key)) Keys[name] = key = "drop" + name;
        return key;
    }

    private static Player _gatherer;
    /// <summary>
    /// A null hit or a non-player attacker leaves no gatherer, which turns Extend off.
    /// </summary>
    internal static void Begin(HitData hit) => _gatherer = hit?.GetAttacker() as Player;
    internal static void End() => _gatherer = null;

    // Each original drop may be duplicated by the gatherer's matching drop bonus.
    internal static void Extend(List<GameObject> drops) {
        var player = _gatherer;
        if (!player || drops == null || drops.Count == 0 || !AscensionPlugin.Enabled.Value) return;
        // Only the original entries are rolled, so added copies never roll again. Three drops can
        // become at most six.
        var original = drops.Count;
        for (int i = 0; i < original; ++i) {
            var drop = drops[i];
            if (!drop) continue;
            // The bonus is a percent chance for each drop, capped at 100 so that it always
            // succeeds at worst.
            var chance = Math.Min(100f, AscensionPassives.Bonus(player, Key(drop)));
            if (chance > 0f && UnityEngine.Random.value * 100f < chance) drops.Add(drop);
        }
    }
}

/// <summary>
/// Patches the GetDropList overload that takes an int.
/// </summary>
[HarmonyLib.HarmonyPatch(typeof(DropTable), nameof(DropTable.GetDropList), new[] { typeof(int) })]
internal static class AscensionDropExtend {
    [HarmonyLib.HarmonyPostfix]
    private static void Postfix(List<GameObject> __result) => AscensionDrops.Extend(__result);
}

[HarmonyLib.HarmonyPatch(typeof(TreeBase), nameof(TreeBase.RPC_Damage))]
internal static class AscensionTreeDrops {
    [HarmonyLib.HarmonyPrefix]
    private static void Prefix(HitData hit) => AscensionDrops.Begin(hit);

    /// <summary>
    /// Returning the exception unchanged lets it propagate after the gatherer is cleared.
    /// </summary>
    [HarmonyLib.HarmonyFinalizer]
    private static Exception Finalizer(Exception __exception) { AscensionDrops.End(); return __exception; }
}

[HarmonyLib.HarmonyPatch(typeof(TreeLog), nameof(TreeLog.Destroy))]
internal static class AscensionLogDrops {
    [HarmonyLib.HarmonyPrefix]
    private static void Prefix(HitData hitData) => AscensionDrops.Begin(hitData);

    [HarmonyLib.HarmonyFinalizer]
    private static Exception Finalizer(Exception __exception) { AscensionDrops.End(); return __exception; }
}

[HarmonyLib.HarmonyPatch(typeof(MineRock), nameof(MineRock.RPC_Hit))]
internal static class AscensionMineDrops {
    [HarmonyLib.HarmonyPrefix]
    private static void Prefix(HitData hit) => AscensionDrops.Begin(hit);

    [HarmonyLib.HarmonyFinalizer]
    private static Exception Finalizer(Exception __exception) { AscensionDrops.End(); return __exception; }
}

[HarmonyLib.HarmonyPatch(typeof(MineRock5), nameof(MineRock5.DamageArea))]
internal static class AscensionMine5Drops {
    [HarmonyLib.HarmonyPrefix]
    private static void Prefix(HitData hit) => AscensionDrops.Begin(hit);

    [HarmonyLib.HarmonyFinalizer]
    private static Exception Finalizer(Exception __exception) { AscensionDrops.End(); return __exception; }
}

[HarmonyLib.HarmonyPatch(typeof(Destructible), nameof(Destructible.Destroy))]
internal static class AscensionDestructibleDrops {
    [HarmonyLib.HarmonyPrefix]
    private static void Prefix(HitData hit) => AscensionDrops.Begin(hit);

    [HarmonyLib.HarmonyFinalizer]
    private static Exception Finalizer(Exception __exception) { AscensionDrops.End(); return __exception; }
}
