using System;
using System.Collections.Generic;
using System.Xml.Serialization;

/// <summary>
/// Generic event that has a specified effect. 
/// </summary>
[Serializable]
[SerializeAll]
public abstract class EntitySerializable : TyrantSerializable {

	//Hex direction
	public DirectionUtility.sideHexagonDirections hexDirection;

	//Its position in the grid.
	public int gridX;
	public int gridZ;

	//A unique ID per entity, assigned from the list generated per battle.
	public int entityId;

	/// <summary>
	/// ID so we know where the event was in order so we can trigger it later on. Used for phasing, 
	///	so that we can alternate moves between teams. Should only be used per turn.
	/// </summary>
	[NonSerialized]
	[XmlIgnore]
	[DoNotSerialize]
	public int processedMiniEventPos;
	/// <summary>
	/// Not serialized and skipped by BattleCloner, so a copy starts with the empty dictionaries
	/// made by the constructor.
	/// </summary>
	[NonSerialized]
	[XmlIgnore]
	[DoNotSerialize]
	public Dictionary<string, List<TierOneAdjustment>>   storedTierOneAdjustments;
	[NonSerialized]
	[XmlIgnore]
	[DoNotSerialize]
	public Dictionary<string, List<TierOneAdjustment>>   storedDelayedTierOneAdjustments;
	[NonSerialized]
	[XmlIgnore]
	[DoNotSerialize]
	public Dictionary<string, List<TierTwoAdjustment>>   storedTierTwoAdjustments;
	[NonSerialized]
	[XmlIgnore]
	[DoNotSerialize]
	public Dictionary<string, List<TierThreeAdjustment>> storedTierThreeAdjustments;

	public AnimationType lastAnimation;

	public EntitySerializable() {
		// -1 until a position is assigned.
		processedMiniEventPos = -1;

		storedTierOneAdjustments     = new Dictionary<string, List<TierOneAdjustment>>();
		storedDelayedTierOneAdjustments = new Dictionary<string, List<TierOneAdjustment>>();
		storedTierTwoAdjustments     = new Dictionary<string, List<TierTwoAdjustment>>();
		storedTierThreeAdjustments   = new Dictionary<string, List<TierThreeAdjustment>>();
	}

	/// <summary>
	/// A load runs no constructor, so the adjustment stores, not serialized, are made empty here.
	/// </summary>
	public override void PostLoadInit() {
		base.PostLoadInit();
		storedTierOneAdjustments        ??= new Dictionary<string, List<TierOneAdjustment>>();
		storedDelayedTierOneAdjustments ??= new Dictionary<string, List<TierOneAdjustment>>();
		storedTierTwoAdjustments        ??= new Dictionary<string, List<TierTwoAdjustment>>();
		storedTierThreeAdjustments      ??= new Dictionary<string, List<TierThreeAdjustment>>();
	}

	#region Adjustment interface

	public void AddTierOneAdjustment(TierOneAdjustment toa) {
		// Overwrites the adjustment's parent with this entity.
		toa.parent = this;

		// Keyed by the adjustment's runtime type name, so each subclass gets its own list, and
		// lists keep insertion order.
		string key = toa.GetType().Name;
		if (!storedTierOneAdjustments.ContainsKey(key))
			storedTierOneAdjustments.Add(key, new List<TierOneAdjustment>());
		storedTierOneAdjustments[key].Add(toa);
	}

	/// <summary>
	/// Same as above, but stored in the delayed list, separate from the immediate one.
	/// </summary>
	public void AddDelayedTierOneAdjustment(TierOneAdjustment toa) {
		toa.parent = this;

		string key = toa.GetType().Name;
		if (!storedDelayedTierOneAdjustments.ContainsKey(key))
			storedDelayedTierOneAdjustments.Add(key, new List<TierOneAdjustment>());
		storedDelayedTierOneAdjustments[key].Add(toa);
	}

	public void AddTierTwoAdjustment(TierTwoAdjustment toa) {
		toa.parent = this;

		string key = toa.GetType().Name;
		if (!storedTierTwoAdjustments.ContainsKey(key))
			storedTierTwoAdjustments.Add(key, new List<TierTwoAdjustment>());
		storedTierTwoAdjustments[key].Add(toa);
	}

	public void AddTierThreeAdjustment(TierThreeAdjustment toa) {
		toa.parent = this;

		string key = toa.GetType().Name;
		if (!storedTierThreeAdjustments.ContainsKey(key))
			storedTierThreeAdjustments.Add(key, new List<TierThreeAdjustment>());
		storedTierThreeAdjustments[key].Add(toa);
	}


	#endregion
}
