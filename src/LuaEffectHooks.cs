using System;
using System.Linq;
using System.Collections.Generic;
using UnityEngine;
using MoonSharp.Interpreter;

// The game code's Lua → status effect hooks.
//
// Each hook is "script.Has (hook) ? <the hook's return> :
// <nothing / the game value>".
public static class LuaEffectHooks
{
	// An effect with no script yet is bound to the battle's
	// content first.
	static ContentScript ScriptOf (Effect effect, BattleSerializable bs)
	{
		ILuaScripted scripted = (ILuaScripted) effect;
		// Binding happens only once a battle with rules is at hand; without one the effect stays
		// unscripted and every hook below is skipped.
		if (scripted.Script == null && bs != null && bs.rules != null)
			scripted.Bind (bs.rules.Content);
		return scripted.Script;
	}

	static DynValue Self (BattleLua battle, Effect effect)
	{
		return UserData.Create (new EffectLua (battle, effect));
	}

	// Done and returns true, or not scripted and returns false.
	public static bool Plain (Effect effect, string hook,
	                          BattleSerializable bs)
	{
		// Going through ScriptOf lets an effect created before the battle pick up its script on
		// its first hook.
		ContentScript script = ScriptOf (effect, bs);
		if (script == null || !script.Has (hook))
			return false;
		BattleLua battle = new BattleLua (script.Lua, bs);
		script.Call (hook, Self (battle, effect), UserData.Create (battle));
		return true;
	}

	// The detail string, contained; the fallback when the hook
	// gives no string.
	public static string Tooltip (Effect effect, Func<string> fallback)
	{
		// The tooltip reads the script directly without binding, so an effect never bound falls
		// back to the game's text.
		ContentScript script = ((ILuaScripted) effect).Script;
		if (script == null || !script.Has ("tooltip"))
			return fallback ();
		// The call runs inside a containment scope that is disposed on leaving, even when the hook
		// throws.
		using (LuaHost.Containment _ = script.Lua.Contain ()) {
			DynValue r = script.Call ("tooltip", Self (null, effect));
			// A number, nil or table return falls back, so a hook can defer by returning nothing.
			return r.Type == DataType.String ? r.String : fallback ();
		}
	}

	// (self, battle, origin, other, ability): other and ability
	// are nil when there is none.
	public static void Hit (Effect effect, string hook, HexCoordinates origin,
	                        BattleSerializable bs,
	                        BattleUnitSerializable other,
	                        AbilityInstance ai)
	{
		ContentScript script = ScriptOf (effect, bs);
		if (script == null || !script.Has (hook))
			return;
		BattleLua battle = new BattleLua (script.Lua, bs);
		// Other and ability go through Box so a missing unit or ability reaches Lua as nil rather
		// than an empty proxy.
		script.Call (hook, Self (battle, effect), UserData.Create (battle),
			UserData.Create (origin), Box (battle.Unit (other)),
			Box (AbilityLua.Of (battle, ai)));
	}

	// onLocomotion(self, battle, from, to, unit).
	public static void Locomotion (Effect effect, HexCoordinates from,
	                               HexCoordinates to,
	                               BattleSerializable bs,
	                               BattleUnitSerializable unit)
	{
		ContentScript script = ScriptOf (effect, bs);
		if (script == null || !script.Has ("onLocomotion"))
			return;
		BattleLua battle = new BattleLua (script.Lua, bs);
		// The moving unit may be absent, in which case the hook gets nil as its last argument.
		script.Call ("onLocomotion", Self (battle, effect),
			UserData.Create (battle), UserData.Create (from),
			UserData.Create (to), Box (battle.Unit (unit)));
	}

	// (self, battle, damage).
	public static void Damage (Effect effect, string hook,
	                           BattleSerializable bs, DamageEvent hit)
	{
		ContentScript script = ScriptOf (effect, bs);
		if (script == null || !script.Has (hook))
			return;
		BattleLua battle = new BattleLua (script.Lua, bs);
		// The damage event goes to Lua wrapped in a proxy bound to this call's battle.
		script.Call (hook, Self (battle, effect), UserData.Create (battle),
			UserData.Create (new DamageLua (battle, hit)));
	}

	public static void Heal (Effect effect, string hook,
	                         BattleSerializable bs, HealEvent heal)
	{
		ContentScript script = ScriptOf (effect, bs);
		if (script == null || !script.Has (hook))
			return;
		BattleLua battle = new BattleLua (script.Lua, bs);
		// Same shape as Damage, with the heal event wrapped for Lua.
		script.Call (hook, Self (battle, effect), UserData.Create (battle),
			UserData.Create (new HealLua (battle, heal)));
	}

	// onActing(self, battle, move, ability): either may be nil.
	public static bool Acting (Effect effect, BattleSerializable bs,
	                           Move move, AbilityInstance ability)
	{
		ContentScript script = ScriptOf (effect, bs);
		if (script == null || !script.Has ("onActing"))
			return false;
		BattleLua battle = new BattleLua (script.Lua, bs);
		// Move and ability are both boxed, so either may be nil; a nil return casts to false.
		return script.Call ("onActing", Self (battle, effect),
			UserData.Create (battle), Box (MoveLua.Of (move)),
			Box (AbilityLua.Of (battle, ability))).CastToBool ();
	}

	// onEffectAdjustment(self, battle, adjustment): the game's
	// value when the Lua one is not there.
	public static SerializableDictionary<TileIndicatorUtility.tileIndicatorType,
	                                     List<HexCoordinates>>
		EffectAdjustment (Effect effect, EffectAdjustment adjustment,
		                  BattleSerializable bs,
		                  Func<EffectAdjustment, BattleSerializable,
		                       SerializableDictionary<TileIndicatorUtility
		                            .tileIndicatorType,
		                            List<HexCoordinates>>> fallback)
	{
		ContentScript script = ScriptOf (effect, bs);
		if (script == null || !script.Has ("onEffectAdjustment"))
			return fallback (adjustment, bs);

		BattleLua battle = new BattleLua (script.Lua, bs);
		// The hook's tile map replaces the fallback's, as in the ability adjustment hook.
		return TilesLua.FromHook (script.Call ("onEffectAdjustment",
			Self (battle, effect), UserData.Create (battle),
			UserData.Create (new AdjustmentLua (battle, adjustment))));
	}

	// A nullable argument as a hook one: nil when there is none.
	public static DynValue Box (object proxy)
	{
		// A null proxy becomes Lua nil, since a userdata cannot wrap null.
		return proxy != null ? UserData.Create (proxy) : DynValue.Nil;
	}
}
