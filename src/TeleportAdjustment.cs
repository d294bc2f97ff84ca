/// <summary>
/// Teleports the parent unit by tileAdjustment through MoveUnitTeleport, blocked by all units, and
/// keeps the returned tiles.
/// </summary>
public class TeleportAdjustment : TierOneAdjustment
{
	public override void ProcessAdjustment(BattleSerializable bs)
	{
		var target = (BattleUnitSerializable) parent;
		this.castTiles = bs.MoveUnitTeleport(target, tileAdjustment, BattleSerializable.UnitCollisionBehavior.BLOCK_ALL);
	}
}
