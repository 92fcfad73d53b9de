/*
 * Builds a cached list of rune prefabs plus evolution-stone prefabs for tiers one to eight, then
 * adds any that are missing to the network scene's prefab list and to the object database. Item
 * registration waits until the database has items and can find Amber, and it refreshes the
 * database registers only when something was added.
 */
using System.Collections.Generic;
using UnityEngine;

namespace VikingsAscension;

internal static class AscensionRuneRegistry
{
	private static readonly List<GameObject> Items = new List<GameObject>();

	private static List<GameObject> Loaded()
	{
		// A filled list is returned as it is, but if no prefab loaded the lookup runs again on the
		// next call.
		if (Items.Count > 0)
		{
			return Items;
		}
		foreach (RuneEffect effect in AscensionRunes.Effects)
		{
			GameObject prefab = AscensionAssets.Prefab(effect.Prefab);
			if (prefab is not null)
			{
				Items.Add(prefab);
			}
		}
		for (int tier = 1; tier <= AscensionEvolutionStones.Count; tier++)
		{
			GameObject prefab = AscensionAssets.Prefab(AscensionEvolutionStones.Prefab(tier));
			if (prefab is not null)
			{
				Items.Add(prefab);
			}
		}
		return Items;
	}

	internal static void RegisterNetwork(ZNetScene scene)
	{
		foreach (GameObject item in Loaded())
		{
			if (!scene.m_prefabs.Contains(item))
			{
				scene.m_prefabs.Add(item);
			}
		}
	}

	internal static void RegisterItems(ObjectDB database)
	{
		if (database.m_items.Count == 0 || !database.GetItemPrefab("Amber"))
		{
			return;
		}
		bool changed = false;
		foreach (GameObject item in Loaded())
		{
			if (!database.m_items.Contains(item))
			{
				database.m_items.Add(item);
				changed = true;
			}
		}
		if (changed)
		{
			database.UpdateRegisters();
		}
	}
}
