/// <summary>
/// Finalises a death: zero health, records the turn of death and refreshes the unit in the position
/// map.
/// </summary>
public class DeathAdjustment : TierThreeAdjustment
{
	public override void ProcessAdjustment(BattleSerializable bs)
	{
		BattleUnitSerializable unit = (BattleUnitSerializable)(parent);
		unit.health = 0;
		unit.serverDeathTurn = bs.turnCounter;
		bs.RefreshPositionMap (new HexCoordinates (unit.gridX, unit.gridZ), unit);
	}
}
