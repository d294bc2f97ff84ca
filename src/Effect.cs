using System;
using System.Collections.Generic;
using System.Xml.Serialization;

/// <summary>
/// Purpose:
///
/// Base Effect object that all effects inherit from.
/// Each effect stores information about itself and how it should perform 
/// when hooks are called.
/// </summary>
[Serializable]
[SerializeAll]
public class Effect : TyrantSerializable, IComparable, IEquatable<Effect> {

	/// <summary>
	/// Not serialized and skipped by BattleCloner, so it stays null on a copy until assigned.
	/// </summary>
	[NonSerialized]
	[XmlIgnore]
	[DoNotSerialize]
	public BattleUnitSerializable parent;

	/// <summary>
	/// Effects with this set no longer show overhead text.
	/// </summary>
	public bool killMe;
	public int effectId; // Used to find the specific effect in the unit's list

	/// <summary>
	/// The timer only counts down while isTimed is set.
	/// </summary>
	public bool isTimed;
	public int turnApplied;
	public int timer;

	public EffectUtility.EffectEnum effectType;

	/// <summary>
	/// Purpose: Each effect has 2 interface-ish functions, Activate/Dectivate
	/// 
	/// Controls what happens when the effect is activated.
	/// Used for non-hook interactions with the Unit
	/// </summary>
	public virtual void Activate(BattleSerializable bs) {
	}

	/// <summary>
	/// Controls what happens when the effect is deactivated.
	/// Used for non-hook interactions with unit.
	/// Things that are typically in deactivate : 
	///  ** destroying an animation object
	/// </summary>
	/// <param name="bs">Bs.</param>
	public virtual void Deactivate(BattleSerializable bs) {
	}

	/// <summary>
	/// Called when the effect applies itself to a unit instead of the other way around
	/// </summary>
	public virtual void OnTurnBegin(BattleSerializable bs) {
	}

	/// <summary>
	/// Called when the effect applies itself to a unit instead of the other way around
	/// </summary>
	public virtual void OnTurnEnd(BattleSerializable bs) {
		// One tick per turn end, with no floor at zero. An override must call this to keep the
		// countdown.
		if (isTimed)
			timer--;
	}

	/// <summary>
	/// Called when an action begins
	/// </summary>
	public virtual void OnActionBegin(BattleSerializable bs) {
	}
		
	/// <summary>
	/// Used for the tooltip, returns the info to be printed when hovering over the icon
	/// This is Different than the overhead Icon string.
	/// 
	/// This one is the tooltips in game when hovering over an effect
	/// 
	/// Only override this function if you need to display something to the player
	/// </summary>
	/// <returns>The tooltip text.</returns>
	public virtual string GenerateBlueTooltipText() {
		// An untimed effect gives an empty string, not null.
		string returnText = "";
		if (isTimed)
			returnText += "Duration: " + timer.ToString() + "\n";
		return returnText;
	}

	/// <summary>
	/// The text which floats above the unit dynamically (real-time)
	/// These are the Icons above HP Bars of Units.
	/// </summary>
	/// <returns>The generate effect overhead text.</returns>
	public static string OverheadText(BattleUnitSerializable unit, GameSettings rules) {
		// Dead units and missing effect metadata show no text.
		if (unit == null || unit.health <= 0f || rules == null
			|| rules.effectsMeta == null
			|| rules.effectsMeta.effectMap == null) {
			return null;
		}

		// iterate through buffs and debuffs until an effect has overhead text
		foreach (SerializableDictionary<EffectUtility.EffectEnum, List<Effect>> dict in
			new SerializableDictionary<EffectUtility.EffectEnum, List<Effect>>[] { unit.buffs, unit.debuffs }) {

			if (dict == null)
				continue;

			foreach (KeyValuePair<EffectUtility.EffectEnum, List<Effect>> pair in dict) {
				// Empty or null lists are skipped, so a type with no effects never shows.
				if (pair.Value == null || pair.Value.Count == 0)
					continue;

				EffectMeta effectMeta;
				if (!rules.effectsMeta.effectMap.TryGetValue(pair.Key, out effectMeta))
					continue;

				string text = effectMeta.Get("overheadText") as string;
				// If every effect of this type is marked killMe, the text is not shown.
				if (!string.IsNullOrEmpty(text) && pair.Value.Exists(effect => !effect.killMe))
					return text;
			}
		}

		return null;
	}

	/// <summary>
	/// Called when a move hits this unit.
	/// </summary>
	public virtual void OnMoveHitMe(HexCoordinates originTile, BattleSerializable bs, BattleUnitSerializable attacker,
		AbilityInstance ai) {
	}

	/// <summary>
	/// Delegate used when being hit
	/// </summary>
	/// <param name="bs">Bs.</param>
	/// <param name="ai">Ai.</param>
	public virtual bool OnIncomingHit(HexCoordinates originTile, BattleSerializable bs, BattleUnitSerializable attacker,
	                                  AbilityInstance ai, bool direct) {
		return false;
	}

	/// <summary>
	/// Hook called while standing on the same tile as a projectile, with a chance to do something about it.
	/// <para>If it returns true, then no other effects on the unit will get the chance to interact with this projectile
	/// this turn.</para>
	/// </summary>
	public virtual bool OnIncomingProjectile(BattleSerializable bs, AbilityProjectileSerializable projectile) {
		// Returning false lets the remaining effects on the unit react to the projectile.
		return false;
	}

	/// <summary>
	/// Hook called while this unit is trying to hit another unit.
	/// </summary>
	public virtual void OnMoveHitThem(HexCoordinates originTile, BattleSerializable bs, BattleUnitSerializable defender,
		AbilityInstance ai) {
	}

	/// <summary>
	/// Called On locomotion whenever a unit performs a move. This will trigger hooks twice, once at the origin and once at the target of the move
	/// </summary>
	public virtual void OnLocomotion(HexCoordinates originTile, HexCoordinates endTile, BattleSerializable bs,
		BattleUnitSerializable bus) {
	}

	/// <summary>
	/// Called ondamage.
	/// </summary>
	public virtual float OnDamage(HexCoordinates originTile, BattleSerializable bs, BattleUnitSerializable defender,
		AbilityInstance ai) {
		return 0;
	}

	/// <summary>
	/// Called ondamage.
	/// </summary>
	public virtual void OnDealingDamage(BattleSerializable bs, DamageEvent hit) {
	}

	/// <summary>
	/// Called ondamage.
	/// </summary>
	public virtual void OnTakingDamage(BattleSerializable bs, DamageEvent hit) {
	}

	/// <summary>
	/// Called after damage.
	/// </summary>
	public virtual void OnDealtDamage(BattleSerializable bs, DamageEvent hit) {
	}

	/// <summary>
	/// Called after damage.
	/// </summary>
	public virtual void OnTookDamage(BattleSerializable bs, DamageEvent hit) {
	}

	/// <summary>
	/// Delegate used when a unit is acting
	/// Affects an action, and returns true or false if the the action was altered (used for finishing a unit)
	/// </summary>
	/// <param name="bs">Bs.</param>
	/// <param name="move">Move.</param>
	/// <param name="ability">Ability.</param>
	public virtual bool OnActing(BattleSerializable bs, Move move, AbilityInstance ability) {
		return false;
	}

	/// <summary>
	/// Delegate used for when a unit is receiving a heal
	/// </summary>
	/// <param name="bs">Bs.</param>
	/// <param name="heal">Heal.</param>
	public virtual void OnTakingHealing(BattleSerializable bs, HealEvent heal) {
	}

	/// <summary>
	/// Delegate used for when another unit is receiving a heal
	/// </summary>
	/// <param name="bs">Bs.</param>
	/// <param name="heal">Heal.</param>
	public virtual void OnOthersTakingHealing(BattleSerializable bs, HealEvent heal) {
	}

	#region Equality

	/// <summary>
	/// Newest first: ordered descending by turnApplied, then type, timer and id. Turn 5 against
	/// turn 3 gives -1, so the turn 5 effect sorts first.
	/// </summary>
	public int CompareTo(Object obj) {
		if (obj == this)
			return 0;
		// Null or a non-Effect makes this effect sort after it.
		if (obj == null || !(obj is Effect))
			return 1;

		Effect arg = (Effect) obj;
		int turnCompare = turnApplied.CompareTo(arg.turnApplied);
		int effectTypeCompare = ((int) effectType).CompareTo((int) arg.effectType);
		int timerCompare = timer.CompareTo(arg.timer);
		int idCompare = effectId.CompareTo(arg.effectId);

		if (turnCompare != 0)
			return -1 * turnCompare;
		if (effectTypeCompare != 0)
			return -1 * effectTypeCompare;
		if (timerCompare != 0)
			return -1 * timerCompare;
		if (idCompare != 0)
			return -1 * idCompare;
		// Two different instances never compare as 0; identical keys give 1.
		return 1;
	}

	public bool Equals(Effect other) {
		// killMe and isTimed play no part in equality.
		return effectId == other.effectId &&
		turnApplied == other.turnApplied &&
		effectType == other.effectType &&
		timer == other.timer;
	}

	public override int GetHashCode() {
		// Hashes the same four fields as Equals. The timer is one of them, so a timed effect's
		// hash changes on every OnTurnEnd.
		return Tuple.Create(effectId, turnApplied, (int) effectType, timer).GetHashCode();
	}

	#endregion

	public virtual SerializableDictionary<TileIndicatorUtility.tileIndicatorType, List<HexCoordinates>>
	OnEffectAdjustment(EffectAdjustment effectAdjustment, BattleSerializable bs) {
		// Null means no tiles to indicate.
		return null;
	}
}
