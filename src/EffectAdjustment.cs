/// <summary>
/// Lets its Effect compute the result through OnEffectAdjustment and keeps the returned tiles as
/// castTiles; parent must be a BattleUnitSerializable.
/// </summary>
public class EffectAdjustment : TierTwoAdjustment
{
	public Effect effect;

	public override void ProcessAdjustment(BattleSerializable bs) {
		var unit = (BattleUnitSerializable)(parent);

		SerializableDictionary<TileIndicatorUtility.tileIndicatorType, System.Collections.Generic.List<HexCoordinates>> collisionOutput = effect.OnEffectAdjustment(this, bs);

		this.castTiles = collisionOutput;
	}
}
