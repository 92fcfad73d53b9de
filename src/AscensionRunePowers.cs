/*
 * Turns rune levels into the effects the patches apply: an extra midair jump, adrenaline gain,
 * comfort, a guardian cooldown and duration change, reduced pushback, and a chance that a thrown
 * item comes back. Each method reads the level of one rune from one item, and all but Comfort
 * treat level zero as no effect.
 */
using UnityEngine;

namespace VikingsAscension;

internal static class AscensionRunePowers
{
	private const float AirJumpBoost = 1.3f;

	/// <summary>
	/// This flag is static, so a single flag is shared by every caller. It is cleared whenever the
	/// player is found on the ground.
	/// </summary>
	private static bool _airJumpUsed;

	internal static void ResetAirJump(Player player)
	{
		if (player.IsOnGround())
		{
			_airJumpUsed = false;
		}
	}

	internal static bool AirJump(Player player)
	{
		if (player.IsOnGround())
		{
			_airJumpUsed = false;
			return false;
		}
		int level = AscensionRunes.Level(player.m_legItem, AscensionRunes.DoubleJump);
		if (level == 0 || _airJumpUsed)
		{
			return false;
		}
		if (player.IsDead() || player.IsEncumbered() || player.InDodge() || player.IsKnockedBack() || player.IsStaggering() || player.InAttack() || player.IsSwimming())
		{
			return false;
		}
		// The stamina cost falls by the rune value as a percentage: a value of 25 turns a cost of
		// 10 into 7.5.
		float stamina = player.m_jumpStaminaUsage * (1f - AscensionRunes.Value(AscensionRunes.DoubleJump, level) / 100f);
		if (!player.HaveStamina(stamina))
		{
			Hud.instance.StaminaBarEmptyFlash();
			// Returning true still suppresses the game's own jump, so a failed midair attempt does
			// not fall through to a normal jump.
			return true;
		}
		player.UseStamina(stamina);
		Vector3 velocity = player.m_body.linearVelocity;
		// Any downward speed is dropped before 1.3 times the jump force is added, so the jump's
		// height does not depend on how fast the player was falling.
		velocity.y = Mathf.Max(velocity.y, 0f) + player.m_jumpForce * AirJumpBoost;
		player.m_seman.ApplyStatusEffectJumpMods(ref velocity);
		player.ForceJump(velocity, true);
		_airJumpUsed = true;
		return true;
	}

	internal static float Adrenaline(Player player, float amount)
	{
		if (amount <= 0f)
		{
			return amount;
		}
		int level = AscensionRunes.Level(player.GetCurrentWeapon(), AscensionRunes.Adrenaline);
		if (level == 0)
		{
			return amount;
		}
		return amount * (1f + AscensionRunes.Value(AscensionRunes.Adrenaline, level) / 100f);
	}

	internal static int Comfort(Player player)
	{
		return Mathf.RoundToInt(AscensionRunes.Value(AscensionRunes.Comfort, AscensionRunes.Level(player.m_shoulderItem, AscensionRunes.Comfort)));
	}

	internal static void Blessing(Player player)
	{
		int level = AscensionRunes.Level(player.m_helmetItem, AscensionRunes.Blessing);
		if (level == 0 || !player.m_guardianSE)
		{
			return;
		}
		float fraction = AscensionRunes.Value(AscensionRunes.Blessing, level) / 100f;
		// The cooldown shrinks and the active effect lasts longer by the same fraction: a value of
		// 10 gives 90% of the cooldown and 110% of the duration.
		player.m_guardianPowerCooldown *= 1f - fraction;
		if (player.GetSEMan().GetStatusEffect(player.m_guardianSE.NameHash()) is StatusEffect statusEffect)
		{
			statusEffect.m_ttl *= 1f + fraction;
		}
	}

	internal static float Pushback(Player player, float force)
	{
		int level = AscensionRunes.Level(player.m_chestItem, AscensionRunes.Firmness);
		if (level == 0)
		{
			return force;
		}
		return force * (1f - AscensionRunes.Value(AscensionRunes.Firmness, level) / 100f);
	}

	internal static void Return(Projectile projectile)
	{
		ItemDrop.ItemData spawnItem = projectile.m_spawnItem;
		if (spawnItem == null || !(projectile.m_owner is Player player) || player != Player.m_localPlayer)
		{
			return;
		}
		int level = AscensionRunes.Level(spawnItem, AscensionRunes.Return);
		// The value is a percent chance: with 30, the item returns when the roll lands between 0
		// and just under 30.
		if (level == 0 || Random.value * 100f >= AscensionRunes.Value(AscensionRunes.Return, level))
		{
			return;
		}
		ItemDrop.ItemData itemData = spawnItem.Clone();
		itemData.m_stack = 1;
		if (player.GetInventory().AddItem(itemData))
		{
			if (player.GetCurrentWeapon() == null || player.GetCurrentWeapon() == player.m_unarmedWeapon?.m_itemData)
			{
				player.EquipItem(itemData, true);
			}
			projectile.m_spawnItem = null;
			player.Message(MessageHud.MessageType.TopLeft, AscensionKit.L("$va_rune_returned", Localization.instance.Localize(itemData.m_shared.m_name)));
		}
	}
}
