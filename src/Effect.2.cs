using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using System.Runtime.CompilerServices;


[Serializable]
[SerializeAll]
public class Effect:TyrantSerializable, IComparable, IEquatable<Effect> {
	/// <summary>
	/// Not copied or serialized; the owner has to set it again after a copy or a load.
	/// </summary>
	[NonSerialized()]
	[XmlIgnore()]
	[DoNotSerialize]
	public BattleUnitSerializable parent;

    public bool killMe;
    public int effectId;
    public bool isTimed;
    public int turnApplied;
    public int timer;
    public EffectUtility.EffectEnum effectType;
	
	public virtual void Activate(BattleSerializable bs) {}
	
	public virtual void Deactivate(BattleSerializable bs) {}
	
	public virtual void OnTurnBegin(BattleSerializable bs) {}
	
	public virtual void OnTurnEnd(BattleSerializable bs) {
		// Untimed effects never count down.
		if(isTimed == true){
			timer-=1;
		}
	}
	
	public virtual void OnActionBegin(BattleSerializable bs) {}
	
	public virtual string GenerateBlueTooltipText() {
		string tooltip = "";
		if(isTimed == true){
			tooltip += "Duration: "+timer+"\n";
		}
		return tooltip;
	}
	
	// originTile is the tile that the attack or heal originated from,
	// it lets each effect know which direction the move came from
	public virtual void OnMoveHitMe(HexCoordinates originTile, BattleSerializable bs, BattleUnitSerializable attacker, AbilityInstance ai) {}
	public virtual void OnMoveHitThem(HexCoordinates originTile, BattleSerializable bs, BattleUnitSerializable defender, AbilityInstance ai) {}
	public virtual void OnLocomotion(HexCoordinates originTile, HexCoordinates endTile, BattleSerializable bs, BattleUnitSerializable bus) {}
	public virtual float OnDamage(HexCoordinates originTile, BattleSerializable bs, BattleUnitSerializable defender, AbilityInstance ai) { return 0; }
	public virtual void OnDealingDamage(BattleSerializable bs, DamageEvent hit) {}
	public virtual void OnTakingDamage(BattleSerializable bs, DamageEvent hit) {}
	public virtual void OnDealtDamage(BattleSerializable bs, DamageEvent hit) {}
	public virtual void OnTookDamage(BattleSerializable bs, DamageEvent hit) {}
	public virtual bool OnActing(BattleSerializable bs, Move move, AbilityInstance ability) { return false; }
	public virtual void OnTakingHealing(BattleSerializable bs, HealEvent heal) {}
	public virtual void OnOthersTakingHealing(BattleSerializable bs, HealEvent heal) {}
	
	/// <summary>
	/// Newest first: higher turnApplied, then higher effect type, timer and id sort earlier.
	/// </summary>
	public int CompareTo(object obj) {
		if (obj == this) {
			return 0;
		}
		if (obj == null || obj is Effect == false) {
			return 1;
		}
		
		
		Effect other = (Effect)obj;
		int turnAppliedComparison = turnApplied.CompareTo(other.turnApplied);
		int effectTypeComparison = ((int)effectType).CompareTo((int)other.effectType);
		int timerComparison = timer.CompareTo(other.timer);
		int effectIdComparison = effectId.CompareTo(other.effectId);
		
		if (turnAppliedComparison != 0) {
			return -1*turnAppliedComparison;
		}
		if (effectTypeComparison != 0) {
			return -1*effectTypeComparison;
		}
		if (timerComparison != 0) {
			return -1*timerComparison;
		}
		if (effectIdComparison != 0) {
			return -1*effectIdComparison;
		}
		//Equal effects should be treated as different effects
		return 1;
	}
	
	public bool Equals(Effect other) {
		// Throws on null. Equality uses the same four fields as the hash, but CompareTo treats
		// equal effects as different.
		return effectId == other.effectId && turnApplied == other.turnApplied && effectType == other.effectType && timer == other.timer;
	}
	
	public override int GetHashCode() {
		// Built from mutable fields, so changing the timer alters the hash of an effect already
		// stored in a hash set.
		return Tuple.Create(effectId, turnApplied, (int)effectType, timer).GetHashCode();
	}
	
	public virtual SerializableDictionary<TileIndicatorUtility.tileIndicatorType, List<HexCoordinates>> OnEffectAdjustment(EffectAdjustment effectAdjustment, BattleSerializable bs){
		return null;
	}
}
