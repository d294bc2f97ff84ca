/// <summary>
/// Passes itself, with its damage value, to the parent ability object's OnDissipate.
/// </summary>
public class DissipateAdjustment : TierOneAdjustment
{
	public float damage;

	public override void ProcessAdjustment (BattleSerializable bs)
	{
		((AbilityObjectSerializable)(parent)).OnDissipate (bs, this);
	}
}
