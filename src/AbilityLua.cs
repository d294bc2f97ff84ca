/*
 * Wraps one AbilityInstance, together with the BattleLua it was made in, so Lua scripts can read
 * and change the ability's runtime values, channel state and pending ultimate target. Wrappers
 * compare by the identity of the wrapped ability, so two wrappers made separately for the same
 * instance are equal and hash alike. Members that only make sense for scripted abilities go
 * through Scripted, which throws a ScriptRuntimeException for built-in ones. Methods that need
 * battle state take an optional battle argument and fall back to the stored one through Bs. The
 * generic get and set read the script's vars table for scripted abilities and go through LuaApi
 * field access for all others.
 */
using MoonSharp.Interpreter;

/// <summary>Lua-facing wrapper for a <see cref="AbilityInstance"/>.
/// Built-in abilities expose their runtime state (damage, ranges, cooldowns);
/// scripted abilities additionally expose a per-instance <c>vars</c> table.
/// The <see cref="call"/> verb invokes a Lua function defined in the script
/// as a method on this ability.</summary>
[MoonSharpUserData]
public class AbilityLua
{
    /// <summary>
    /// May be null; unit, targetUnit and get all allow for that, and Bs throws only when both this
    /// and its argument are nil.
    /// </summary>
    [MoonSharpHidden] public readonly BattleLua battle;
    [MoonSharpHidden] public readonly AbilityInstance ability;

    [MoonSharpHidden]
    public AbilityLua(BattleLua battle, AbilityInstance ability)
    {
        this.battle = battle;
        this.ability = ability;
    }

    /// <summary>
    /// Returns null for a null ability, so Lua sees nil rather than a wrapper around nothing.
    /// </summary>
    [MoonSharpHidden] public static AbilityLua Of(BattleLua battle, AbilityInstance ability) { return ability == null ? null : new AbilityLua(battle, ability); }
    /// <summary>
    /// Only the ability reference is compared; the same ability wrapped under two different battles
    /// counts as equal.
    /// </summary>
    [MoonSharpHidden] public override bool Equals(object obj) { AbilityLua other = obj as AbilityLua; return other != null && object.ReferenceEquals(other.ability, ability); }
    /// <summary>
    /// Identity hash of the ability, which matches the reference comparison in Equals even if
    /// AbilityInstance overrides GetHashCode.
    /// </summary>
    [MoonSharpHidden] public override int GetHashCode() { return System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(ability); }
    public override string ToString() { return "ability " + ability.id; }

    private ILuaAbility Scripted(string what)
    {
        // A failed cast gives a message such as "vars: <id> isn't a scripted ability", with the
        // calling member's name first.
        ILuaAbility scripted = ability as ILuaAbility;
        if (scripted == null)
            throw new ScriptRuntimeException(what + ": " + ability.id + " isn't a scripted ability");
        return scripted;
    }

    // a nil `b` falls back to the battle this wrapper was made with
    private BattleSerializable Bs(BattleLua b)
    {
        BattleLua battle = b ?? this.battle;
        if (battle == null) throw new ScriptRuntimeException("this hook has no battle to do that in");
        return battle.bs;
    }

    // --- read-only bits ---
    public string key { get { return LuaApi.Name(ability.id); } }
    public int number { get { return (int)ability.id; } }
    public int slot { get { return ability.abilityPos; } }
    public UnitLua unit { get { return ability.parent == null ? null : new UnitLua(battle, ability.parent); } }
    public MetaLua meta { get { return ability.am == null ? null : new MetaLua(ability.am); } }
    /// <summary>
    /// Opens the per-instance state table through the script's Lua object; throws for built-in
    /// abilities because it goes through Scripted.
    /// </summary>
    public Table vars { get { var s = Scripted("vars"); return s.Script.Lua.OpenState(s.State); } }
    public bool isUltimate { get { return ability is UltimateInstance; } }
    public bool isSelfCast { get { return ability.IsSelfCast(); } }

    // --- mutable runtime state (read & write) ---
    public float damage { get { return ability.damage; } set { ability.damage = value; } }
    /// <summary>
    /// Maps to maxCooldown; the turns still left are exposed separately as remainingCooldown.
    /// </summary>
    public int cooldown { get { return ability.maxCooldown; } set { ability.maxCooldown = value; } }
    public int remainingCooldown { get { return ability.remainingCooldown; } set { ability.remainingCooldown = value; } }
    public int minRange { get { return ability.minRange; } set { ability.minRange = value; } }
    public int maxRange { get { return ability.maxRange; } set { ability.maxRange = value; } }
    public int radius { get { return ability.radius; } set { ability.radius = value; } }
    public int arc { get { return ability.arc; } set { ability.arc = value; } }
    public int tilesPerTurn { get { return ability.tilesPerTurn; } set { ability.tilesPerTurn = value; } }
    /// <summary>
    /// Enums are exposed as their integer values, and any int written back is cast to the enum as
    /// is.
    /// </summary>
    public int moveType { get { return (int)ability.moveType; } set { ability.moveType = (MoveType)value; } }
    public int animation { get { return (int)ability.animationType; } set { ability.animationType = (AnimationType)value; } }

    // --- channel helpers ---
    public int channelTurns { get { return ability.channel == null ? 0 : ability.channel.Item1; } set { if (ability.channel != null) ability.channel.Item1 = value; } }
    public bool channelling { get { return ability.channel != null; } }
    public MoveLua channelMove { get { return ability.channel == null ? null : MoveLua.Of(ability.channel.Item2); } }
    // this-cast origin flags
    public bool releasing { get { return ability.releasingChannelThisCast; } }
    public bool fizzling { get { return ability.fizzlingChannelThisCast; } }
    public bool continuing { get { return ability.continuingChannelThisCast; } }
    public bool recasting { get { return ability.recastingThisCast; } }

    // --- state ---
    public void clearState() { ability.clearState(); }
    /// <summary>
    /// Clearing the tuple makes channelling false, channelTurns 0 and channelMove nil.
    /// </summary>
    public void endChannel() { ability.channel = null; }

    // --- pending (an unresolved ultimate cast) ---
    public HexCoordinates target { get { var u = ability as UltimateInstance; return u == null ? null : u.TargetTile(); } }
    public UnitLua targetUnit
    {
        get
        {
            var u = ability as UltimateInstance;
            // Needs both an ultimate and a battle, because the target unit is resolved against the
            // battle's state.
            return u == null || battle == null ? null : battle.Unit(u.TargetUnit(battle.bs));
        }
    }
    public bool pending { get { var u = ability as UltimateInstance; return u != null && u.pending; } }

    // --- methods ---
    public void defaultCast(BattleLua b, MoveLua move) { Scripted("defaultCast").BaseCast(move.move, Bs(b)); }
    public TilesLua defaultAdjust(BattleLua b, string hook, AdjustmentLua adj) { return TilesLua.Of(Scripted("defaultAdjust").BaseAdjust(hook, adj.adjustment, Bs(b))); }
    public bool heightOkayWalk(BattleLua b, HexCoordinates from, HexCoordinates to) { return Scripted("heightOkayWalk").HeightOkay(false, Bs(b), from, to); }
    public bool heightOkayCast(BattleLua b, HexCoordinates from, HexCoordinates to) { return Scripted("heightOkayCast").HeightOkay(true, Bs(b), from, to); }
    public bool defaultHeightOkay(BattleLua b, bool cast, HexCoordinates from, HexCoordinates to) { return Scripted("defaultHeightOkay").BaseHeightOkay(cast, Bs(b), from, to); }

    // --- generic field access ---
    public DynValue get(string name) { return ability is ILuaAbility ? vars.Get(name) : LuaApi.FieldOf(battle == null ? null : battle.host.Script, ability, name); }
    public void set(string name, DynValue value) { if (ability is ILuaAbility) vars.Set(name, value); else LuaApi.SetFieldOf(ability, name, value); }

    // --- channel lifecycle ---
    public void handleChannelLogic(MoveLua move) { ability.HandleChannelLogic(move.move); }
    public void setRecasting(bool recasting) { ability.recastingThisCast = recasting; }
    /// <summary>
    /// Clears all three origin flags in one chained assignment; recasting is left as is and is
    /// changed through setRecasting.
    /// </summary>
    public void clearChannelFlags() { ability.releasingChannelThisCast = ability.continuingChannelThisCast = ability.fizzlingChannelThisCast = false; }

    // --- animateMe flag ---
    public bool animateMe { get { return ability.animateMe; } set { ability.animateMe = value; } }

    // --- channel prediction ---
    public void setChannel(int turns, int action, MoveDirection direction)
    {
        // Replaces any current channel with a new tuple; the action integer is cast straight to
        // UnitAction.
        ability.channel = new intMoveTuple(turns, new Move((BattleUnitSerializable.UnitAction)action, direction));
    }

    /// <summary>Invoke a lua function the script defined as a method on
    /// this ability — e.g. another hook calling a shared helper.</summary>
    public DynValue call(string name, params DynValue[] args)
    {
        // A fresh wrapper is passed as the first argument, so the Lua function can be written as a
        // method taking self, with args following it.
        return LuaCalls.Call(Scripted("call").Script, name, UserData.Create(new AbilityLua(battle, ability)), args);
    }

    public TranslatorVector vectorRemaining(HexCoordinates start, TilesLua tiles, TranslatorVector vector)
    {
        // Hands the wrapper's raw tile dictionary to the ability.
        return ability.PostMoveVectorRemaining(start, tiles.tiles, vector);
    }

    /// <summary>
    /// Exposes the sentinel that spend writes into remainingCooldown.
    /// </summary>
    public int spentCooldown { get { return UltimateInstance.SPENT; } }
    public bool spent { get { var u = ability as UltimateInstance; return u != null && u.Spent(); } }
    /// <summary>
    /// Works on any ability, but spent reports true only for an UltimateInstance and is false for
    /// all others.
    /// </summary>
    public void spend() { ability.remainingCooldown = UltimateInstance.SPENT; }
}
