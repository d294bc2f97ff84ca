using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using MoonSharp.Interpreter;

/// <summary>
/// A map object whose behaviour is a Lua content entry (objects/), made by LuaObjects.Create.
/// Its script's data says what it is: `projectile` (flies its line, else a plain object that stays
/// put), `trap` (collides whenever armed), `hitsUnits` (a number: collides with units, the lowest
/// number first), `secret` (hidden from the other teams). Every hook is optional.
/// </summary>
[Serializable]
[SerializeAll]
public class LuaObject : AbilityProjectileSerializable, ILuaScripted
{
	public string scriptKey;
	public LuaState state;

	[NonSerialized][XmlIgnore][DoNotSerialize] private ContentScript script;

	[XmlIgnore][DoNotSerialize] public string ScriptKey { get { return scriptKey; } }
	[XmlIgnore][DoNotSerialize] public LuaState State { get { return state; } }
	[XmlIgnore][DoNotSerialize] public ContentScript Script { get { return script; } }

	/// <summary>
	/// Safe to repeat: finds the script again, keeps the state and its vars.
	/// </summary>
	public void Bind(RulesContent content) {
		script = content.Find(RulesContent.OBJECT, scriptKey);
		if (state == null)
			state = new LuaState();
	}

	private bool Flag(string name) {
		return script != null && script.Data(name).CastToBool();
	}

	public bool IsProjectile() {
		return Flag("projectile");
	}

	public bool IsTrap() {
		return Flag("trap");
	}

	public override bool SecretFromOtherTeams() {
		return Flag("secret");
	}

	/// <summary>
	/// null when the object doesn't hit units.
	/// </summary>
	public int? HitsUnits() {
		if (script == null)
			return null;
		DynValue order = script.Data("hitsUnits");
		return order.Type == DataType.Number ? (int) order.Number : (int?) null;
	}

	/// <summary>
	/// armed(self, battle); a trap with no such hook is always armed.
	/// </summary>
	public bool TrapArmed(BattleSerializable bs) {
		if (script == null || !script.Has("armed"))
			return true;
		BattleLua battle = new BattleLua(script.Lua, bs);
		return script.Call("armed", Self(battle), UserData.Create(battle)).CastToBool();
	}

	private DynValue Self(BattleLua battle) {
		return UserData.Create(new ObjectLua(battle, this));
	}

	// OnCreate and OnTurnBeginning have no battle, so their hooks get self only.
	public override void OnCreate() {
		if (script != null && script.Has("onCreate"))
			script.Call("onCreate", Self(null));
		else
			BaseCreate();
	}

	public void BaseCreate() {
		if (IsProjectile())
			base.OnCreate();
		else
			CreateAsObject();
	}

	public override void OnTurnBeginning() {
		if (script != null && script.Has("onTurnBeginning"))
			script.Call("onTurnBeginning", Self(null));
		else
			BaseTurnBeginning();
	}

	public void BaseTurnBeginning() {
		if (IsProjectile())
			base.OnTurnBeginning();
		else
			TurnBeginningAsObject();
	}

	public override SerializableDictionary<TileIndicatorUtility.tileIndicatorType, List<HexCoordinates>> OnMiniExecute(
		ObjectUpdateAdjustment objectAdjustment, BattleSerializable bs) {
		if (script == null || !script.Has("onMiniExecute"))
			return BaseMiniExecute(objectAdjustment, bs);
		BattleLua battle = new BattleLua(script.Lua, bs);
		return TilesLua.FromHook(script.Call("onMiniExecute", Self(battle), UserData.Create(battle),
			UserData.Create(new AdjustmentLua(battle, objectAdjustment))));
	}

	public SerializableDictionary<TileIndicatorUtility.tileIndicatorType, List<HexCoordinates>> BaseMiniExecute(
		ObjectUpdateAdjustment objectAdjustment, BattleSerializable bs) {
		return IsProjectile() ? base.OnMiniExecute(objectAdjustment, bs) : MiniExecuteAsObject(objectAdjustment, bs);
	}

	/// <summary>
	/// A hook replaces the removal from the map; it keeps it by calling self:defaultDissipate(battle, adj).
	/// </summary>
	public override void OnDissipate(BattleSerializable bs, DissipateAdjustment da) {
		if (script == null || !script.Has("onDissipate")) {
			BaseDissipate(bs, da);
			return;
		}
		BattleLua battle = new BattleLua(script.Lua, bs);
		script.Call("onDissipate", Self(battle), UserData.Create(battle), UserData.Create(new AdjustmentLua(battle, da)));
	}

	public void BaseDissipate(BattleSerializable bs, DissipateAdjustment da) {
		base.OnDissipate(bs, da);
	}

	/// <summary>
	/// onCollision(self, battle, units): units is a list of the units it meets.
	/// </summary>
	public override void OnCollision(BattleSerializable bs, List<EntitySerializable> defenderList) {
		if (script == null || !script.Has("onCollision"))
			return;
		BattleLua battle = new BattleLua(script.Lua, bs);
		Table units = new Table(script.Lua.Script);
		foreach (EntitySerializable entity in defenderList) {
			BattleUnitSerializable unit = entity as BattleUnitSerializable;
			if (unit != null)
				units.Append(UserData.Create(battle.Unit(unit)));
		}
		script.Call("onCollision", Self(battle), UserData.Create(battle), DynValue.NewTable(units));
	}
}
