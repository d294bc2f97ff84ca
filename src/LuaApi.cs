using System;
using System.Collections.Generic;
using System.Reflection;
using MoonSharp.Interpreter;
using MoonSharp.Interpreter.Loaders;

/// <summary>
/// What a script sees of the fight: the stock enums as read-only tables (Anim, MoveType, Tile,
/// Collision, Action, Origin, Dir, Corner), the Hex and Tiles statics, and the conversions between
/// script values and the battle's own C# values.
/// </summary>
public static class LuaApi
{
    /// <summary>
    /// Enum tables hold numbers, while ToLua hands enum values back as names; ToEnum accepts
    /// either. Hex and Tiles are statics of types that LuaTypes.RegisterOnce registers.
    /// </summary>
    public static void InstallGlobals(LuaHost host)
    {
        Script script = host.Script;

        Table globals = script.Globals;
        globals["Anim"]       = EnumTable<AnimationType>(script);
        globals["MoveType"]   = EnumTable<MoveType>(script);
        globals["Tile"]       = EnumTable<TileIndicatorUtility.tileIndicatorType>(script);
        globals["Collision"]  = EnumTable<BattleSerializable.UnitCollisionBehavior>(script);
        globals["Action"]     = EnumTable<BattleUnitSerializable.UnitAction>(script);
        globals["Origin"]     = EnumTable<AbilityUtility.DamageOriginType>(script);
        globals["Dir"]        = EnumTable<DirectionUtility.sideHexagonDirections>(script);
        globals["Corner"]     = EnumTable<DirectionUtility.cornerHexagonDirections>(script);

        globals["Hex"]        = UserData.CreateStatic<LuaHex>();
        globals["Tiles"]      = UserData.CreateStatic<TilesLua>();
    }

    // A table you can index by an enum member's name, that takes no new member and can't be
    // changed (an assignment throws).
    private static DynValue EnumTable<T>(Script script) where T : struct
    {
        // "names" holds the members, and the table scripts get stays empty. So every assignment
        // reaches __newindex and throws, and pairs() over it yields nothing. Members that share a
        // value collapse to one key, the name Enum.GetName picks.
        Table names = new Table(script);
        foreach (object value in Enum.GetValues(typeof(T)))
            names[Enum.GetName(typeof(T), value)] = Convert.ToInt32(value);

        Table proxy = new Table(script);
        Table meta  = new Table(script);
        meta["__index"]      = names;
        string name = typeof(T).Name;
        meta["__newindex"]   = DynValue.NewCallback((c, a) => { throw new ScriptRuntimeException(name + " can't be changed"); }, "__newindex");
        proxy.MetaTable = meta;
        return DynValue.NewTable(proxy);
    }

    /// <summary>
    /// A script value as a stock enum: a number (the enum's own), or its name, in any case,
    /// or a key from the loaded content (Content.Id).
    /// </summary>
    public static T ToEnum<T>(DynValue value, string what) where T : struct
    {
        // A number is truncated (2.9 gives 2) and not checked against the members, so values that
        // only a loaded content defines still convert.
        if (value.Type == DataType.Number)
            return (T)Enum.ToObject(typeof(T), (int)value.Number);
        if (value.Type == DataType.String)
        {
            T named;
            // Case is ignored, and a digit string such as "3" also parses, as that number.
            if (Enum.TryParse<T>(value.String, true, out named))
                return named;

            // With no active host, or an enum with no content kind, only stock names resolve. Id
            // gives a negative result for an unknown key.
            string kind = RulesContent.KindOfEnum(typeof(T));
            var active = LuaHost.Active;
            RulesContent rc = active == null ? null : active.Content;
            var id = (kind == null || rc == null) ? -1 : rc.Id(kind, value.String);
            if (id >= 0)
                return (T)Enum.ToObject(typeof(T), id);

            throw new ScriptRuntimeException(what + ": no " + typeof(T).Name + " '" + value.String + "'");
        }
        throw new ScriptRuntimeException(what + ": expected a " + typeof(T).Name + " (a number or a name), got " + value.Type.ToLuaTypeString());
    }

    /// <summary>
    /// The enum's name as a script reads it: the stock name, or the loaded content's own key for a
    /// value the enum doesn't define.
    /// </summary>
    public static string Name(Enum value)
    {
        // An undefined value with no content key comes back as its digits, e.g. "57".
        if (Enum.IsDefined(value.GetType(), value)) return value.ToString();

        string kind = RulesContent.KindOfEnum(value.GetType());
        var active = LuaHost.Active;
        RulesContent rc = active == null ? null : active.Content;
        string key = kind == null || rc == null ? null : rc.Key(kind, Convert.ToInt32(value));
        return key ?? value.ToString();
    }

    /// <summary>An effect, from a script: its name, or the number a loaded content gave it.</summary>
    public static EffectUtility.EffectEnum EffectKey(DynValue value, string what) { return ToEnum<EffectUtility.EffectEnum>(value, what); }
    /// <summary>An ability, from a script: its name, or what a loaded content gave it.</summary>
    public static AbilityUtility.AbilityEnum AbilityKey(DynValue value, string what) { return ToEnum<AbilityUtility.AbilityEnum>(value, what); }
    /// <summary>A passive - the stock ones by name, or a loaded content's own.</summary>
    public static AbilityUtility.PassiveEnum PassiveKey(DynValue value, string what) { return ToEnum<AbilityUtility.PassiveEnum>(value, what); }

    /// <summary>A Lua list of hexes, as the battle passes it: {hex(1,2), hex(3,4)}.</summary>
    public static List<HexCoordinates> HexList(Table table)
    {
        List<HexCoordinates> hexes = new List<HexCoordinates>();
        if (table == null) return hexes;
        // Items are read from 1 to Length. A nil or non-hex item throws, naming its 1-based
        // position, and a null table gives an empty list.
        for (int i = 1; i <= table.Length; i++)
        {
            DynValue item = table.Get(i);
            HexCoordinates hex = item.Type == DataType.UserData ? item.UserData.Object as HexCoordinates : null;
            if (hex == null) throw new ScriptRuntimeException("expected a list of hexes, item " + i + " is a " + item.Type.ToLuaTypeString());
            hexes.Add(hex);
        }
        return hexes;
    }

    /// <summary>Wraps a C# list's elements in a MoonSharp table, indexable from 1, to hand back in a
    /// callback. The elements go through UserData.Create, which needs the HexCoordinates type to be
    /// registered - LuaTypes.RegisterOnce does it.</summary>
    public static Table HexTable(Script script, IEnumerable<HexCoordinates> hexes)
    {
        Table table = new Table(script);
        if (hexes != null)
        {
            // Keys run from 1 to n with no gaps, so # and ipairs see every hex.
            int i = 1;
            foreach (HexCoordinates hex in hexes) table.Set(i++, UserData.Create(hex));
        }
        return table;
    }

    public static T Unwrap<T>(DynValue value) where T : class
    {
        // Never throws: nil, a non-userdata, or userdata of another type all give null.
        if (value == null || value.Type != DataType.UserData) return null;
        return value.UserData.Object as T;
    }

    // A public C# field of an object, by its name.
    public static DynValue FieldOf(Script script, object target, string name)
    {
        // A missing target or field reads as nil, whereas SetFieldOf throws on an unknown field.
        // Names match case-sensitively.
        if (target == null) return DynValue.Nil;
        FieldInfo field = target.GetType().GetField(name);
        if (field == null) return DynValue.Nil;
        return ToLua(script, field.GetValue(target));
    }

    public static void SetFieldOf(object target, string name, DynValue value)
    {
        FieldInfo field = target.GetType().GetField(name);
        if (field == null) throw new ScriptRuntimeException(target.GetType().Name + " has no field '" + name + "'");
        field.SetValue(target, FromLua(value, field.FieldType, name));
    }

    public static DynValue ToLua(Script script, object value)
    {
        if (value == null) return DynValue.Nil;
        // Enums leave as names, not numbers, so a field read here compares against a string, while
        // the enum tables hold numbers.
        if (value is Enum) return DynValue.NewString(Name((Enum)value));
        if (value is bool) return DynValue.NewBoolean((bool)value);
        if (value is string) return DynValue.NewString((string)value);
        if (value is int || value is float || value is double || value is byte || value is sbyte || value is short || value is long)
            return DynValue.NewNumber(Convert.ToDouble(value));
        if (value is HexCoordinates || value is MoveDirection || value is TranslatorVector)
            return UserData.Create(value);                                  // same instance: the battle's own
        return DynValue.FromObject(script, value);                          // a List<...>, say - a real table
    }

    public static object FromLua(DynValue value, Type type, string what)
    {
        if (type.IsEnum)
        {
            // As ToEnum takes it: a number, a name, or a key from the loaded content.
            return typeof(LuaApi).GetMethod(nameof(ToEnum)).MakeGenericMethod(type).Invoke(null, BindingFlags.DoNotWrapExceptions, null, new object[] { value, what }, null);
        }
        if (type == typeof(float))  return (float)value.Number;
        if (type == typeof(int))    return (int)value.Number;
        if (type == typeof(double)) return value.Number;
        // Lua truthiness applies: only nil and false give false, so 0 gives true.
        if (type == typeof(bool))   return value.CastToBool();

        // nil sets null rather than the text "nil".
        if (type == typeof(string))     return value.IsNil() ? null : value.CastToString();
        if (type == typeof(byte))       return (byte)value.Number;
        if (type == typeof(sbyte))      return (sbyte)value.Number;

        // Userdata is taken when its object fits the field's type, subclasses included.
        if (value.Type == DataType.UserData && type.IsInstanceOfType(value.UserData.Object))
            return value.UserData.Object;

        throw new ScriptRuntimeException(what + ": can't set a " + type.Name + " from a " + value.Type.ToLuaTypeString());
    }
}
