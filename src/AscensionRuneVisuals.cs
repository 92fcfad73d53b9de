/*
 * Shows rune grades on gear as an extra glow material. The owner of a player writes one grade per
 * slot into its network data. Each equipment-visual refresh then reads those grades, or for an
 * armor stand the grades of its stored items, and swaps glow materials on that slot's rendered
 * objects. Item stands are graded from their single stored item. Per-object caches stop refreshes
 * from redoing unchanged work. Once they grow past a size limit they drop destroyed objects, and
 * Dispose empties them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace VikingsAscension;

internal static class AscensionRuneVisuals
{
	/// <summary>
	/// Records what Refresh last did for a slot: the rendered objects it touched and the grade it
	/// applied, where zero means no glow.
	/// </summary>
	private struct Applied
	{
		internal GameObject[] Targets;

		internal int Rarity;
	}

	/// <summary>
	/// Apply loads materials named with this prefix plus the grade, and Remove strips every
	/// material whose name starts with it.
	/// </summary>
	private const string GlowPrefix = "va_equipfx_glow_";

	/// <summary>
	/// Index order is the slot number used throughout: 0 right hand, 1 left hand, 2 chest, 3 legs,
	/// 4 helmet, 5 shoulder.
	/// </summary>
	private static readonly string[] Keys = new string[] { "VAsc_FxRight", "VAsc_FxLeft", "VAsc_FxChest", "VAsc_FxLegs", "VAsc_FxHelmet", "VAsc_FxShoulder" };

	/// <summary>
	/// Stable hashes of the keys serve as the network data keys, so every client reads the same
	/// entries.
	/// </summary>
	private static readonly int[] Hashes = Keys.Select(key => key.GetStableHashCode()).ToArray();

	private static readonly Dictionary<VisEquipment, Applied[]> Shown = new Dictionary<VisEquipment, Applied[]>();

	private static readonly Dictionary<int, Material> Glows = new Dictionary<int, Material>();

	/// <summary>
	/// Armor stand grades, cached together with the data revision they were read at.
	/// </summary>
	private static readonly Dictionary<ArmorStand, (uint Revision, int[] Rarities)> Stands = new Dictionary<ArmorStand, (uint, int[])>();

	/// <summary>
	/// The last shown object, data revision and weapon-effects setting seen for each item stand.
	/// </summary>
	private static readonly Dictionary<ItemStand, (GameObject Item, uint Revision, bool Enabled)> Items = new Dictionary<ItemStand, (GameObject, uint, bool)>();

	private static bool IsWeaponSlot(int slot)
	{
		// Slots 0 and 1 are the hands and follow the weapon-effects setting, while the rest follow
		// the armor setting.
		return slot < 2;
	}

	/// <summary>
	/// Only the network owner writes. When a hand is empty, its hidden item is published instead,
	/// so an item that has been put away keeps its grade.
	/// </summary>
	internal static void Publish(Player player)
	{
		ZNetView view = player.m_nview;
		if (!view || !view.IsValid() || !view.IsOwner())
		{
			return;
		}
		ZDO zdo = view.GetZDO();
		PublishSlot(zdo, 0, player.m_rightItem ?? player.m_hiddenRightItem);
		PublishSlot(zdo, 1, player.m_leftItem ?? player.m_hiddenLeftItem);
		PublishSlot(zdo, 2, player.m_chestItem);
		PublishSlot(zdo, 3, player.m_legItem);
		PublishSlot(zdo, 4, player.m_helmetItem);
		PublishSlot(zdo, 5, player.m_shoulderItem);
	}

	private static void PublishSlot(ZDO zdo, int slot, ItemDrop.ItemData item)
	{
		// With the plugin disabled every slot publishes zero. A value is written only when it
		// differs from the stored one.
		int grade = AscensionPlugin.Enabled.Value ? AscensionRunes.Grade(item) : 0;
		if (zdo.GetInt(Hashes[slot]) != grade)
		{
			zdo.Set(Hashes[slot], grade);
		}
	}

	internal static void EquipmentChanged(Humanoid character)
	{
		if (character == Player.m_localPlayer)
		{
			Publish((Player)character);
		}
	}

	internal static void Refresh(VisEquipment equipment)
	{
		// Skipped in batch mode, for visuals not flagged as player, and when there is no valid
		// network view.
		if (Application.isBatchMode || !equipment.m_isPlayer || !equipment.m_nview || !equipment.m_nview.IsValid())
		{
			return;
		}
		ZDO zdo = equipment.m_nview.GetZDO();
		// On an armor stand, grades come from the stand's stored items rather than from published
		// values; a stand visual without an ArmorStand parent is ignored.
		ArmorStand armorStand = equipment.m_isArmorStand ? equipment.GetComponentInParent<ArmorStand>() : null;
		if (equipment.m_isArmorStand && !armorStand)
		{
			return;
		}
		if (!Shown.TryGetValue(equipment, out var applied))
		{
			// Once there are more than 64 entries, entries whose equipment has been destroyed are
			// dropped before a new one is added.
			if (Shown.Count > 64)
			{
				foreach (VisEquipment destroyed in Shown.Keys.Where(key => !key).ToList())
				{
					Shown.Remove(destroyed);
				}
			}
			applied = Shown[equipment] = new Applied[Keys.Length];
		}
		int[] standGrades = armorStand ? StandRarities(armorStand) : null;
		for (int i = 0; i < Keys.Length; i++)
		{
			// Each slot's grade is zero when that kind of effect is switched off; otherwise it is
			// the stand's grade, or the published network value when not on a stand.
			int grade = (!IsWeaponSlot(i) ? AscensionPlugin.EquippedArmorEffects.Value : AscensionPlugin.EquippedWeaponEffects.Value) ? (standGrades?[i] ?? zdo.GetInt(Hashes[i])) : 0;
			// Nothing is done when both the grade and the rendered objects match the last pass.
			if (applied[i].Rarity == grade && SameTargets(equipment, i, applied[i].Targets))
			{
				continue;
			}
			// The old targets are stripped first, because the rendered objects may have been
			// replaced since the last pass.
			if (applied[i].Targets != null)
			{
				foreach (GameObject target in applied[i].Targets)
				{
					Remove(target);
				}
			}
			GameObject[] current = Targets(equipment, i).ToArray();
			foreach (GameObject target in current)
			{
				// Removing before applying leaves at most one glow material per renderer, even if
				// the object already carried one.
				Remove(target);
				if (grade > 0)
				{
					Apply(target, grade);
				}
			}
			applied[i] = new Applied
			{
				Targets = current,
				Rarity = grade
			};
		}
	}

	/// <summary>
	/// Compares the slot's current rendered objects with the stored array, and a null array always
	/// fails, which forces the first pass. List slots must match their non-destroyed instances in
	/// order and count: a stored [a,b] matches a current [a, destroyed, b] but not [a]. A
	/// single-object slot matches when both sides are empty or when they hold the same object.
	/// </summary>
	private static bool SameTargets(VisEquipment equipment, int slot, GameObject[] previous)
	{
		if (previous == null)
		{
			return false;
		}
		List<GameObject> instances = slot switch
		{
			2 => equipment.m_chestItemInstances, 
			3 => equipment.m_legItemInstances, 
			5 => equipment.m_shoulderItemInstances, 
			_ => null, 
		};
		if (slot == 2 || slot == 3 || slot == 5)
		{
			int matched = 0;
			if (instances != null)
			{
				foreach (GameObject item in instances)
				{
					// A live instance beyond the stored length, or a different object at the same
					// position, is a mismatch.
					if (item && (matched >= previous.Length || previous[matched++] != item))
					{
						return false;
					}
				}
			}
			return matched == previous.Length;
		}
		// Hands prefer the held instance and fall back to the back instance, the same choice
		// Targets makes.
		GameObject instance = slot switch
		{
			0 => equipment.m_rightItemInstance ? equipment.m_rightItemInstance : equipment.m_rightBackItemInstance, 
			1 => equipment.m_leftItemInstance ? equipment.m_leftItemInstance : equipment.m_leftBackItemInstance, 
			_ => equipment.m_helmetItemInstance, 
		};
		if (!instance)
		{
			return previous.Length == 0;
		}
		if (previous.Length == 1)
		{
			return previous[0] == instance;
		}
		return false;
	}

	/// <summary>
	/// Maps a stand slot to an index in Keys. Hand and back slots on the same side share an index,
	/// and unknown slots give -1.
	/// </summary>
	private static int Slot(VisSlot slot)
	{
		return slot switch
		{
			VisSlot.HandLeft => 1, 
			VisSlot.HandRight => 0, 
			VisSlot.BackLeft => 1, 
			VisSlot.BackRight => 0, 
			VisSlot.Chest => 2, 
			VisSlot.Legs => 3, 
			VisSlot.Helmet => 4, 
			VisSlot.Shoulder => 5, 
			_ => -1, 
		};
	}

	private static int[] StandRarities(ArmorStand stand)
	{
		ZNetView nview = stand.m_nview;
		ZDO zdo = nview.GetZDO();
		// Grades are recomputed only when the stand's data revision has changed since the last
		// read.
		if (Stands.TryGetValue(stand, out (uint Revision, int[] Rarities) cached) && cached.Revision == zdo.DataRevision)
		{
			return cached.Rarities;
		}
		if (Stands.Count > 128)
		{
			foreach (ArmorStand destroyed in Stands.Keys.Where(key => !key).ToList())
			{
				Stands.Remove(destroyed);
			}
		}
		int[] grades = new int[Keys.Length];
		for (int i = 0; i < stand.m_slots.Count; i++)
		{
			int slot = Slot(stand.m_slots[i].m_slot);
			if (slot >= 0)
			{
				// The loop index is passed as the stored-item index. When two stand slots map to
				// one index, their grades are combined through AscensionRunes.Higher.
				grades[slot] = AscensionRunes.Higher(grades[slot], Stored(zdo, stand.m_slots[i].m_visualHash, i));
			}
		}
		Stands[stand] = (zdo.DataRevision, grades);
		return grades;
	}

	/// <summary>
	/// Rebuilds an item kept in network data from its prefab hash, loads its saved fields using the
	/// given index, and grades it. A zero hash, a missing database, or a prefab without ItemDrop
	/// yields 0.
	/// </summary>
	internal static int Stored(ZDO zdo, int itemHash, int index = -1)
	{
		if (itemHash == 0 || !ObjectDB.instance)
		{
			return 0;
		}
		GameObject itemPrefab = ObjectDB.instance.GetItemPrefab(itemHash);
		if (!itemPrefab || !itemPrefab.TryGetComponent<ItemDrop>(out var drop))
		{
			return 0;
		}
		// The item data is cloned so that loading saved fields does not alter the prefab's shared
		// item data.
		ItemDrop.ItemData itemData = drop.m_itemData.Clone();
		ItemDrop.LoadFromZDO(itemData, zdo, index);
		return AscensionRunes.Grade(itemData);
	}

	internal static void RefreshStand(ItemStand stand)
	{
		if (Application.isBatchMode || !stand.m_nview || !stand.m_nview.IsValid())
		{
			return;
		}
		GameObject visualItem = stand.m_visualItem;
		bool enabled = AscensionPlugin.EquippedWeaponEffects.Value;
		uint dataRevision = stand.m_nview.GetZDO().DataRevision;
		// Work is skipped when the shown object, the data revision and the weapon-effects setting
		// all match the last pass.
		if (Items.TryGetValue(stand, out var last) && last.Item == visualItem && last.Revision == dataRevision && last.Enabled == enabled)
		{
			return;
		}
		if (Items.Count > 128)
		{
			foreach (ItemStand destroyed in Items.Keys.Where(key => !key).ToList())
			{
				Items.Remove(destroyed);
			}
		}
		// The grade is zero when weapon effects are off or nothing is shown; any old glow is still
		// removed below.
		int grade = (enabled && visualItem) ? Stored(stand.m_nview.GetZDO(), stand.m_visualHash) : 0;
		if (visualItem)
		{
			Remove(visualItem);
			if (grade > 0)
			{
				Apply(visualItem, grade);
			}
		}
		Items[stand] = (visualItem, dataRevision, enabled);
	}

	/// <summary>
	/// Collects the live rendered objects for a slot. List slots skip destroyed entries, and an
	/// empty result means nothing is shown.
	/// </summary>
	private static List<GameObject> Targets(VisEquipment equipment, int slot)
	{
		List<GameObject> result = new List<GameObject>();
		switch (slot)
		{
		case 0:
			Add(result, equipment.m_rightItemInstance ? equipment.m_rightItemInstance : equipment.m_rightBackItemInstance);
			break;
		case 1:
			Add(result, equipment.m_leftItemInstance ? equipment.m_leftItemInstance : equipment.m_leftBackItemInstance);
			break;
		case 2:
			if (equipment.m_chestItemInstances != null)
			{
				result.AddRange(equipment.m_chestItemInstances.Where(item => item));
			}
			break;
		case 3:
			if (equipment.m_legItemInstances != null)
			{
				result.AddRange(equipment.m_legItemInstances.Where(item => item));
			}
			break;
		case 4:
			Add(result, equipment.m_helmetItemInstance);
			break;
		case 5:
			if (equipment.m_shoulderItemInstances != null)
			{
				result.AddRange(equipment.m_shoulderItemInstances.Where(item => item));
			}
			break;
		}
		return result;
	}

	private static void Add(List<GameObject> result, GameObject item)
	{
		if (item)
		{
			result.Add(item);
		}
	}

	private static Material Glow(int rarity)
	{
		if (!Glows.TryGetValue(rarity, out Material material))
		{
			// The lookup result is cached even when it is missing, so a failed load is not
			// retried.
			Glows[rarity] = material = AscensionAssets.Asset<Material>(GlowPrefix + rarity);
		}
		return material;
	}

	private static IEnumerable<Renderer> Renderers(GameObject target)
	{
		// Only mesh and skinned mesh renderers get the glow, and inactive children are included.
		return target.GetComponentsInChildren<Renderer>(includeInactive: true).Where(renderer => renderer is MeshRenderer || renderer is SkinnedMeshRenderer);
	}

	private static void Apply(GameObject target, int rarity)
	{
		Material material = Glow(rarity);
		if (!material)
		{
			return;
		}
		foreach (Renderer renderer in Renderers(target))
		{
			// The glow is appended after the renderer's existing shared materials, which stay in
			// place.
			renderer.sharedMaterials = renderer.sharedMaterials.Append(material).ToArray();
		}
	}

	private static void Remove(GameObject target)
	{
		if (!target)
		{
			return;
		}
		foreach (Renderer renderer in target.GetComponentsInChildren<Renderer>(includeInactive: true))
		{
			Material[] sharedMaterials = renderer.sharedMaterials;
			if (sharedMaterials.Any(material => material && material.name.StartsWith(GlowPrefix)))
			{
				// Only renderers that carry a glow are rewritten. Every prefixed material is
				// filtered out, while null entries are kept.
				renderer.sharedMaterials = sharedMaterials.Where(material => !material || !material.name.StartsWith(GlowPrefix)).ToArray();
			}
		}
	}

	/// <summary>
	/// Empties every cache; glow materials already on renderers are left as they are.
	/// </summary>
	internal static void Dispose()
	{
		Shown.Clear();
		Stands.Clear();
		Items.Clear();
		Glows.Clear();
	}
}
