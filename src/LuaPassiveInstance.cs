using System;
using System.Collections.Generic;
using System.Xml.Serialization;

/// <summary>
/// A passive whose behaviour is a Lua content entry (passives/): the same hooks as LuaEffect. The
/// script is found by the passive's id, not by effectType, which looksLike may change.
/// </summary>
[Serializable]
[SerializeAll]
public class LuaPassiveInstance : PassiveInstance, ILuaScripted
{
	/// <summary>
	/// The content key; when null, the key of id in the content given to Bind.
	/// </summary>
	public string scriptKey;
	public LuaState state;

	[NonSerialized][XmlIgnore][DoNotSerialize] private ContentScript script;

	[XmlIgnore][DoNotSerialize] public string ScriptKey { get { return scriptKey ?? (script == null ? null : script.Key); } }
	[XmlIgnore][DoNotSerialize] public LuaState State { get { return state; } }
	[XmlIgnore][DoNotSerialize] public ContentScript Script { get { return script; } }

	/// <summary>
	/// Safe to repeat: finds the script again, keeps the state and its vars.
	/// </summary>
	public void Bind(RulesContent content) {
		script = content.Find(RulesContent.PASSIVE, scriptKey ?? content.Key(RulesContent.PASSIVE, (int) id));
		if (state == null)
			state = new LuaState();
	}

	public override void Activate(BattleSerializable bs) {
		LuaEffectHooks.Plain(this, "onActivate", bs);
	}

	public override void Deactivate(BattleSerializable bs) {
		LuaEffectHooks.Plain(this, "onDeactivate", bs);
	}

	public override void OnTurnBegin(BattleSerializable bs) {
		LuaEffectHooks.Plain(this, "onTurnBegin", bs);
	}

	/// <summary>
	/// A hook replaces the timer's countdown; it keeps it by calling self:defaultTurnEnd(battle).
	/// </summary>
	public override void OnTurnEnd(BattleSerializable bs) {
		if (!LuaEffectHooks.Plain(this, "onTurnEnd", bs))
			BaseTurnEnd(bs);
	}

	public void BaseTurnEnd(BattleSerializable bs) {
		base.OnTurnEnd(bs);
	}

	public override void OnActionBegin(BattleSerializable bs) {
		LuaEffectHooks.Plain(this, "onActionBegin", bs);
	}

	public override string GenerateBlueTooltipText() {
		return LuaEffectHooks.Tooltip(this, BaseTooltip);
	}

	public string BaseTooltip() {
		return base.GenerateBlueTooltipText();
	}

	public override void OnMoveHitMe(HexCoordinates originTile, BattleSerializable bs, BattleUnitSerializable attacker, AbilityInstance ai) {
		LuaEffectHooks.Hit(this, "onMoveHitMe", originTile, bs, attacker, ai);
	}

	public override void OnMoveHitThem(HexCoordinates originTile, BattleSerializable bs, BattleUnitSerializable defender, AbilityInstance ai) {
		LuaEffectHooks.Hit(this, "onMoveHitThem", originTile, bs, defender, ai);
	}

	public override void OnLocomotion(HexCoordinates originTile, HexCoordinates endTile, BattleSerializable bs, BattleUnitSerializable bus) {
		LuaEffectHooks.Locomotion(this, originTile, endTile, bs, bus);
	}

	public override void OnDealingDamage(BattleSerializable bs, DamageEvent hit) {
		LuaEffectHooks.Damage(this, "onDealingDamage", bs, hit);
	}

	public override void OnTakingDamage(BattleSerializable bs, DamageEvent hit) {
		LuaEffectHooks.Damage(this, "onTakingDamage", bs, hit);
	}

	public override void OnDealtDamage(BattleSerializable bs, DamageEvent hit) {
		LuaEffectHooks.Damage(this, "onDealtDamage", bs, hit);
	}

	public override void OnTookDamage(BattleSerializable bs, DamageEvent hit) {
		LuaEffectHooks.Damage(this, "onTookDamage", bs, hit);
	}

	public override void OnTakingHealing(BattleSerializable bs, HealEvent heal) {
		LuaEffectHooks.Heal(this, "onTakingHealing", bs, heal);
	}

	public override void OnOthersTakingHealing(BattleSerializable bs, HealEvent heal) {
		LuaEffectHooks.Heal(this, "onOthersTakingHealing", bs, heal);
	}

	public override bool OnActing(BattleSerializable bs, Move move, AbilityInstance ability) {
		return LuaEffectHooks.Acting(this, bs, move, ability);
	}

	public override SerializableDictionary<TileIndicatorUtility.tileIndicatorType, List<HexCoordinates>>
	OnEffectAdjustment(EffectAdjustment effectAdjustment, BattleSerializable bs) {
		return LuaEffectHooks.EffectAdjustment(this, effectAdjustment, bs, base.OnEffectAdjustment);
	}
}
