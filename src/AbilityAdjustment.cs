using System;
using System.Xml.Serialization;
using UnityEngine;

/// <summary>
/// Resolves a unit's current move by running its OnMiniExecute and keeping the tiles it marks.
/// </summary>
public class AbilityAdjustment : TierOneAdjustment
{

	//TILE ADJUSTMENT IS THE ACTUAL VECTOR. The castmove simply stores the original vector for knowledge reasons
	[NonSerialized][System.Xml.Serialization.XmlIgnore][DoNotSerialize] public TranslatorVector originalTileAdjustment;

	public BattleUnitSerializable.UnitAction unitAction;

	public override void ProcessAdjustment(BattleSerializable bs)
	{
		// Get the highlighted tiles from our character's move set.  Some of these could theoretically be subsequently altered during collision
		var collisionOutput = ((BattleUnitSerializable) parent)
			.GetCurrentMove().OnMiniExecute(this, bs);
		
		castTiles = collisionOutput;
	}
}
