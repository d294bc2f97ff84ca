using System;
using System.Collections.Generic;
using UnityEngine;
using MoonSharp.Interpreter;

// The game code's Lua → ability hooks.
//
// Each hook has the shape
//
//     script.Has (hook) ? <the hook's return> : <the game code>
public static class LuaAbilityHooks
{
	/// <summary>
	/// The proxy built for the hook's self argument; battle is null for hooks that run outside a
	/// battle turn.
	/// </summary>
	static DynValue Self (BattleLua battle, AbilityInstance ability)
	{
		return UserData.Create (new AbilityLua (battle, ability));
	}

	// Which move type a move ability makes, when its content gives one.
	public static void ReadMoveType (AbilityInstance ability, ContentScript script)
	{
		// Only a number sets the move type; a missing or non-number entry leaves the ability's
		// current move type as it is.
		DynValue v = script.Data ("moveType");
		if (v.Type == DataType.Number)
			ability.moveType = (MoveType) v.Number;
	}

	public static void Init (AbilityInstance ability)
	{
		// No null check on the script here, unlike the other hooks, so an ability reaching Init
		// must already carry a script.
		ContentScript script = ((ILuaScripted) ability).Script;
		// Init runs without a battle, so self is built with a null battle.
		if (script.Has ("onInit"))
			script.Call ("onInit", Self (null, ability));
	}

	public static void Clear (AbilityInstance ability)
	{
		ContentScript script = ((ILuaScripted) ability).Script;
		// An ability with no script has nothing to clear and is skipped.
		if (script != null && script.Has ("onClear"))
			script.Call ("onClear", Self (null, ability));
	}

	// A mod may allow a recast the rules refuse, or veto one the
	// rules allow.
	public static bool CanRecast (AbilityInstance ability, Func<bool> fallback)
	{
		ContentScript script = ((ILuaScripted) ability).Script;
		if (script == null || !script.Has ("canRecast"))
			return fallback ();
		// The hook's return replaces the rules entirely, so a nil return casts to false and
		// refuses the recast.
		return script.Call ("canRecast", Self (null, ability))
			.CastToBool ();
	}

	// onTurnBegin(self, battle): done and returns true, or not
	// scripted and returns false.
	public static bool TurnBegin (AbilityInstance ability,
	                              BattleSerializable bs)
	{
		ContentScript script = ((ILuaScripted) ability).Script;
		if (script == null || !script.Has ("onTurnBegin"))
			return false;
		// A fresh battle proxy per call, over the same Lua state as the script, so the hook sees
		// the current battle.
		BattleLua battle = new BattleLua (script.Lua, bs);
		script.Call ("onTurnBegin", Self (battle, ability),
			UserData.Create (battle));
		// True tells the caller the game's own turn-begin handling is replaced.
		return true;
	}

	// (self, battle, move): done and returns true, or not
	// scripted and returns false.
	public static bool Move (AbilityInstance ability, string hook,
	                         Move move, BattleSerializable bs)
	{
		ContentScript script = ((ILuaScripted) ability).Script;
		if (script == null || !script.Has (hook))
			return false;
		BattleLua battle = new BattleLua (script.Lua, bs);
		// The hook name is chosen by the caller, so one method serves every move hook with this
		// argument shape.
		script.Call (hook, Self (battle, ability), UserData.Create (battle),
			UserData.Create (new MoveLua (move)));
		return true;
	}

	// (self, battle, adjustment): the game's value when the Lua
	// one is not there.
	public static SerializableDictionary<TileIndicatorUtility.tileIndicatorType,
	                                     List<HexCoordinates>> Adjust<A> (
		AbilityInstance ability, string hook, A adjustment,
		BattleSerializable bs,
		Func<A, BattleSerializable,
		     SerializableDictionary<TileIndicatorUtility.tileIndicatorType,
		                            List<HexCoordinates>>> fallback)
		where A : Adjustment
	{
		ContentScript script = ((ILuaScripted) ability).Script;
		if (script == null || !script.Has (hook))
			return fallback (adjustment, bs);

		BattleLua battle = new BattleLua (script.Lua, bs);
		// The hook's return is read as tiles per indicator type; the fallback is never called once
		// the hook exists.
		return TilesLua.FromHook (script.Call (hook, Self (battle, ability),
			UserData.Create (battle),
			UserData.Create (new AdjustmentLua (battle, adjustment))));
	}

	// (self, battle, a, b): the game's value when the hook is
	// not there.
	public static bool Height (AbilityInstance ability, string hook,
	                           BattleSerializable bs,
	                           HexCoordinates a, HexCoordinates b,
	                           Func<BattleSerializable, HexCoordinates,
	                                HexCoordinates, bool> fallback)
	{
		ContentScript script = ((ILuaScripted) ability).Script;
		if (script == null || !script.Has (hook))
			return fallback (bs, a, b);

		BattleLua battle = new BattleLua (script.Lua, bs);
		// A nil or false return blocks the height check; anything else Lua counts as true passes
		// it.
		return script.Call (hook, Self (battle, ability),
			UserData.Create (battle), UserData.Create (a),
			UserData.Create (b)).CastToBool ();
	}
}
