using System.Xml.Serialization;

/// <summary>
/// Runs the slot's post-next-turn step, one stage after NextTurnAdjustment. Parent must be a unit.
/// </summary>
public class PostNextTurnAdjustment : AbilityAdjustment
{
	public byte abilitySpot;

	public override void ProcessAdjustment(BattleSerializable bs)
	{
		// Get the highlighted tiles from our character's move set.  Some of these could theoretically be subsequently altered during collision
		var collisionOutput = ((BattleUnitSerializable)(parent)).GetAbilityForAction(abilitySpot).PostNextTurnExecute(this, bs);
		this.castTiles = collisionOutput;
	}
}
