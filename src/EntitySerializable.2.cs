using System;
using System.Collections.Generic;
using UnityEngine;
using System.Xml.Serialization;

/// <summary>
/// Entities are the objects on the battle's tiles, such as battle units
/// and ability objects.
/// </summary>
[Serializable]
[SerializeAll]
public abstract class EntitySerializable:TyrantSerializable{
	public DirectionUtility.sideHexagonDirections hexDirection;

	public int gridX;
	public int gridZ;
	
	public int entityId;

	// indicates which mini event was processed in a player's turn by the entity
	[NonSerialized()]
	[XmlIgnore()]
	[DoNotSerialize]
	public int processedMiniEventPos;
	
	[NonSerialized]
	[XmlIgnore]
	[DoNotSerialize]
	public Dictionary<string, List<TierOneAdjustment>> storedTierOneAdjustments;
	
	[NonSerialized]
	[XmlIgnore]
	[DoNotSerialize]
	public Dictionary<string, List<TierOneAdjustment>> storedDelayedTierOneAdjustments;
	
	[NonSerialized]
	[XmlIgnore]
	[DoNotSerialize]
	public Dictionary<string, List<TierTwoAdjustment>> storedTierTwoAdjustments;
	
	[NonSerialized]
	[XmlIgnore]
	[DoNotSerialize]
	public Dictionary<string, List<TierThreeAdjustment>> storedTierThreeAdjustments;
	
	public AnimationType lastAnimation;

	#region Constructor and Destructor
	public EntitySerializable(){
		// -1 means no mini event has been processed yet.
		processedMiniEventPos = -1;
		// These stores are not serialized or copied, so every new or cloned entity starts with
		// empty ones from this constructor.
		storedTierOneAdjustments = new Dictionary<string, List<TierOneAdjustment>>();
		storedDelayedTierOneAdjustments = new Dictionary<string, List<TierOneAdjustment>>();
		storedTierTwoAdjustments = new Dictionary<string, List<TierTwoAdjustment>>();
		storedTierThreeAdjustments = new Dictionary<string, List<TierThreeAdjustment>>();
	}
	#endregion
	
	#region StateAdjuster
	

	/// <summary>
	/// Adjustments are keyed by their exact type name and kept in the order added; the entity
	/// becomes their parent.
	/// </summary>
	public void AddTierOneAdjustment(TierOneAdjustment toa){
		toa.parent = this;
		if(!storedTierOneAdjustments.ContainsKey(toa.GetType().Name)){
			storedTierOneAdjustments.Add(toa.GetType().Name, new List<TierOneAdjustment>());
		}
		storedTierOneAdjustments[toa.GetType().Name].Add(toa);
	}
	
	/// <summary>
	/// Held apart from the regular store, so creation updates can wait for a later pass.
	/// </summary>
	public void AddDelayedTierOneAdjustment(TierOneAdjustment toa){
		toa.parent = this;
		if(!storedDelayedTierOneAdjustments.ContainsKey(toa.GetType().Name)){
			storedDelayedTierOneAdjustments.Add(toa.GetType().Name, new List<TierOneAdjustment>());
		}
		storedDelayedTierOneAdjustments[toa.GetType().Name].Add(toa);
	}
	
	public void AddTierTwoAdjustment(TierTwoAdjustment toa){
		toa.parent = this;
		if(!storedTierTwoAdjustments.ContainsKey(toa.GetType().Name)){
			storedTierTwoAdjustments.Add(toa.GetType().Name, new List<TierTwoAdjustment>());
		}
		storedTierTwoAdjustments[toa.GetType().Name].Add(toa);
	}

	public void AddTierThreeAdjustment(TierThreeAdjustment toa){
		toa.parent = this;
		if(!storedTierThreeAdjustments.ContainsKey(toa.GetType().Name)){
			storedTierThreeAdjustments.Add(toa.GetType().Name, new List<TierThreeAdjustment>());
		}
		storedTierThreeAdjustments[toa.GetType().Name].Add(toa);
	}
	#endregion
}
