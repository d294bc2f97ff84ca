using System;
using System.Collections.Generic;
using MoonSharp.Interpreter;
using MoonSharp.Interpreter.Loaders;
using UnityEngine;

/// <summary>
/// Registers the types scripts may see with MoonSharp, by hand and once per process. MoonSharp's
/// automatic CLR type registration must stay off: it would expose every CLR object to scripts.
/// </summary>
public static class LuaTypes
{
    // Registration is global, shared state, and two hosts can exist at once: whichever asks first
    // registers, the rest find it done.
    private static readonly object GATE = new object();
    /// <summary>
    /// Set only after every registration has succeeded, so a call that threw is tried again by the
    /// next one.
    /// </summary>
    private static bool registered;

    /// <summary>
    /// MoonSharp keeps static registries, so the types must be registered exactly once per process -
    /// across every host. Idempotent (serialized, and a no-op once done).
    /// </summary>
    public static void RegisterOnce()
    {
        lock (GATE)
        {
            if (registered) return;

            // Every type the scripts use is registered by hand below.
            if (UserData.RegistrationPolicy.AllowTypeAutoRegistration(typeof(object)))
                throw new InvalidOperationException("MoonSharp automatic type registration must stay off: it exposes every CLR object to scripts");

            const InteropAccessMode M = InteropAccessMode.Default;
            UserData.RegisterType<LuaHex>(M);
            UserData.RegisterType<HexCoordinates>(M);
            UserData.RegisterType<MoveDirection>(M);
            UserData.RegisterType<TranslatorVector>(M);
            UserData.RegisterType<TilesLua>(M);
            UserData.RegisterType<BattleLua>(M);
            UserData.RegisterType<UnitLua>(M);
            UserData.RegisterType<AbilityLua>(M);
            UserData.RegisterType<EffectLua>(M);
            UserData.RegisterType<ObjectLua>(M);
            UserData.RegisterType<AdjustmentLua>(M);
            // The wrappers - each exposes its own fields, never the C# object:
            //   MoveLua    Move with action/direction gettable and settable
            //   MetaLua    a definition's data, read-only
            //   DamageLua  DamageEvent (hit.amount..., hit.cancel())
            //   HealLua    HealEvent (heal.amount..., heal.cancel())
            UserData.RegisterType<MoveLua>(M);
            UserData.RegisterType<MetaLua>(M);
            UserData.RegisterType<DamageLua>(M);
            UserData.RegisterType<HealLua>(M);

            registered = true;
        }
    }
}

/// <summary>
/// A move as a script sees it: its action and direction can be read and changed.
/// </summary>
[MoonSharpUserData]
public class MoveLua
{
    /// <summary>
    /// The battle's own Move, so every setter writes through to it.
    /// </summary>
    [MoonSharpHidden] public readonly Move move;

    [MoonSharpHidden]
    public MoveLua(Move move) { this.move = move; }

    /// <summary>
    /// A null move reaches the script as nil, not as an empty wrapper.
    /// </summary>
    [MoonSharpHidden]
    public static MoveLua Of(Move move) { return move == null ? null : new MoveLua(move); }

    public int action
    {
        get { return (int)move.action; }
        // Not checked against UnitAction's members, so any integer is stored. The number matches
        // the Action table's.
        set { move.action = (BattleUnitSerializable.UnitAction)value; }
    }

    public MoveDirection direction
    {
        get { return move.moveDirection; }
        set { move.moveDirection = value; }
    }

    public MoveLua copy() { return new MoveLua(move.Copy()); }

    public override string ToString() { return Move.Describe(move); }
}
/// <summary>
/// A read-only view of a definition's data (def.cost, def.areaTarget, ...):
/// reads, no writes, no methods - the C# object itself is never exposed.
/// </summary>
[MoonSharpUserData]
public class MetaLua : MoonSharp.Interpreter.Interop.IUserDataType
{
    [MoonSharpHidden] public readonly object meta;

    [MoonSharpHidden]
    public MetaLua(object meta) { this.meta = meta; }

    // Each type's public instance fields, by name.
    private static readonly Dictionary<System.Type, Dictionary<string, System.Reflection.FieldInfo>> FIELDS =
        new Dictionary<System.Type, Dictionary<string, System.Reflection.FieldInfo>>();

    /// <summary>
    /// Built once per type on first read and kept for the process. Names match case-sensitively
    /// (Ordinal).
    /// </summary>
    private static Dictionary<string, System.Reflection.FieldInfo> Fields(System.Type type)
    {
        Dictionary<string, System.Reflection.FieldInfo> map;
        if (!FIELDS.TryGetValue(type, out map))
        {
            map = new Dictionary<string, System.Reflection.FieldInfo>(StringComparer.Ordinal);
            foreach (var field in type.GetFields(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance))
                map[field.Name] = field;
            FIELDS[type] = map;
        }
        return map;
    }

    /// <summary>
    /// As an IUserDataType, every script read comes here instead of going through reflection over
    /// this class. Only string keys resolve.
    /// </summary>
    [MoonSharpHidden]
    public DynValue Index(Script script, DynValue index, bool isDirectIndexing)
    {
        if (index.Type != DataType.String) return DynValue.Nil;
        System.Reflection.FieldInfo field;
        object value;
        // A declared field wins over an extra entry of the same name, and extra is consulted only
        // for a TooltipMeta.
        if (Fields(meta.GetType()).TryGetValue(index.String, out field))
            value = field.GetValue(meta);
        else
        {
            var tip = meta as TooltipMeta;
            if (tip == null || tip.extra == null || !tip.extra.TryGetValue(index.String, out value))
                return DynValue.Nil;
        }
        if (value is Type || value is SpriteRef) return DynValue.Nil;   // no C# Type, no asset reference
        return LuaApi.ToLua(script, value);
    }

    [MoonSharpHidden]
    public bool SetIndex(Script script, DynValue index, DynValue value, bool isDirectIndexing)
    {
        // Every write throws, whatever the key.
        throw new ScriptRuntimeException("a definition's data can't be changed in a battle (change the ability's own numbers: self.damage...)");
    }

    [MoonSharpHidden]
    public DynValue MetaIndex(Script script, string metaname)
    {
        return null;   // no iteration, no metatable tricks: plain definitions only (IUserDataType)
    }
}
/// <summary>
/// A hit in flight: a hook may read its attacker, defender, origin and type, change its amount,
/// or cancel it.
/// </summary>
[MoonSharpUserData]
public class DamageLua
{
    [MoonSharpHidden] public readonly BattleLua battle;
    [MoonSharpHidden] public readonly DamageEvent hit;

    [MoonSharpHidden]
    public DamageLua(BattleLua battle, DamageEvent hit) { this.battle = battle; this.hit = hit; }

    /// <summary>
    /// Resolved through battle.Unit on each read, not cached.
    /// </summary>
    public UnitLua attacker { get { return battle.Unit(hit.attacker); } }
    public UnitLua defender { get { return battle.Unit(hit.defender); } }
    /// <summary>
    /// Written straight into the event, with no clamp here.
    /// </summary>
    public float amount { get { return hit.amount; } set { hit.amount = value; } }
    public HexCoordinates origin { get { return hit.origin; } }
    public bool flanking { get { return hit.flanking; } }
    public int originType { get { return (int)hit.originType; } }     // Origin
    public int type { get { return hit.damageType; } }
    public bool cancelled { get { return hit.cancelled; } }           // read-only: cancel() below is the only path

    /// <summary>
    /// Once set, nothing here clears it.
    /// </summary>
    public void cancel() { hit.cancelled = true; }
}

/// <summary>
/// A heal in flight: heal.amount, heal.cancel().
/// </summary>
[MoonSharpUserData]
public class HealLua
{
    [MoonSharpHidden] public readonly BattleLua battle;
    [MoonSharpHidden] public readonly HealEvent heal;

    [MoonSharpHidden]
    public HealLua(BattleLua battle, HealEvent heal) { this.battle = battle; this.heal = heal; }

    public UnitLua healer { get { return battle.Unit(heal.healer); } }
    public UnitLua target { get { return battle.Unit(heal.target); } }
    public float amount { get { return heal.amount; } set { heal.amount = value; } }
    public int originType { get { return (int)heal.originType; } }     // Origin
    public int type { get { return heal.healType; } }
    public bool cancelled { get { return heal.cancelled; } }           // read-only: cancel() below is the only path

    public void cancel() { heal.cancelled = true; }
}
