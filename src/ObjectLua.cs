/*
 * Gives Lua scripts a view of one map object, reading and writing the wrapped
 * AbilityObjectSerializable directly so changes land on the battle state at once. Members that
 * only make sense for a projectile fall back to zero, null or the object's own tile on other
 * objects and drop writes, while members that need a scripted object go through Scripted and throw
 * otherwise. A scripted object keeps its free-form state in a Lua table reached through vars, and
 * get/set route there; other objects expose their fields by name through LuaApi. Set holds the
 * list of fields that may be assigned by name.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using MoonSharp.Interpreter;
using UnityEngine;

/// <summary>
/// An object that lives on the map: a projectile a unit fired, or a scripted object.
/// 
/// vars, timer and x/z/facing are the state it keeps; the default* hooks run the
/// object's base behaviour.
/// </summary>
[MoonSharpUserData]
public class ObjectLua
{
    /// <summary>
    /// The get method allows this to be null, passing no script on to LuaApi.FieldOf in that case.
    /// </summary>
    [MoonSharpHidden] public readonly BattleLua battle;
    [MoonSharpHidden] public readonly AbilityObjectSerializable obj;

    /// <summary>
    /// Only storedTierOneAdjustments is consulted, and a null dictionary counts as nothing pending.
    /// </summary>
    public bool hasPending(string typeName) { return obj.storedTierOneAdjustments != null && obj.storedTierOneAdjustments.ContainsKey(typeName); }
    public bool hasPendingAdjustments() { return obj.storedTierOneAdjustments != null && obj.storedTierOneAdjustments.Count > 0; }

    /// <summary>
    /// Static on AbilityObjectSerializable, so every object reports the same value whatever its own
    /// health.
    /// </summary>
    public int maxHealth { get { return AbilityObjectSerializable.maxHealth; } }

    [MoonSharpHidden] public ObjectLua(BattleLua battle, AbilityObjectSerializable obj) { this.battle = battle; this.obj = obj; }

    /// <summary>
    /// Wrappers built separately for the same object compare equal, and GetHashCode hashes that
    /// object's identity so the two agree.
    /// </summary>
    [MoonSharpHidden] public override bool Equals(object other)
    {
        ObjectLua l = other as ObjectLua;
        return l != null && l.obj == obj;
    }
    [MoonSharpHidden] public override int GetHashCode() { return RuntimeHelpers.GetHashCode(obj); }
    public override string ToString() { return "object " + obj.entityId + " (" + key + ")"; }

    /// <summary>
    /// Null for anything that isn't a projectile; the projectile members below test it on every
    /// access.
    /// </summary>
    private AbilityProjectileSerializable Projectile { get { return obj as AbilityProjectileSerializable; } }
    /// <summary>
    /// The argument names the calling member in the error, so a failed vars read reports "vars:
    /// &lt;key&gt; isn't a scripted object".
    /// </summary>
    private LuaObject Scripted(string what)
    {
        LuaObject l = obj as LuaObject;
        if (l == null) throw new ScriptRuntimeException(what + ": " + key + " isn't a scripted object");
        return l;
    }

    /// <summary>
    /// A scripted object's script key, otherwise the runtime type's name, which is what ToString
    /// and the errors print.
    /// </summary>
    public string key { get { LuaObject l = obj as LuaObject; return l != null ? l.scriptKey : obj.GetType().Name; } }
    public int id { get { return obj.entityId; } }
    /// <summary>
    /// A new wrapper on each read, or nil when the object has no parent.
    /// </summary>
    public UnitLua owner { get { return obj.parent != null ? new UnitLua(battle, obj.parent) : null; } }
    public int slot { get { return obj.abilityPos; } set { obj.abilityPos = value; } }
    public AbilityLua ability { get { return AbilityLua.Of(battle, obj.GetAbilityInfo()); } }

    /// <summary>
    /// Opens the object's stored State through its script's Lua host; throws for an object that
    /// isn't scripted.
    /// </summary>
    public Table vars { get { LuaObject l = Scripted("vars"); return l.Script.Lua.OpenState(l.State); } }
    public int x { get { return obj.gridX; } set { obj.gridX = value; } }
    public int z { get { return obj.gridZ; } set { obj.gridZ = value; } }
    public HexCoordinates pos { get { return new HexCoordinates(obj.gridX, obj.gridZ); } }
    public int facing { get { return (int)obj.hexDirection; } set { obj.hexDirection = (DirectionUtility.sideHexagonDirections)value; } }
    public int animation { get { return (int)obj.lastAnimation; } set { obj.lastAnimation = (AnimationType)value; } }
    public int timer { get { return obj.timer; } set { obj.timer = value; } }
    public int health { get { return obj.health; } set { obj.health = value; } }
    public float damage { get { return obj.damage; } set { obj.damage = value; } }

    /// <summary>
    /// A scripted object decides for itself through IsProjectile; any other object counts only if
    /// it is an AbilityProjectileSerializable.
    /// </summary>
    public bool isProjectile { get { LuaObject l = obj as LuaObject; return l != null ? l.IsProjectile() : obj is AbilityProjectileSerializable; } }

    /// <summary>
    /// On a non-projectile these read 0 or null and ignore writes instead of throwing.
    /// </summary>
    public int tilesPerTurn { get { return Projectile != null ? Projectile.tilesPerTurn : 0; } set { if (Projectile != null) Projectile.tilesPerTurn = value; } }
    public int jump { get { return Projectile != null ? Projectile.jump : 0; } set { if (Projectile != null) Projectile.jump = value; } }
    public int fall { get { return Projectile != null ? Projectile.fall : 0; } set { if (Projectile != null) Projectile.fall = value; } }
    public MoveDirection moveDirection { get { return Projectile != null ? Projectile.moveDirection : null; } set { if (Projectile != null) Projectile.moveDirection = value; } }
    public MoveDirection lineTraversed { get { return Projectile != null ? Projectile.lineTraversed : null; } set { if (Projectile != null) Projectile.lineTraversed = value; } }
    public int distanceFlown() { return Projectile != null ? Projectile.DistanceFlown() : 0; }
    /// <summary>
    /// A non-projectile reports its own current tile.
    /// </summary>
    public HexCoordinates cameFrom() { return Projectile != null ? Projectile.CameFrom() : pos; }

    public void addAdjustment(AdjustmentLua adjustment) { adjustment.AddTo(obj, false); }
    public void addDelayedAdjustment(AdjustmentLua adjustment) { adjustment.AddTo(obj, true); }
    public List<AdjustmentLua> pendingAdjustments(string typeName) { return AdjustmentLua.Pending(battle, obj, typeName); }

    // base behaviour a script can fall back on
    public void defaultCreate() { Scripted("defaultCreate").BaseCreate(); }
    public void defaultTurnBeginning() { Scripted("defaultTurnBeginning").BaseTurnBeginning(); }
    /// <summary>
    /// The battle argument wins when given; otherwise the wrapper's own battle supplies the state.
    /// </summary>
    public TilesLua defaultMiniExecute(BattleLua b, AdjustmentLua adj) { return TilesLua.Of(Scripted("defaultMiniExecute").BaseMiniExecute((ObjectUpdateAdjustment)adj.adjustment, (b ?? battle).bs)); }
    public void defaultDissipate(BattleLua b, AdjustmentLua adj) { Scripted("defaultDissipate").BaseDissipate((b ?? battle).bs, (DissipateAdjustment)adj.adjustment); }

    /// <summary>A scripted object's own vars; any other object's field by name.</summary>
    public DynValue @get(string name) { return obj is LuaObject ? vars.Get(name) : LuaApi.FieldOf(battle != null ? battle.host.Script : null, obj, name); }
    public void @set(string name, DynValue value) { if (obj is LuaObject) vars.Set(name, value); else LuaApi.SetFieldOf(obj, name, value); }

    /// <summary>Only these fields can be set; an object keeps the rest of its state
    /// in vars.</summary>
    [MoonSharpHidden]
    public void Set(string name, DynValue value)
    {
        // The casts truncate toward zero, so 2.9 sets timer to 2, and projectile-only fields go
        // through the properties above, so on other objects they are dropped without an error.
        switch (name)
        {
            case "vars":
                // merge, so `self.vars = { x = 3 }` reads as what it means
                if (value.Type != DataType.Table) throw new ScriptRuntimeException("vars is a table");
                // Keys in the new table overwrite or add, and keys it lacks keep their old values,
                // so { x = 3 } leaves an existing y alone.
                foreach (TablePair pair in value.Table.Pairs) vars.Set(pair.Key, pair.Value);
                break;
            case "timer": timer = (int)value.Number; break;
            case "health": health = (int)value.Number; break;
            case "damage": damage = (float)value.Number; break;
            case "tilesPerTurn": tilesPerTurn = (int)value.Number; break;
            case "jump": jump = (int)value.Number; break;
            case "fall": fall = (int)value.Number; break;
            case "facing": facing = (int)value.Number; break;
            case "moveDirection": moveDirection = LuaApi.Unwrap<MoveDirection>(value); break;
            case "lineTraversed": lineTraversed = LuaApi.Unwrap<MoveDirection>(value); break;
            // x, z, slot and animation have property setters but aren't listed, so this path
            // refuses them too.
            default: throw new ScriptRuntimeException("an object has no field '" + name + "' (keep its own state in vars)");
        }
    }
}
