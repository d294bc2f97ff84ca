using System;
using System.Collections.Generic;
using System.Xml.Serialization;

/// <summary>
/// A line object that travels through a line. 
/// May break and trigger on the first. Has an exemption for one entity, usually its parent.
/// </summary>
[Serializable]
[SerializeAll]
public class AbilityProjectileSerializable : AbilityObjectSerializable {

	/// <summary>
	/// Number of tiles the projectile travels each turn
	/// </summary>
	public int tilesPerTurn;

	/// <summary>
	/// Jump and fall are passed unchanged into every update adjustment.
	/// </summary>
	public int jump;

	public int fall;
	/// <summary>
	/// How much the projectile has travelled in the line
	/// </summary>
	public MoveDirection lineTraversed;

	public MoveDirection moveDirection;

	/// <summary>
	/// Not serialized; deflectedBy keeps the unit id, and -1 in either field means never deflected.
	/// </summary>
	[NonSerialized]
	[XmlIgnore]
	[DoNotSerialize]
	public BattleUnitSerializable deflector;
	public int deflectedBy      = -1;
	public int deflectedOnTurn  = -1;
	/// <summary>
	/// Set by Deflect during the move in OnMiniExecute and read right after it.
	/// </summary>
	[NonSerialized]
	[XmlIgnore]
	[DoNotSerialize]
	private bool turnedThisFlight;

	public AbilityProjectileSerializable() {
		lineTraversed = new MoveDirection();
		moveDirection = new MoveDirection();
		tilesPerTurn = 0;
		// A valid facing from the start, as a unit gets: 0 is no direction, and XmlSerializer
		// refuses to write it when the battle is saved.
		hexDirection = DirectionUtility.sideHexagonDirections.east;
	}

	public void InitAdjustment(ObjectUpdateAdjustment oa) {
		// Holds this MoveDirection object itself. Deflect replaces moveDirection with a new one,
		// so adjustments made earlier keep the old direction.
		oa.tileAdjustment.force = moveDirection;
		oa.tileAdjustment.moveType = MoveType.LINEAR;
		oa.tileAdjustment.jump = jump;
		oa.tileAdjustment.fall = fall;
		oa.tileAdjustment.showRestOfLine = true;
	}

	public override void OnTurnBeginning() {
		base.OnTurnBeginning();
		List<TierOneAdjustment> adjLs;
		// Index 0 is the first stored ObjectUpdateAdjustment, which is only the one just added by
		// the base if none was stored before.
		adjLs = storedTierOneAdjustments[typeof(ObjectUpdateAdjustment).Name];
		InitAdjustment((ObjectUpdateAdjustment) adjLs[0]);
	}

	public override void OnCreate() {
		base.OnCreate();
		ObjectUpdateAdjustment oa = (ObjectUpdateAdjustment)
			storedDelayedTierOneAdjustments[typeof(ObjectUpdateAdjustment).Name][0];
		InitAdjustment(oa);
	}

	public override SerializableDictionary<TileIndicatorUtility.tileIndicatorType, List<HexCoordinates>> OnMiniExecute(
		ObjectUpdateAdjustment objectAdjustment, BattleSerializable bs) {

		base.OnMiniExecute(objectAdjustment, bs);

		HexCoordinates preCoords = new HexCoordinates(gridX, gridZ);
		// Reset before the move so a Deflect during it can be detected.
		turnedThisFlight = false;
		var returnValue = bs.MoveEntityThroughLine(this, objectAdjustment.tileAdjustment, true, tilesPerTurn, lineTraversed,
	                                               BattleSerializable.UnitCollisionBehavior.ALLOW);
		HexCoordinates postCoords = new HexCoordinates(gridX, gridZ);

		if (!turnedThisFlight) { // don't double count movement in turns people touch the bolt
			// Displacement is stored as sbyte. Moving from (2,5) to (5,5) adds 3 to x.
			lineTraversed.xDisplace += (sbyte) (postCoords.X - preCoords.X);
			lineTraversed.zDisplace += (sbyte) (postCoords.Z - preCoords.Z);
		}
		// Cleared again so the flag never carries over into the next call.
		turnedThisFlight = false;

		return returnValue;
	}

	public bool InFlight() {
		return moveDirection != null && (moveDirection.xDisplace != 0 || moveDirection.zDisplace != 0);
	}

	public void Deflect(BattleSerializable bs, BattleUnitSerializable by) {
		// Reverses the flight, so a direction of (1,-1) becomes (-1,1) and the end facing turns by
		// 180.
		moveDirection = new MoveDirection(
			(sbyte) -moveDirection.xDisplace, (sbyte) -moveDirection.zDisplace,
			Opposite(moveDirection.endTileFacing)
		);
		// Distance flown is counted again from the deflection point.
		lineTraversed = new MoveDirection((sbyte) 0, (sbyte) 0);
		hexDirection = Opposite(hexDirection);
		deflectedBy  = by.unitId;
		deflector    = by;
		turnedThisFlight = true;
		// Compared before overwriting, to tell whether this turn already had a deflection.
		bool onTurn = deflectedOnTurn == bs.turnCounter;
		deflectedOnTurn = bs.turnCounter;

		bs.LogDebug("object " + entityId + " deflected by unit " + by.unitId);

		if (onTurn) // if people are touching the bolt over multiple turns, only update the animation once per turn
			return;

		ObjectUpdateAdjustment oa = new ObjectUpdateAdjustment();
		oa.parent = this;
		oa.tileAdjustment = new TranslatorVector();
		InitAdjustment(oa);
		AddDelayedTierOneAdjustment(oa);
	}

	/// <summary>
	/// The last deflector, otherwise the summoner. The deflector is not serialized, so after
	/// loading this falls back to parent even when deflectedBy is set.
	/// </summary>
	public BattleUnitSerializable Side() {
		return deflector ?? parent;
	}

	private static DirectionUtility.sideHexagonDirections Opposite(DirectionUtility.sideHexagonDirections side) {
		// Adds 180 to the side's integer value, treated as a rotation.
		return DirectionUtility.GetHexagonDirectionFromRotation((int) side + 180);
	}

	/// <summary>
	/// Hex distance of the net displacement since launch or the last deflection.
	/// </summary>
	public int DistanceFlown() {
		return HexCoordinates.DistanceBetweenTwoCoordinates(
			new HexCoordinates(0, 0), new HexCoordinates(lineTraversed.xDisplace, lineTraversed.zDisplace));
	}

	public HexCoordinates CameFrom() {
		HexCoordinates origin = new HexCoordinates(gridX, gridZ);
		// A projectile that is not moving reports its own tile.
		if (moveDirection.xDisplace == 0 && moveDirection.zDisplace == 0)
			return origin;

		DirectionUtility.sideHexagonDirections travelDirection =
			DirectionUtility.getSideDirectionFromMoveDirection(moveDirection);
		// One tile back, against the direction of travel.
		return HexCoordinates.GetNeighborCoords(
			origin, DirectionUtility.GetHexagonDirectionFromRotation((int) travelDirection + 180));
	}
}
