/*
 * Runs the next-turn phase of the ability in the parent unit's abilitySpot slot and keeps the
 * returned tiles; UltimateInstance creates these.
 */
using System.Xml.Serialization;
using UnityEngine;

public class NextTurnAdjustment : AbilityAdjustment
{
	public byte abilitySpot;

	public override void ProcessAdjustment(BattleSerializable bs)
	{
		var collisionOutput = ((BattleUnitSerializable)(parent)).
			GetAbilityForAction(abilitySpot).NextTurnExecute(this, bs);
		
		this.castTiles = collisionOutput;
	}
}
