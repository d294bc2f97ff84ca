/// <summary>
/// Calls OnPostMovementExecute on the ability ai with itself and stores the returned tiles, which
/// are null for the base ability.
/// </summary>
public class PostMovementAdjustment : TierTwoAdjustment
{
	public AbilityInstance ai;

	public override void ProcessAdjustment(BattleSerializable bs) {
		var unit = (BattleUnitSerializable)(parent);

		SerializableDictionary<TileIndicatorUtility.tileIndicatorType, System.Collections.Generic.List<HexCoordinates>> collisionOutput = ai.OnPostMovementExecute(this, bs);

		this.castTiles = collisionOutput;
	}
}
