using System;
using System.Collections.Generic;
using System.Xml.Serialization;

[Serializable]
[SerializeAll]
public abstract class AbilityObjectSerializable:EntitySerializable{
	public int timer;
	public int abilityPos;
	public AbilityUtility.AbilityEnum abilityType;
	
	public int health;
	public const int maxHealth = 100;
	
	public float damage;
	
	/// <summary>
	/// Not copied or serialized; GetAbilityInfo needs it set again after a copy or a load.
	/// </summary>
	[NonSerialized()]
	[XmlIgnore()]
	[DoNotSerialize]
	public BattleUnitSerializable parent;
	
	public virtual void OnTurnBeginning(){
		TurnBeginningAsObject();
	}
	
	protected void TurnBeginningAsObject(){
		ObjectUpdateAdjustment toa = new ObjectUpdateAdjustment();
		toa.parent = this;
		// An empty vector, so the default object stays on its tile.
		toa.tileAdjustment = new TranslatorVector();
		AddTierOneAdjustment(toa);
	}

	public virtual void OnCollision(BattleSerializable bs, List<EntitySerializable> defenderList){}
	
	public virtual bool SecretFromOtherTeams(){
		return false;
	}
	
	public virtual void OnCreate(){
		CreateAsObject();
	}
	
	// if not overriden by any object, they act as basic object
	protected void CreateAsObject(){
		// Objects start at full health, 100.
		health = maxHealth;
		ObjectUpdateAdjustment toa = new ObjectUpdateAdjustment();
		toa.parent = this;
		toa.tileAdjustment = new TranslatorVector();
		AddDelayedTierOneAdjustment(toa);
	}
	
	public virtual void OnDissipate(BattleSerializable bs, DissipateAdjustment da){
		health = 0;
		// Health is zeroed before removal, so code still holding the object sees it as gone.
		bs.RemoveMapObject (entityId);
	}
	
	public virtual void OnTurnEnd(){}

	public virtual SerializableDictionary<TileIndicatorUtility.tileIndicatorType, List<HexCoordinates>> OnMiniExecute(ObjectUpdateAdjustment objectAdjustment, BattleSerializable bs){
		return MiniExecuteAsObject(objectAdjustment, bs);
	}
	
	protected SerializableDictionary<TileIndicatorUtility.tileIndicatorType, List<HexCoordinates>> MiniExecuteAsObject(ObjectUpdateAdjustment objectAdjustment, BattleSerializable bs){
		// The timer stops at 0 and never goes negative.
		if(timer > 0){
			timer-=1;
		}
		return new SerializableDictionary<TileIndicatorUtility.tileIndicatorType, List<HexCoordinates>>();
	}
	
	public AbilityInstance GetAbilityInfo(){
		// Positions 1 to 4 are the four abilities and 5 the ultimate; any other value gives null.
		switch(abilityPos){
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
