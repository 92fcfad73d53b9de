/*
 * Holds one rune effect's definition: display text, drop chances, a durability requirement, a use
 * category that defaults to equipment, and a Fits test. Token and Prefab build names from Key; for
 * example, Key "comfort" gives Prefab "va_rune_comfort".
 */
using System;

namespace VikingsAscension;

internal sealed class RuneEffect
{
	internal string Key = "";

	internal string Label = "";

	internal string Values = "";

	internal string Description = "";

	internal float DropChance;

	internal float BossDropChance;

	internal bool NeedsDurability;

	internal string Use = "equipment";

	internal Func<ItemDrop.ItemData, bool> Fits;

	internal string Token => "$va_runefx_" + Key;

	internal string Prefab => "va_rune_" + Key;
}
