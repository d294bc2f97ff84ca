/// <summary>
/// Moves the parent unit along tileAdjustment through MoveEntityThroughLine and keeps the traversed
/// tiles.
/// </summary>
public class KnockbackAdjustment : TierOneAdjustment
{
	public override void ProcessAdjustment(BattleSerializable bs)
	{
		var target = (BattleUnitSerializable) parent;
		this.castTiles = bs.MoveEntityThroughLine (target, tileAdjustment, false);
	}
}
