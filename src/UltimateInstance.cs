/*
 * Runs ultimates in two phases. OnMiniExecute records the target tile and unit, turns the caster
 * toward the target and marks the ultimate pending. It also stores a motionless NextTurnAdjustment
 * on the caster. When that adjustment is processed, NextTurnExecute clears pending and calls the
 * subclass's Unleash. GoOffNow queues the stored adjustment at once and returns the resulting mini
 * events.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

[Serializable]
[SerializeAll]
public abstract class UltimateInstance : AbilityInstance
{
	/// <summary>
	/// GrabProperties sets maxCooldown to SPENT - 1, so KickOffExecute's maxCooldown + 1 stores
	/// exactly SPENT after a cast.
	/// </summary>
	public const int SPENT = 9999;

	public int targetX;
	public int targetZ;
	public bool pending;
	public int targetUnitId = -1;

	public UltimateInstance ()
	{
		moveType = MoveType.NONE;
	}

	public override void GrabProperties(GameSettings rules)
	{
		base.GrabProperties (rules);
		maxCooldown = SPENT - 1;
	}

	public bool Spent()
	{
		// Any positive cooldown counts as spent.
		return remainingCooldown > 0;
	}

	public HexCoordinates TargetTile ()
	{
		return new HexCoordinates (targetX, targetZ);
	}

	public BattleUnitSerializable TargetUnit (BattleSerializable bs)
	{
		BattleUnitSerializable u;
		// Returns null for no target (-1), an id missing from the battle, or a dead unit.
		if (targetUnitId < 0 || !bs.battleUnits.TryGetValue (targetUnitId, out u) || u.health <= 0) {
			return null;
		}
		return u;
	}

	public override SerializableDictionary<TileIndicatorUtility.tileIndicatorType, List<HexCoordinates>> OnMiniExecute (AbilityAdjustment unitAdjustment, BattleSerializable bs)
	{
		base.OnMiniExecute (unitAdjustment, bs);
		parent.lastAnimation = AnimationType.CAST1;
		HexCoordinates start = new HexCoordinates (parent.gridX, parent.gridZ);
		MoveDirection direction = unitAdjustment.tileAdjustment.force;
		HexCoordinates target = direction.newHexCoordinates (start);
		targetX = target.X;
		targetZ = target.Z;
		BattleUnitSerializable targetUnit = bs.GetUnitAtCoordinates(target);
		targetUnitId = targetUnit != null ? targetUnit.unitId : -1;
		// A self-targeted cast keeps the caster's current facing.
		if (!target.Equals (start)) {
			parent.hexDirection = DirectionUtility.getSideDirectionFromCoordinates (start, target, direction.endTileFacing);
		}
		unitAdjustment.tileFacing = parent.hexDirection;

		pending = true;
		            
		// Zero force and MoveType.NONE mean processing this follow-up moves nothing; it only calls
		// back into this ability through abilitySpot.
		NextTurnAdjustment newAdj = new NextTurnAdjustment ();
		newAdj.abilitySpot = this.abilityPos;
		newAdj.parent = parent;
		newAdj.tileAdjustment = new TranslatorVector ();
		newAdj.tileAdjustment.force = new MoveDirection (0, 0);
		            
		newAdj.tileAdjustment.moveType = MoveType.NONE;
		parent.nextTurnAdjustment = newAdj;
		// Falls back to the target tile itself when GetHighestTile returns null.
		return new SerializableDictionary<TileIndicatorUtility.tileIndicatorType, List<HexCoordinates>> {
			{
				TileIndicatorUtility.tileIndicatorType.AOE,
				new List<HexCoordinates> { bs.map.GetHighestTile(target) ?? target }
			}
		};
	}

	public override SerializableDictionary<TileIndicatorUtility.tileIndicatorType, List<HexCoordinates>> NextTurnExecute (AbilityAdjustment unitAdjustment, BattleSerializable bs)
	{
		base.NextTurnExecute (unitAdjustment, bs);
		pending = false;
		parent.lastAnimation = AnimationType.CAST2;

		var toAdd = Unleash (bs);
		// Unleash may return null; callers always get a dictionary.
		if (toAdd == null)
		{
			toAdd = new SerializableDictionary<TileIndicatorUtility.tileIndicatorType, List<HexCoordinates>> ();
		}

		return toAdd;
	}

	protected abstract SerializableDictionary<TileIndicatorUtility.tileIndicatorType, List<HexCoordinates>> Unleash (BattleSerializable bs);

	public static List<MiniEvent> GoOffNow(BattleSerializable bs, BattleUnitSerializable caster)
	{
		// Clearing the field after queueing stops the same ultimate from firing twice; a dead
		// caster or no stored adjustment yields an empty list.
		if (caster.nextTurnAdjustment == null || caster.health <= 0) {
			return new List<MiniEvent> ();
		}
		caster.AddTierOneAdjustment (caster.nextTurnAdjustment);
		caster.nextTurnAdjustment = null;
		return bs.CreateMiniEvents ();
	}
}
