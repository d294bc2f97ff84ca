/*
 * Lets one scripted map object rewrite the time damage a unit is about to take. Apply scans every
 * battle object, asks each candidate's script whether it holds the unit, and passes the damage to
 * the chosen object's onTimeDamage.
 */
using System;
using System.Collections.Generic;
using GameCommons;
using MoonSharp.Interpreter;

/// <summary>
/// Time damage to a unit: the scripted object on the map with the lowest id that
/// holds the unit gets to change it.
/// </summary>
public static class ObjectTimeDamage
{
    /// <returns>The time damage the unit takes.</returns>
    public static float Apply(BattleSerializable bs, BattleUnitSerializable unit, float damage)
    {
        AbilityObjectSerializable obj = null;
        foreach (KeyValuePair<int, AbilityObjectSerializable> entry in bs.battleObjects)
        {
            AbilityObjectSerializable o = entry.Value;
            // Holds runs only when o would beat the current pick; with ids 7, 3, 5 all holding, 7
            // is picked, 3 replaces it, and 5 is skipped without a call.
            if ((obj == null || o.entityId < obj.entityId) && Holds(bs, o, unit)) obj = o;
        }
        // With no holder the damage passes through unchanged.
        if (obj == null) return damage;
        ContentScript script = ScriptOf(bs, obj);
        BattleLua battle = new BattleLua(script.Lua, bs);
        DynValue result = script.Call("onTimeDamage", new DynValue[]
        {
            UserData.Create(new ObjectLua(battle, obj)),
            UserData.Create(battle),
            UserData.Create(battle.Unit(unit)),
            DynValue.NewNumber(damage),
        });
        // A nil or any non-number return keeps the original damage.
        return result.Type != DataType.Number ? damage : (float)result.Number;
    }

    private static bool Holds(BattleSerializable bs, AbilityObjectSerializable obj, BattleUnitSerializable unit)
    {
        ContentScript script = ScriptOf(bs, obj);
        // An object lacking either function can never hold a unit, so Apply's call is always
        // defined.
        if (script == null || !script.Has("holds") || !script.Has("onTimeDamage")) return false;
        BattleLua battle = new BattleLua(script.Lua, bs);
        return script.Call("holds", new DynValue[] { UserData.Create(new ObjectLua(battle, obj)), UserData.Create(battle), UserData.Create(battle.Unit(unit)) }).CastToBool();
    }

    private static ContentScript ScriptOf(BattleSerializable bs, AbilityObjectSerializable obj)
    {
        LuaObject l = obj as LuaObject;
        if (l == null) return null;
        // Binds lazily to the rules' content the first time a script is needed; with no rules it
        // stays unbound and returns null.
        if (l.Script == null && bs.rules != null) l.Bind(bs.rules.Content);
        return l.Script;
    }
}
