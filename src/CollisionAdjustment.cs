/// <summary>
/// Pushes the parent unit off a collision tile to the first free tile found with its preferred
/// direction. It moves the unit there with 99 jump and fall and records the tiles; the DECELERATE
/// move type marks the skid. If no tile is free, it deals damage equal to the unit's current health
/// instead.
/// </summary>
public class CollisionAdjustment : TierOneAdjustment
{
	public DirectionUtility.sideHexagonDirections directionPreference;

	public override void ProcessAdjustment(BattleSerializable bs)
	{
		HexCoordinates collisionPos = new HexCoordinates (parent.gridX, parent.gridZ);

		HexCoordinates firstFree = bs.GetFirstAvailableFreeTile (collisionPos, directionPreference);
		if (firstFree == null) {
			bs.AddAttackDamage (((BattleUnitSerializable)(parent)).health, collisionPos, null,
				(BattleUnitSerializable)(parent), false, false, false, false, AbilityUtility.DamageOriginType.MISCELLANEOUS, 0);
			return;
		}

		tileAdjustment.force = HexCoordinates.MoveDirectionBetweenTwoCoordinates (collisionPos, firstFree);
		tileAdjustment.moveType = MoveType.DECELERATE; //tells it that this is a collision skid
		castTiles = new SerializableDictionary<TileIndicatorUtility.tileIndicatorType, System.Collections.Generic.List<HexCoordinates>> ();
		bs.MoveUnitBackend ((BattleUnitSerializable)(parent), firstFree, 99, 99, castTiles);
	}
}
