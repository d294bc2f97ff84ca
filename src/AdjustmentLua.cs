/*
 * Wraps an Adjustment for Lua: it creates new adjustments by kind name, attaches them to an entity
 * at the tier their class belongs to, and lists an entity's stored tier-one adjustments. New makes
 * a blank adjustment with an empty vector, which a wrapper can fill before AddTo hands it to the
 * entity. Most properties are tied to one subclass: the getter gives a neutral value (null, 0, nil
 * or NONE) when the wrapped adjustment is another class, and the setter does nothing then. force
 * and moveType instead work on the shared tileAdjustment vector. Wrappers compare by the identity
 * of the wrapped adjustment.
 */
using System;
using System.Collections.Generic;
using MoonSharp.Interpreter;

/// <summary>Lua-facing wrapper for a <see cref="Adjustment"/>. The
/// <see cref="kind"/> read-only field gives the class name of the wrapped
/// adjustment; type-specific fields (<c>force</c>, <c>action</c>, <c>ability</c>,
/// <c>slot</c>, <c>damage</c>) are populated when present.</summary>
[MoonSharpUserData]
public class AdjustmentLua
{
    /// <summary>
    /// May be null; get then passes a null Script to LuaApi.
    /// </summary>
    [MoonSharpHidden] public readonly BattleLua battle;
    [MoonSharpHidden] public readonly Adjustment adjustment;

    [MoonSharpHidden]
    public AdjustmentLua(BattleLua battle, Adjustment adjustment)
    {
        this.battle = battle;
        this.adjustment = adjustment;
    }

    /// <summary>
    /// Equal only when both wrap the very same adjustment object.
    /// </summary>
    [MoonSharpHidden] public override bool Equals(object obj) { AdjustmentLua other = obj as AdjustmentLua; return other != null && object.ReferenceEquals(other.adjustment, adjustment); }
    [MoonSharpHidden] public override int GetHashCode() { return System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(adjustment); }

    /// <summary>
    /// Matching ignores case, so "KNOCKBACK" and "knockback" pick the same entry, and each lookup
    /// builds a new instance.
    /// </summary>
    private static readonly Dictionary<string, Func<Adjustment>> KINDS = new Dictionary<string, Func<Adjustment>>(StringComparer.OrdinalIgnoreCase)
    {
        { "ability", () => new AbilityAdjustment() },
        { "knockback", () => new KnockbackAdjustment() },
        { "teleport", () => new TeleportAdjustment() },
        { "collision", () => new CollisionAdjustment() },
        { "dissipate", () => new DissipateAdjustment() },
        { "objectUpdate", () => new ObjectUpdateAdjustment() },
        { "nextTurn", () => new NextTurnAdjustment() },
        { "postNextTurn", () => new PostNextTurnAdjustment() },
        { "effect", () => new EffectAdjustment() },
        { "postMovement", () => new PostMovementAdjustment() },
        { "damage", () => new DamageAdjustment() },
        { "death", () => new DeathAdjustment() },
    };

    [MoonSharpHidden]
    public static Adjustment New(string kind)
    {
        Func<Adjustment> make;
        // An unknown kind name throws a script error that quotes the name given.
        if (!KINDS.TryGetValue(kind, out make)) throw new ScriptRuntimeException("no adjustment kind '" + kind + "'");
        Adjustment adj = make();
        // A fresh vector is given so that the force and moveType setters, which write into
        // tileAdjustment, have something to write to.
        adj.tileAdjustment = new TranslatorVector();
        return adj;
    }

    [MoonSharpHidden]
    public void AddTo(EntitySerializable entity, bool delayed)
    {
        // The parent is assigned before the tier dispatch below.
        adjustment.parent = entity;
        TierOneAdjustment tierOne = adjustment as TierOneAdjustment;
        TierTwoAdjustment tierTwo = adjustment as TierTwoAdjustment;
        TierThreeAdjustment tierThree = adjustment as TierThreeAdjustment;
        // Tier one is checked first, and only tier one may be queued for the next mini event.
        if (tierOne != null)
        {
            if (delayed) entity.AddDelayedTierOneAdjustment(tierOne);
            else entity.AddTierOneAdjustment(tierOne);
        }
        else if (delayed)
        {
            // A delayed request for any tier-two or tier-three adjustment is refused here.
            throw new ScriptRuntimeException("only tier one adjustments can wait for the next mini event");
        }
        else if (tierTwo != null)
        {
            entity.AddTierTwoAdjustment(tierTwo);
        }
        else if (tierThree != null)
        {
            entity.AddTierThreeAdjustment(tierThree);
        }
    }

    /// <summary>Stored tier-one adjustments of a given type name, each
    /// wrapped for Lua.</summary>
    [MoonSharpHidden]
    public static List<AdjustmentLua> Pending(BattleLua battle, EntitySerializable entity, string typeName)
    {
        // Gives an empty list when the entity has no stored dictionary or no entry under typeName;
        // each call makes new wrappers.
        List<AdjustmentLua> stored = new List<AdjustmentLua>();
        List<TierOneAdjustment> found;
        if (entity.storedTierOneAdjustments != null && entity.storedTierOneAdjustments.TryGetValue(typeName, out found))
        {
            foreach (TierOneAdjustment adjustment in found) stored.Add(new AdjustmentLua(battle, adjustment));
        }
        return stored;
    }

    /// <summary>
    /// The runtime class name, e.g. "KnockbackAdjustment" for one made by New("knockback"), not the
    /// short kind key.
    /// </summary>
    public string kind { get { return adjustment.GetType().Name; } }
    public DynValue entity
    {
        get
        {
            // A unit is tried first, then an ability object; any other parent, or none, gives nil.
            BattleUnitSerializable unit = adjustment.parent as BattleUnitSerializable;
            if (unit != null) return UserData.Create(new UnitLua(battle, unit));
            AbilityObjectSerializable obj = adjustment.parent as AbilityObjectSerializable;
            if (obj != null) return UserData.Create(new ObjectLua(battle, obj));
            return DynValue.Nil;
        }
    }
    public TranslatorVector vector { get { return adjustment.tileAdjustment; } set { adjustment.tileAdjustment = value; } }
    /// <summary>
    /// Only AbilityAdjustment keeps an original vector; for other kinds this reads nil and ignores
    /// writes.
    /// </summary>
    public TranslatorVector originalVector { get { return (adjustment as AbilityAdjustment) == null ? null : (adjustment as AbilityAdjustment).originalTileAdjustment; } set { if (adjustment is AbilityAdjustment) (adjustment as AbilityAdjustment).originalTileAdjustment = value; } }
    /// <summary>
    /// Reads nil when there is no vector.
    /// </summary>
    public MoveDirection force { get { return adjustment.tileAdjustment == null ? null : adjustment.tileAdjustment.force; } set { adjustment.tileAdjustment.force = value; } }
    /// <summary>
    /// Reads NONE when there is no vector.
    /// </summary>
    public int moveType { get { return adjustment.tileAdjustment == null ? (int)MoveType.NONE : (int)adjustment.tileAdjustment.moveType; } set { adjustment.tileAdjustment.moveType = (MoveType)value; } }
    /// <summary>
    /// Tier one only: nil clears the facing, and any number is truncated to an int before being
    /// cast to a direction.
    /// </summary>
    public DynValue facing { get { TierOneAdjustment t = adjustment as TierOneAdjustment; return t != null && t.tileFacing.HasValue ? DynValue.NewNumber((int)t.tileFacing.Value) : DynValue.Nil; } set { TierOneAdjustment t = adjustment as TierOneAdjustment; if (t != null) t.tileFacing = value == null || value.IsNil() ? (DirectionUtility.sideHexagonDirections?)null : (DirectionUtility.sideHexagonDirections)(int)value.Number; } }
    public int action { get { return adjustment is AbilityAdjustment ? (int)((AbilityAdjustment)adjustment).unitAction : 0; } set { if (adjustment is AbilityAdjustment) ((AbilityAdjustment)adjustment).unitAction = (BattleUnitSerializable.UnitAction)value; } }
    /// <summary>
    /// Both next-turn kinds keep the slot as a byte, so written values wrap outside 0 to 255, e.g.
    /// 257 is stored as 1.
    /// </summary>
    public int slot { get { return adjustment is NextTurnAdjustment ? ((NextTurnAdjustment)adjustment).abilitySpot : (adjustment is PostNextTurnAdjustment ? ((PostNextTurnAdjustment)adjustment).abilitySpot : 0); } set { if (adjustment is NextTurnAdjustment) ((NextTurnAdjustment)adjustment).abilitySpot = (byte)value; if (adjustment is PostNextTurnAdjustment) ((PostNextTurnAdjustment)adjustment).abilitySpot = (byte)value; } }
    /// <summary>
    /// DamageAdjustment and DissipateAdjustment each keep their own damage field; other kinds read
    /// 0.
    /// </summary>
    public float damage { get { return adjustment is DamageAdjustment ? ((DamageAdjustment)adjustment).damage : (adjustment is DissipateAdjustment ? ((DissipateAdjustment)adjustment).damage : 0); } set { if (adjustment is DamageAdjustment) ((DamageAdjustment)adjustment).damage = value; if (adjustment is DissipateAdjustment) ((DissipateAdjustment)adjustment).damage = value; } }
    /// <summary>
    /// Maps to the ai field of a PostMovementAdjustment; writing nil clears it.
    /// </summary>
    public AbilityLua ability { get { return adjustment is PostMovementAdjustment ? AbilityLua.Of(battle, ((PostMovementAdjustment)adjustment).ai) : null; } set { if (adjustment is PostMovementAdjustment) ((PostMovementAdjustment)adjustment).ai = value == null ? null : value.ability; } }
    public EffectLua effect { get { return adjustment is EffectAdjustment && ((EffectAdjustment)adjustment).effect != null ? new EffectLua(battle, ((EffectAdjustment)adjustment).effect) : null; } set { if (adjustment is EffectAdjustment) ((EffectAdjustment)adjustment).effect = value == null ? null : value.effect; } }
    public int directionPreference { get { return adjustment is CollisionAdjustment ? (int)((CollisionAdjustment)adjustment).directionPreference : 0; } set { if (adjustment is CollisionAdjustment) ((CollisionAdjustment)adjustment).directionPreference = (DirectionUtility.sideHexagonDirections)value; } }
    /// <summary>
    /// Reading stores an empty dictionary when there is none, so this never reads nil; writing nil
    /// clears the tiles.
    /// </summary>
    public TilesLua tiles { get { if (adjustment.castTiles == null) adjustment.castTiles = new SerializableDictionary<TileIndicatorUtility.tileIndicatorType, List<HexCoordinates>>(); return new TilesLua(adjustment.castTiles); } set { adjustment.castTiles = value == null ? null : value.tiles; } }

    public DynValue get(string name) { return LuaApi.FieldOf(battle == null ? null : battle.host.Script, adjustment, name); }
    public void set(string name, DynValue value) { LuaApi.SetFieldOf(adjustment, name, value); }
    /// <summary>
    /// Only the parent changes; the adjustment isn't added to the new entity's lists, which is what
    /// AddTo does.
    /// </summary>
    public void setEntity(DynValue entity) { adjustment.parent = BattleLua.Entity(entity, "setEntity"); }
}
