using System;
using System.Collections.Generic;
using System.Xml.Serialization;

/// <summary>
/// Purpose: Backbone of all Irregular Terrain Objects. Handles most of the default 
/// behavior of Irregular Terrain Objects. These objects are unspellable.
/// 
/// This is the meta class for any type of object that can be attached to the grid.
/// This probject will be moved around as an Entity.
/// </summary>
[Serializable]
[SerializeAll]
public abstract class AbilityObjectSerializable : EntitySerializable {

	/// <summary>
	/// The lifespan. Decrements every turn. Deletes itself once its lifespan has been exceeded.
	/// If the lifespan is below 0, then it will never automatically dissipate on its own.
	/// </summary>
	public int timer;

	/// <summary>
	/// Setting to keep track of which Probject type
	/// </summary>	
	public int abilityPos;
	/// <summary>
	/// Read by ability code; set by whoever creates the object.
	/// </summary>
	public AbilityUtility.AbilityEnum abilityType;

	public int health;
	/// <summary>
	/// A constant, so it is never serialized or copied; OnCreate refills health to this value of
	/// 100.
	/// </summary>
	public const int maxHealth = 100; //Max HP
	public float damage;

	/// <summary>
	/// The parent/summoner of the Irregular Terrain Object instance.
	/// </summary>
	[NonSerialized]
	[XmlIgnore]
	[DoNotSerialize]
	public BattleUnitSerializable parent;

	/// <summary>
	/// This should be called at the beginning of a turn whenever the Irregular Terrain Object is in BattleUnitSerializable
	/// </summary>
	public virtual void OnTurnBeginning() {
		// An override must call this, or the object gets no update adjustment that turn.
		TurnBeginningAsObject();
	}

	protected void TurnBeginningAsObject() {
		ObjectUpdateAdjustment oa = new ObjectUpdateAdjustment();
		oa.parent = this;
		// A zero vector keeps the object in place while it still gets an update each turn.
		oa.tileAdjustment = new TranslatorVector(); //no movement, stays put
		AddTierOneAdjustment(oa);
	}

    /// <summary>
    /// Called when a collision occurs. Determines the effect of the collision. Defaulted to nothing.
    /// </summary>
    /// <param name="defender">Defender.</param>
    public virtual void OnCollision(BattleSerializable bs, List<EntitySerializable> defenderList) {
	}

	/// <summary>
	/// True if an ability with this probject shouldn't give information about the map to the
	/// other team.
	/// Most abilities give such information. Returns false unless an overriden method says otherwise. Def. probj dependent.
	/// </summary>
	public virtual bool SecretFromOtherTeams() {
		return false;
	}

	/// <summary>
	/// This function should be called before an Irregular Terrain Object appears on the ground.
	/// For example, a queued wall should call this function when someone queues a target location for the wall.
	/// </summary>
	public virtual void OnCreate() {
		CreateAsObject();
	}

	protected void CreateAsObject() {
		health = maxHealth;
		ObjectUpdateAdjustment oa = new ObjectUpdateAdjustment();
		oa.parent = this;
		oa.tileAdjustment = new TranslatorVector(); //no movement, stays put
		// Goes to the delayed list, unlike the turn-start update; AbilityProjectileSerializable
		// reads it back from there after calling this.
		AddDelayedTierOneAdjustment(oa);
	}

    /// <summary>
    /// This function is called when Irregular Terrain Object should disappear.
    /// Put any shut off effects here (i.e Death Animation or Ability Clean up)
    /// </summary>
	public virtual void OnDissipate(BattleSerializable bs, DissipateAdjustment da) {
		// Health is zeroed before the object is removed from the map.
		health = 0;
		bs.RemoveMapObject(entityId);
	}
    
	/// <summary>
	/// Called at the end of each turn
	/// </summary>
	public virtual void OnTurnEnd() {
	}

	/// <summary>
	/// Called on Executing an event/object by the battle simulator
	/// </summary>
	/// <returns>The execute.</returns>
	public virtual SerializableDictionary<TileIndicatorUtility.tileIndicatorType, List<HexCoordinates>> OnMiniExecute(
		ObjectUpdateAdjustment objectAdjustment, BattleSerializable bs) {
		return MiniExecuteAsObject(objectAdjustment, bs);
	}

	/// <summary>
	/// A positive timer drops by one per call and stops at 0. A zero or negative timer never
	/// changes; for example 2, 1, 0, 0.
	/// </summary>
	protected SerializableDictionary<TileIndicatorUtility.tileIndicatorType, List<HexCoordinates>> MiniExecuteAsObject(
		ObjectUpdateAdjustment objectAdjustment, BattleSerializable bs) {
		//Called every turn

		if (timer > 0)
			timer--;

		return new SerializableDictionary<TileIndicatorUtility.tileIndicatorType, List<HexCoordinates>>();
	}

	/// <summary>
	/// 1 to 4 are abilityOne to abilityFour, 5 is the ultimate, anything else null.
	/// Needs parent for 1 to 5.
	/// </summary>
	public AbilityInstance GetAbilityInfo() {
		switch (abilityPos) {
		case 1:
			return parent.abilityOne;
		case 2:
			return parent.abilityTwo;
		case 3:
			return parent.abilityThree;
		case 4:
			return parent.abilityFour;
		case 5:
			return parent.ultimate;
		default:
			return null;
		}
	}
}
