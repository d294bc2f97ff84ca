/*
 * Holds one unit's ability state and turns a chosen move into a queued tier-one AbilityAdjustment
 * on the parent unit. Stats are copied from the AbilityMeta looked up by id, so GrabProperties or
 * BindMeta must run before anything reads am. KickOffExecute sets the cooldown and runs channel
 * bookkeeping when the meta has a channel length. It then clamps or snaps the cast direction, and
 * KickOffInternal queues the adjustment. OnMiniExecute, NextTurnExecute, PostNextTurnExecute and
 * OnPostMovementExecute are hooks that subclasses override to return tile-indicator dictionaries.
 * WhatWillHappen previews a move on a cloned battle.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MoonSharp.Interpreter;
using UnityEngine;
using Debug = UnityEngine.Debug;

[Serializable]
[SerializeAll]
public abstract class AbilityInstance : TyrantSerializable
{

	//parent battleUnit
	[NonSerialized][System.Xml.Serialization.XmlIgnore][DoNotSerialize] public BattleUnitSerializable parent;
	/// <summary>
	/// Excluded from serialization; BindMeta restores it after load without touching the copied
	/// stats.
	/// </summary>
	[NonSerialized][System.Xml.Serialization.XmlIgnore][DoNotSerialize] public AbilityMeta am;

	// Used for rendering animation
	[NonSerialized][System.Xml.Serialization.XmlIgnore][DoNotSerialize] public List<HexCoordinates> tilePath;
	[NonSerialized][System.Xml.Serialization.XmlIgnore][DoNotSerialize] public AnimationType animationType;
	[NonSerialized][System.Xml.Serialization.XmlIgnore][DoNotSerialize] public bool animateMe;
	/// <summary>
	/// Slot index of this ability on its unit; UltimateInstance copies it into
	/// NextTurnAdjustment.abilitySpot so the follow-up can find this ability again through
	/// GetAbilityForAction.
	/// </summary>
	public byte abilityPos;
	[NonSerialized][System.Xml.Serialization.XmlIgnore][DoNotSerialize] public MoveType moveType;

	//meta primitives
	public AbilityUtility.AbilityEnum id;
	public int remainingCooldown;
	public int maxCooldown;
	public int minRange;
	public int maxRange;
	public int radius;
	public int arc;
	public float damage;
	public int tilesPerTurn;
	
	/// <summary>
	/// Item1 counts the casts of the current channel and Item2 keeps the move that started it; null
	/// means no channel is running.
	/// </summary>
	public intMoveTuple channel;
	public bool releasingChannelThisCast;
	public bool fizzlingChannelThisCast;
	public bool continuingChannelThisCast;
	public bool recastingThisCast;

	/// <summary>
	/// Overwrites every copied stat from the meta entry, so per-instance changes to these fields
	/// are lost; subclasses such as UltimateInstance call this and then override values.
	/// </summary>
	public virtual void GrabProperties(GameSettings rules)
	{
		am = rules.abilitiesMeta.abilityMap[id];
		damage = am.damage;
		maxCooldown = am.cooldown;
		minRange = am.minCastRange;
		maxRange = am.maxCastRange;
		arc = am.arc;
		radius = am.radius;
		tilesPerTurn = am.tilesPerTurn;
	}

	public virtual void BindMeta(GameSettings rules) {
		am = rules.abilitiesMeta.abilityMap[id];
	}

	public virtual void clearState()
	{
		channel = null;
	}

	/// <summary>
	/// Trace with am.channel 3: the first cast finds channel null and starts (1, move). Casts two
	/// and three increment Item1 to 2 and 3 and continue. Cast four reaches 4 &gt; 3 and releases
	/// if releaseOnFizzle is set, otherwise it fizzles. A RELEASECHANNEL action releases at any
	/// point.
	/// </summary>
	public void HandleChannelLogic(Move move) {
		// Cleared on every call so flags from the previous cast never carry over.
		releasingChannelThisCast = fizzlingChannelThisCast = continuingChannelThisCast = false;
		if (channel != null)
		{
			channel.Item1++;
			if (move.action == BattleUnitSerializable.UnitAction.RELEASECHANNEL)
			{
				releasingChannelThisCast = true;
			} else {
				if (channel.Item1 > am.channel) // timeout
				{
					if (am.releaseOnFizzle)
					{
						releasingChannelThisCast = true;
					} else {
						fizzlingChannelThisCast = true;
					}
				} else if (channel.Item1 > 1) {
					continuingChannelThisCast = true;
				}	
			}
		}

		// Releasing or continuing reuses the starting move's direction so the whole channel aims
		// one way. A first cast or a fizzle falls through and starts a fresh channel counted from
		// 1 with this move.
		if (releasingChannelThisCast || continuingChannelThisCast)
		{
			move.moveDirection = channel.Item2.moveDirection;
		} else {
			clearState();
			channel = new intMoveTuple(1, move);
		}
	}

	public bool IsSelfCast() {
		return maxRange == 0;
	}

	public virtual bool CanRecast() {
		return false;
	}

	public virtual void OnTurnBegin(BattleSerializable bs) {
	}
		
	/// <summary>
	/// A recast skips the cooldown, channel and range handling and only passes a copy of the move
	/// along.
	/// </summary>
	public void KickOffExecute(Move move, BattleSerializable bs, bool showFullDisplay) {
		
		recastingThisCast = CanRecast();
		
		if (recastingThisCast)
		{
			animateMe = true;
			KickOffInternal((Move) move.CreateCopy(), bs, showFullDisplay);
			return;
		}
		// Always one above maxCooldown; with UltimateInstance's maxCooldown of SPENT - 1 this
		// stores SPENT.
		remainingCooldown = maxCooldown + 1;
		
		if (am.channel != 0)
				HandleChannelLogic(move);
		


		// the logic beyond this point is to treat MoveDirection like a cast direction

		HexCoordinates parentTile = new HexCoordinates(parent.gridX, parent.gridZ);
		// The move's displacement is read as a cast offset from the unit's tile.
		HexCoordinates targetTile = new HexCoordinates(parentTile.x + move.moveDirection.xDisplace,
		                                               parentTile.Z + move.moveDirection.zDisplace);
		int castTileDistance = HexCoordinates.DistanceBetweenTwoCoordinates(parentTile, targetTile);
		// Both bounds are inclusive: with minRange 1 and maxRange 3, distances 1 to 3 are in
		// range.
		bool inRange = castTileDistance <= maxRange && castTileDistance >= minRange;
		// HandleChannelLogic has already run, so a continuing channel's forced direction is
		// carried into this copy.
		Move newMove = (Move) move.CreateCopy();
		
		// Checked first, so maxRange 0 never reaches the line lookups below, which index with
		// maxRange - 1.
		if (IsSelfCast())
		{
			newMove.moveDirection.xDisplace = 0;
			newMove.moveDirection.zDisplace = 0;
		} else if (!am.hardLineDirection && !inRange) {
			DirectionUtility.sideHexagonDirections sideDirection =
			                DirectionUtility.getSideDirectionFromCoordinates(parentTile, targetTile,
			                                                                 move.moveDirection.endTileFacing);
			HexCoordinates lastTile = targetTile;
			if (castTileDistance > maxRange && !am.hardLineDirection)
				lastTile = bs.GetLineIgnoreEverything(parentTile, targetTile, sideDirection)[maxRange - 1];
			if (castTileDistance < minRange && !am.hardLineDirection)
				lastTile = bs.GetInfiniteLineIgnoreEverything(parentTile, targetTile, sideDirection, minRange)[minRange - 1];
			
			MoveDirection distanceDirection = HexCoordinates.MoveDirectionBetweenTwoCoordinates (parentTile, lastTile);
			newMove.moveDirection.xDisplace = distanceDirection.xDisplace;
			newMove.moveDirection.zDisplace = distanceDirection.zDisplace;
		} else if (am.hardLineDirection) {
			DirectionUtility.sideHexagonDirections sideDirection =
	                    DirectionUtility.getSideDirectionFromCoordinates(parentTile, targetTile,
	                                                                     move.moveDirection.endTileFacing);
			
			List<HexCoordinates> tiles = HexCoordinates.GetHexLine(parentTile, sideDirection, maxRange);
			HexCoordinates closest = null;
			foreach (var tile in tiles) {
				if (closest == null) {
					closest = tile;
					continue;
				}
				if (HexCoordinates.DistanceBetweenTwoCoordinates(targetTile, closest) > HexCoordinates.DistanceBetweenTwoCoordinates(targetTile, tile)) {
					closest = tile;
				}
			}

			MoveDirection distanceDirection = HexCoordinates.MoveDirectionBetweenTwoCoordinates (parentTile, closest);
			newMove.moveDirection.xDisplace = distanceDirection.xDisplace;
			newMove.moveDirection.zDisplace = distanceDirection.zDisplace;
		}

		animateMe = true;
		KickOffInternal(newMove, bs, showFullDisplay);
	}

	/// <summary>
	/// The subclass hook runs before the channel is cleared, so it can still read channel state.
	/// </summary>
	public void ReleaseChannel(Move move, BattleSerializable bs, bool showFullDisplay) {
		ReleaseChannelInternal(move, bs, showFullDisplay);
		channel = null;
	}

	public void FizzleChannel(Move move, BattleSerializable bs, bool showFullDisplay) {
		FizzleChannelInternal(move, bs, showFullDisplay);
		channel = null;
	}

	/// <summary>
	/// Zeroing the cooldown keeps the ability usable for the next cast of the channel.
	/// </summary>
	public void ContinueChannel(Move move, BattleSerializable bs, bool showFullDisplay) {
		ContinueChannelInternal(move, bs, showFullDisplay);
		remainingCooldown = 0;
	}
	
	protected virtual void ReleaseChannelInternal(Move move, BattleSerializable bs, bool showFullDisplay) {}
	protected virtual void FizzleChannelInternal(Move move, BattleSerializable bs, bool showFullDisplay) {}
	protected virtual void ContinueChannelInternal(Move move, BattleSerializable bs, bool showFullDisplay) {}

	/// <summary>
	/// Queues a tier-one adjustment whose force is the possibly clamped direction and whose jump
	/// and fall come from the meta. The snapshot in originalTileAdjustment is kept beside the
	/// vector that later steps may change.
	/// </summary>
	protected virtual void KickOffInternal(Move move, BattleSerializable bs, bool showFullDisplay)
	{
		AbilityAdjustment abilityAdjustment = new AbilityAdjustment();
		abilityAdjustment.unitAction = move.action;
		TranslatorVector translatorVector = new TranslatorVector();
		abilityAdjustment.tileAdjustment = translatorVector;
		translatorVector.jump = am.jump;
		translatorVector.fall = am.fall;
		translatorVector.force = move.moveDirection;
		translatorVector.moveType = moveType;
		abilityAdjustment.originalTileAdjustment = (TranslatorVector)translatorVector.CreateCopy();
		abilityAdjustment.parent = parent;
		parent.AddTierOneAdjustment(abilityAdjustment);
	}

	/// <summary>
	/// Base behaviour only records the animation type and returns no tiles; overrides call it
	/// first.
	/// </summary>
	public virtual SerializableDictionary<TileIndicatorUtility.tileIndicatorType, List<HexCoordinates>> OnMiniExecute(AbilityAdjustment unitAdjustment, BattleSerializable bs)
	{
		parent.lastAnimation = animationType;
		return null;
	}

	public virtual SerializableDictionary<TileIndicatorUtility.tileIndicatorType, List<HexCoordinates>> NextTurnExecute(AbilityAdjustment unitAdjustment, BattleSerializable bs)
	{
		return null;
	}

	public virtual SerializableDictionary<TileIndicatorUtility.tileIndicatorType, List<HexCoordinates>> PostNextTurnExecute(AbilityAdjustment unitAdjustment, BattleSerializable bs)
	{
		return null;
	}

	public virtual SerializableDictionary<TileIndicatorUtility.tileIndicatorType, List<HexCoordinates>> OnPostMovementExecute(PostMovementAdjustment unitAdjustment, BattleSerializable bs)
	{
		return null;
	}

	/// <summary>
	/// The using block disposes the Lua containment even if the preview throws.
	/// </summary>
	public Tuple<BattleSerializable, List<MiniEvent>> WhatWillHappen(Move move, BattleSerializable bs, ICollection<HexCoordinates> visibleTiles = null) {
		using (var luaContainment = LuaHost.ContainFor(bs.rules)) {
			return WhatWillHappenOnACopy(move, bs, visibleTiles);
		}
	}

	/// <summary>
	/// The clone is initialised and flagged previewUniverse, which stops DamageAdjustment from
	/// logging deaths. Then the caster team's hidden information is removed, so the preview runs
	/// only on what that team may know.
	/// </summary>
	private Tuple<BattleSerializable, List<MiniEvent>> WhatWillHappenOnACopy(Move move, BattleSerializable bs, ICollection<HexCoordinates> visibleTiles = null) {
		BattleSerializable battleCopy = BattleCloner.Copy (bs);
		battleCopy.PostLoadInit ();
		battleCopy.InitAbilitiesAndPassives ();
		battleCopy.previewUniverse = true;
	
		BattleVision.RemoveSecrets (battleCopy, battleCopy.GetTeamFromUnit (this.parent));

		//this feature cannot be used to reveal secrets through effect. Effects are limited to what you can see

		//if in fog, stuff not visible is HIDDEN FROM THE EFFECTS
		if (visibleTiles != null) {
			// Hidden units get health 0 so DamageAdjustment returns early for them and no damage
			// or kill events fire.
			foreach (KeyValuePair<int, BattleUnitSerializable> kv in battleCopy.battleUnits) {
				BattleUnitSerializable b = kv.Value;
				HexCoordinates pos = new HexCoordinates(b.gridX, b.gridZ);
				if (!visibleTiles.Contains(pos)) {
					b.health = 0; //so dmg doesn't go off
					battleCopy.RefreshPositionMap(pos, b);
				}
			}

			// Ids are gathered first and removed afterwards because a dictionary cannot be changed
			// while it is being enumerated.
			var deadObjects = new List<int>();
			foreach (var kv in battleCopy.battleObjects) {
				AbilityObjectSerializable ob = kv.Value;
				HexCoordinates pos = new HexCoordinates(ob.gridX, ob.gridZ);
				if (!visibleTiles.Contains(pos)) {
					deadObjects.Add(ob.entityId);
				}
			}

			foreach (var i in deadObjects) {
				battleCopy.RemoveMapObject(i);
			}
		}

		// Looks the caster up on the clone by unitId; the clone's own unit objects are not taken
		// from parent.
		List<MiniEvent> minis = battleCopy.ExecuteAction(move, parent.unitId);

		return Tuple.Create (battleCopy, minis);
	}



	// /Given an end position and all the tiles you travelled, this method will decide what is left of the
	// 'tileAdjustment force' of the original move you took.
	// use case: used in tile select where you have max move speed of 2 and you've already stepped 1, so when you 
	// take another 2 step the state accounts for your original vector has already expended 1 force step
	public TranslatorVector PostMoveVectorRemaining (HexCoordinates startPos, Dictionary<TileIndicatorUtility.tileIndicatorType, List<HexCoordinates>> moveTilesDict, TranslatorVector vectorRemaining) {
		// Trace: start (0,0), trail ending at (1,0) and remaining force (2,0). The delta is
		// (-1,0), so the copy's force becomes (1,0) and is returned. It returns null when there is
		// no MOVE entry or the force reaches (0,0).
		if (moveTilesDict.ContainsKey (TileIndicatorUtility.tileIndicatorType.MOVE)) {
			List<HexCoordinates> trail = moveTilesDict [TileIndicatorUtility.tileIndicatorType.MOVE];
			HexCoordinates A = startPos;
			HexCoordinates B = trail [trail.Count - 1];

			sbyte xDelta = (sbyte)(A.X - B.X);
			sbyte zDelta = (sbyte)(A.Z - B.Z);

			TranslatorVector vectorRemainingCopy = (TranslatorVector)vectorRemaining.CreateCopy ();
			MoveDirection force = vectorRemainingCopy.force;
			force.xDisplace += xDelta;
			force.zDisplace += zDelta;

			if ((force.xDisplace != 0) || (force.zDisplace != 0)) {
				return vectorRemainingCopy;
			}
		}
		return null;
	}

	/// <summary>
	/// Walking uses the meta's jump and fall limits, while TileHeightOkayCast uses castJump and
	/// castFall.
	/// </summary>
	protected virtual bool TileHeightOkayWalk(BattleSerializable bs, HexCoordinates startPos, HexCoordinates endPos) {
		return bs.TileHeightOkay(startPos, endPos, am.jump, am.fall);
	}

	protected virtual bool TileHeightOkayCast(BattleSerializable bs, HexCoordinates startPos, HexCoordinates endPos) {
		return bs.TileHeightOkay(startPos, endPos, am.castJump, am.castFall);
	}
}
