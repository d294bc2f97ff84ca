/*
 * Delegates to the parent ability object's OnMiniExecute and keeps the returned tiles as
 * castTiles.
 */
using UnityEngine;

public class ObjectUpdateAdjustment : TierOneAdjustment
{
	public override void ProcessAdjustment(BattleSerializable bs)
	{

		var collisionOutput = ((AbilityObjectSerializable)(parent)).OnMiniExecute(this, bs);
		this.castTiles = collisionOutput;
    }
}
