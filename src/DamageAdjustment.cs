/*
 * Applies one hit or heal to the parent unit and reports damage and kills to the scoreboard. When
 * health drops to zero it queues a tier-three DeathAdjustment.
 */
using System;
using System.Xml.Serialization;
using UnityEngine;

public class DamageAdjustment : TierTwoAdjustment
{
	public float damage = 0f;
	public int attackerId = -1;
	public AbilityUtility.DamageOriginType originType = AbilityUtility.DamageOriginType.MISCELLANEOUS;
    public int damageType = 0;

	public bool IsHealing() {
		return damage < 0;
	}
	public override void ProcessAdjustment(BattleSerializable bs) {
		BattleUnitSerializable target = (BattleUnitSerializable)(parent);

		if (target.health <= 0) //cannot hit corpses, will double proc kill events otherwise
			return;
		
		// Healing is negative damage, so subtracting it adds health, capped at max. Health 8, max
		// 10, damage -5 gives min(10, 13) = 10.
		if (this.IsHealing()) {
			target.health = Math.Min(bs.MaxHealth (target), target.health - damage);
			return;
		}

		// Scored damage is capped at remaining health and the rest reported as overkill. Health 3
		// and damage 5 give 3 taken and 2 over.
		float takenDamage = Math.Min(damage, target.health);

		target.health -= damage;
		target.damageTaken += damage;

		if (attackerId != -1) {
			bs.scoreboard.unitData [attackerId].DamageDone (attackerId, target.entityId, takenDamage, originType, damageType, damage - takenDamage);
		}
		
		if (target.health <= 0) {
			if (!bs.previewUniverse)
			{
				bs.LogDebug ("unit " + target.entityId + " died to ability damage");
			}
			// A unit killing itself is not credited as a kill.
			if (attackerId != -1 && attackerId != target.entityId) {
				bs.scoreboard.unitData [attackerId].Killed (target.entityId);
			}

			DeathAdjustment toAdd = new DeathAdjustment();
			toAdd.parent = parent;
			parent.AddTierThreeAdjustment(toAdd);
		}
	}
}
