using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using MoonSharp.Interpreter;
using UnityEngine;

/// <summary>
/// A unit: a body on a tile, facing a way, with abilities, buffs and passives.
/// 
///     unit.job, unit.team, unit.alive, unit.health, unit.maxHealth
///     unit.x, unit.z, unit.pos, unit.facing, unit.animation
///     unit.body, unit.onTheBoard
///     unit.canAct, unit.canMove, unit.canBasicAttack, unit.isStunned, unit.isPurgatory
///     unit.hasHitThisTurn, unit.explodedOnTurn
///     unit.addedDamage, unit.increasedPercentDamage, unit.moreDamage, unit.lessDamage
///     unit.thisTurnAddedDamage, unit.thisTurnIncreasedPercentDamage,
///         unit.thisTurnMoreDamage, unit.thisTurnLessDamage
///     unit.damageTaken, unit.visionRadius, unit.visionOffset
///     unit.premove, unit.lastAction, unit.channeledMove
///     unit:ability(3), unit:ability(5)          (1-4 are the four abilities, 5 the
///                                                ultimate)
///     unit:channelling(), unit:currentAbility(), unit:abilityFor(2)
///     unit:hasBuff('Rage'), unit:buff('Rage'), unit:buffs('Rage')
///     unit:debuffs('Insight'), unit:effects(), unit:passives()
///     unit:objectIds()
/// </summary>
[MoonSharpUserData]
public class UnitLua
{
    [MoonSharpHidden] public readonly BattleLua battle;
    [MoonSharpHidden] public readonly BattleUnitSerializable unit;

    /// <summary>Whether the unit is alive and listed among the players on its tile.</summary>
    public bool onTheBoard
    {
        get
        {
            List<int> onTile;
            // Alive alone isn't enough; the unit must also be listed on the tile at its own
            // coordinates.
            return unit.health > 0f && Bs.playerPositions.TryGetValue(new HexCoordinates(unit.gridX, unit.gridZ), out onTile) && onTile.Contains(unit.unitId);
        }
    }

    /// <summary>Shuts off one of the unit's passives, with the unit as its parent.</summary>
    public void deactivatePassive(EffectLua passive)
    {
        PassiveInstance p = Passive(passive, "deactivatePassive");
        // Parent is set before deactivating so the passive acts on this unit.
        p.parent = unit;
        p.Deactivate(Bs);
    }

    /// <summary>Takes a passive off the unit and puts a fresh one from the rules' meta in
    /// its place, activated.</summary>
    public EffectLua replacePassive(EffectLua old, DynValue key)
    {
        PassiveInstance p = Passive(old, "replacePassive");
        AbilityUtility.PassiveEnum id = LuaApi.PassiveKey(key, "replacePassive");
        PassiveMeta meta;
        if (!Bs.rules.passivesMeta.passiveMap.TryGetValue(id, out meta)) throw new ScriptRuntimeException("replacePassive: no passive " + id);
        // Works on a copy and then assigns it back, so passives is set as a whole list with the
        // fresh passive in the old one's slot.
        List<PassiveInstance> passives = new List<PassiveInstance>(unit.passives);
        int slot = passives.IndexOf(p);
        // Reference match; a passive from another unit, even of the same id, isn't found.
        if (slot < 0) throw new ScriptRuntimeException("replacePassive: " + p.id + " isn't one of the unit's passives");
        PassiveInstance fresh = meta.NewInstance(Bs.rules);
        fresh.parent = unit;
        passives[slot] = fresh;
        unit.passives = passives;
        // Activated only after it sits in the unit's list; the old passive is not deactivated
        // here.
        fresh.Activate(Bs);
        return new EffectLua(battle, fresh);
    }

    private PassiveInstance Passive(EffectLua effect, string what)
    {
        // A nil argument or a buff or debuff both raise the same error.
        PassiveInstance p = effect == null ? null : effect.effect as PassiveInstance;
        if (p == null) throw new ScriptRuntimeException(what + ": expected one of the unit's passives");
        return p;
    }

    /// <summary>Tier one adjustments waiting on the unit.</summary>
    public bool movesPending { get { return unit.storedTierOneAdjustments.Count > 0 || unit.storedDelayedTierOneAdjustments.Count > 0; } }

    [MoonSharpHidden]
    public UnitLua(BattleLua battle, BattleUnitSerializable unit) { this.battle = battle; this.unit = unit; }

    [MoonSharpHidden]
    public override bool Equals(object obj)
    {
        UnitLua l = obj as UnitLua;
        return l != null && l.unit == unit;
    }
    [MoonSharpHidden]
    public override int GetHashCode() { return RuntimeHelpers.GetHashCode(unit); }
    public override string ToString() { return "unit " + unit.unitId + " (" + unit.job + ")"; }

    /// <summary>
    /// Throws a script error when the hook has no battle, so fields that need the battle fail
    /// readably.
    /// </summary>
    private BattleSerializable Bs { get { if (battle == null) throw new ScriptRuntimeException("this hook has no battle to do that in"); return battle.bs; } }

    public int id { get { return unit.unitId; } }
    public int entityId { get { return unit.entityId; } }
    public string job { get { return LuaApi.Name(unit.job); } }
    public string gender { get { return unit.gender.ToString(); } }
    /// <summary>
    /// Team and maxHealth need a battle; the plain unit fields don't.
    /// </summary>
    public string team { get { return Bs.GetTeamFromUnit(unit).ToString(); } }
    public bool alive { get { return unit.health > 0f; } }
    public float health { get { return unit.health; } }
    public float maxHealth { get { return Bs.MaxHealth(unit); } }

    public float damageTaken { get { return unit.damageTaken; } }

    public int x { get { return unit.gridX; } set { unit.gridX = value; } }
    public int z { get { return unit.gridZ; } set { unit.gridZ = value; } }

    /// <summary>Where the unit is, as the hex it stands on.</summary>
    public HexCoordinates pos { get { return new HexCoordinates(unit.gridX, unit.gridZ); } }
    /// <summary>
    /// Casts any int with no range check.
    /// </summary>
    public int facing { get { return (int)unit.hexDirection; } set { unit.hexDirection = (DirectionUtility.sideHexagonDirections)value; } }
    public int animation { get { return (int)unit.lastAnimation; } set { unit.lastAnimation = (AnimationType)value; } }

    public bool canAct { get { return unit.canAct; } set { unit.canAct = value; } }
    public bool canMove { get { return unit.canMove; } set { unit.canMove = value; } }
    public bool canBasicAttack { get { return unit.canBasicAttack; } set { unit.canBasicAttack = value; } }
    public bool isStunned { get { return unit.isStunned; } set { unit.isStunned = value; } }
    public bool isPurgatory { get { return unit.isPurgatory; } set { unit.isPurgatory = value; } }
    public bool hasHitThisTurn { get { return unit.hasHitThisTurn; } set { unit.hasHitThisTurn = value; } }
    public int explodedOnTurn { get { return unit.explodedOnTurn; } set { unit.explodedOnTurn = value; } }
    public float addedDamage { get { return unit.addedDamage; } set { unit.addedDamage = value; } }
    public float increasedPercentDamage { get { return unit.increasedPercentDamage; } set { unit.increasedPercentDamage = value; } }
    public float moreDamage { get { return unit.moreDamage; } set { unit.moreDamage = value; } }
    public float lessDamage { get { return unit.lessDamage; } set { unit.lessDamage = value; } }
    public float thisTurnAddedDamage { get { return unit.thisTurnAddedDamage; } set { unit.thisTurnAddedDamage = value; } }
    public float thisTurnIncreasedPercentDamage { get { return unit.thisTurnIncreasedPercentDamage; } set { unit.thisTurnIncreasedPercentDamage = value; } }
    public float thisTurnMoreDamage { get { return unit.thisTurnMoreDamage; } set { unit.thisTurnMoreDamage = value; } }
    public float thisTurnLessDamage { get { return unit.thisTurnLessDamage; } set { unit.thisTurnLessDamage = value; } }
    public int visionRadius { get { return unit.visionCircleRadius; } set { unit.visionCircleRadius = value; } }
    public int visionOffset { get { return unit.visionCircleOffset; } set { unit.visionCircleOffset = value; } }

    public HexCoordinates body { get { return unit.BodyTile(); } }

    public MoveLua premove { get { return MoveLua.Of(unit.premove); } }
    public MoveLua lastAction { get { return MoveLua.Of(unit.lastAction); } }
    // The move a channel began with is kept on the channelling ability (AbilityInstance.channel).
    public MoveLua channeledMove { get { var c = unit.currentlyChanneledAbility(); return MoveLua.Of(c == null ? null : c.Item2.channel.Item2); } }

    /// <summary>One of the unit's abilities, 1-4, or 5 for the ultimate. Nil if empty.</summary>
    public AbilityLua ability(int slot)
    {
        AbilityInstance a;
        switch (slot)
        {
            case 1: a = unit.abilityOne; break;
            case 2: a = unit.abilityTwo; break;
            case 3: a = unit.abilityThree; break;
            case 4: a = unit.abilityFour; break;
            case 5: a = unit.ultimate; break;
            // Any slot outside 1-5 yields nil rather than an error.
            default: a = null; break;
        }
        return AbilityLua.Of(battle, a);
    }

    /// <summary>Whichever of the four it is, or the ultimate, told by name.</summary>
    public AbilityLua abilityByKey(DynValue key)
    {
        AbilityUtility.AbilityEnum id = LuaApi.AbilityKey(key, "abilityByKey");
        // The four come first, so a matching one wins over the ultimate.
        foreach (AbilityInstance a in unit.Abilities()) if (a != null && a.id == id) return AbilityLua.Of(battle, a);
        if (unit.ultimate != null && unit.ultimate.id == id) return AbilityLua.Of(battle, unit.ultimate);
        return null;
    }

    /// <summary>The unit's four followed by the ultimate.</summary>
    public List<AbilityLua> abilities()
    {
        List<AbilityLua> list = new List<AbilityLua>();
        // Empty slots are skipped, so the list can be shorter than five and positions don't match
        // slots.
        for (int slot = 1; slot <= 5; slot++)
        {
            AbilityLua a = ability(slot);
            if (a != null) list.Add(a);
        }
        return list;
    }

    /// <summary>The ability it's channelling a move with, if any.</summary>
    public AbilityLua channelling()
    {
        // Only the ability half of the pair is returned; the action is dropped.
        Tuple<BattleUnitSerializable.UnitAction, AbilityInstance> c = unit.currentlyChanneledAbility();
        return c == null ? null : AbilityLua.Of(battle, c.Item2);
    }

    /// <summary>The ability whose move it has queued up.</summary>
    public AbilityLua currentAbility() { return AbilityLua.Of(battle, unit.GetCurrentMove()); }

    /// <summary>The ability behind an action, by number.</summary>
    public AbilityLua abilityFor(int action) { return AbilityLua.Of(battle, unit.GetAbilityForAction((BattleUnitSerializable.UnitAction)action)); }

    /// <summary>Cuts its channels short, sparing one.</summary>
    public void interruptChannels(AbilityLua except)
    {
        // A nil except cuts every channel.
        unit.InterruptOtherChannels(except == null ? null : except.ability);
    }

    /// <summary>
    /// A key with an empty list counts as no buff.
    /// </summary>
    public bool hasBuff(DynValue key) { List<Effect> l; return unit.buffs.TryGetValue(LuaApi.EffectKey(key, "hasBuff"), out l) && l.Count > 0; }
    public bool hasDebuff(DynValue key) { List<Effect> l; return unit.debuffs.TryGetValue(LuaApi.EffectKey(key, "hasDebuff"), out l) && l.Count > 0; }

    public List<EffectLua> buffs(DynValue key) { List<Effect> l; return Wrap(unit.buffs.TryGetValue(LuaApi.EffectKey(key, "buffs"), out l) ? l : null); }
    public List<EffectLua> debuffs(DynValue key) { List<Effect> l; return Wrap(unit.debuffs.TryGetValue(LuaApi.EffectKey(key, "debuffs"), out l) ? l : null); }

    /// <summary>
    /// Returns only the first of several stacks; use buffs for all.
    /// </summary>
    public EffectLua buff(DynValue key) { List<Effect> l; return unit.buffs.TryGetValue(LuaApi.EffectKey(key, "buff"), out l) && l.Count > 0 ? new EffectLua(battle, l[0]) : null; }
    public EffectLua debuff(DynValue key) { List<Effect> l; return unit.debuffs.TryGetValue(LuaApi.EffectKey(key, "debuff"), out l) && l.Count > 0 ? new EffectLua(battle, l[0]) : null; }

    /// <summary>Every effect on the unit, buffs and debuffs together.</summary>
    public List<EffectLua> effects() { return Wrap(BattleSerializable.EffectsOn(unit)); }

    /// <summary>The unit's passives.</summary>
    public List<EffectLua> passives()
    {
        List<EffectLua> list = new List<EffectLua>();
        foreach (PassiveInstance p in unit.passives) list.Add(new EffectLua(battle, p));
        return list;
    }

    /// <summary>The unit's passive with that key, or nil.</summary>
    public EffectLua passive(DynValue key)
    {
        AbilityUtility.PassiveEnum id = LuaApi.PassiveKey(key, "passive");
        foreach (PassiveInstance p in unit.passives) if (p.id == id) return new EffectLua(battle, p);
        return null;
    }

    private List<EffectLua> Wrap(List<Effect> effects)
    {
        List<EffectLua> list = new List<EffectLua>();
        if (effects != null) foreach (Effect e in effects) list.Add(new EffectLua(battle, e));
        return list;
    }

    // objects the unit placed, and whatever is waiting on it
    public List<int> objectIds() { return new List<int>(unit.mapObjects); }
    public void addAdjustment(AdjustmentLua adjustment) { adjustment.AddTo(unit, false); }
    public void addDelayedAdjustment(AdjustmentLua adjustment) { adjustment.AddTo(unit, true); }
    public List<AdjustmentLua> pendingAdjustments(string typeName) { return AdjustmentLua.Pending(battle, unit, typeName); }

    /// <summary>The adjustment waiting for the unit's next turn, or nil.</summary>
    public AdjustmentLua nextTurnAdjustment { get { return unit.nextTurnAdjustment == null ? null : new AdjustmentLua(battle, unit.nextTurnAdjustment); } set { unit.nextTurnAdjustment = value == null ? null : (NextTurnAdjustment)value.adjustment; } }

    /// <summary>Any field of the unit, by name.</summary>
    public DynValue @get(string name) { return LuaApi.FieldOf(battle != null ? battle.host.Script : null, unit, name); }
    public void @set(string name, DynValue value) { LuaApi.SetFieldOf(unit, name, value); }
}
