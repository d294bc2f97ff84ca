using System;
using System.Collections.Generic;
using System.Xml.Serialization;

[Serializable]
[SerializeAll]
public class AbilityProjectileSerializable:AbilityObjectSerializable{
	public int tilesPerTurn;// 0 is infinite tiles per turn
	public int jump;
	public int fall;
	
	/// <summary>
	/// Keeps track of how many tiles the ability traversed so far. If the line were to interact with something in the future
	/// and we didn't keep track of how many tiles were already traversed the tiles that we moved 
	/// could be incorrectly calculated (we would run an extra tile for example)
	/// </summary>
	public MoveDirection lineTraversed;
	public MoveDirection moveDirection;

	
	public AbilityProjectileSerializable(){
		lineTraversed = new MoveDirection();
		moveDirection = new MoveDirection();
		tilesPerTurn = 0;
	}
	
	public void InitAdjustment(ObjectUpdateAdjustment oa){
		oa.tileAdjustment.force = moveDirection;
		oa.tileAdjustment.moveType = MoveType.LINEAR;
		oa.tileAdjustment.jump = jump;
		oa.tileAdjustment.fall = fall;
		oa.tileAdjustment.showRestOfLine = true;
	}
	
	public override void OnTurnBeginning(){
		base.OnTurnBeginning();
		// Relies on the base call having just stored an ObjectUpdateAdjustment, so index 0 exists.
		List<TierOneAdjustment> toaList = storedTierOneAdjustments[typeof(ObjectUpdateAdjustment).Name];
		InitAdjustment((ObjectUpdateAdjustment)toaList[0]);
	}
	
	public override void OnCreate(){
		base.OnCreate();
		ObjectUpdateAdjustment repoUpdate = (ObjectUpdateAdjustment)storedDelayedTierOneAdjustments[typeof(ObjectUpdateAdjustment).Name][0];
		InitAdjustment(repoUpdate);
	}
	
	public override SerializableDictionary<TileIndicatorUtility.tileIndicatorType, List<HexCoordinates>> OnMiniExecute(ObjectUpdateAdjustment objectAdjustment, BattleSerializable bs){
		// The timer ticks before the move.
		base.OnMiniExecute(objectAdjustment, bs);
		HexCoordinates coordsBefore = new HexCoordinates(gridX, gridZ);
		SerializableDictionary<TileIndicatorUtility.tileIndicatorType, List<HexCoordinates>> temp = bs.MoveEntityThroughLine(this, objectAdjustment.tileAdjustment, true, tilesPerTurn, lineTraversed, BattleSerializable.UnitCollisionBehavior.ALLOW);
		HexCoordinates coordsAfter = new HexCoordinates(gridX, gridZ);
		// Only what the move changed is added, so traversed distance survives being split across
		// turns. The cast to sbyte wraps past 127.
		lineTraversed.xDisplace += (sbyte)(coordsAfter.X - coordsBefore.X);
		lineTraversed.zDisplace += (sbyte)(coordsAfter.Z - coordsBefore.Z);
		return temp;
	}
	
	//probably not the most optimized way to do it
	public int DistanceFlown(){
		// The displacement is measured from the origin; for example, a displacement of (3, 0)
		// gives a distance of 3.
		return HexCoordinates.DistanceBetweenTwoCoordinates(new HexCoordinates(0, 0), new HexCoordinates(lineTraversed.xDisplace, lineTraversed.zDisplace));
	}
	
	public HexCoordinates CameFrom(){
		HexCoordinates returnCoords = new HexCoordinates(gridX, gridZ);
		if(moveDirection.xDisplace == 0 && moveDirection.zDisplace == 0){
			return returnCoords;//this case shouldn't happen anymore, just for safety
		}
		// Steps one tile back against the flight direction by rotating the side direction 180
		// degrees.
		DirectionUtility.sideHexagonDirections sDir = DirectionUtility.getSideDirectionFromMoveDirection(moveDirection);
		return HexCoordinates.GetNeighborCoords(returnCoords, DirectionUtility.GetHexagonDirectionFromRotation((int)sDir+180));
	}
}
