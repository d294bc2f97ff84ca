using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using MoonSharp.Interpreter;

/// <summary>
/// The battle as a script sees it: queries on units, the board and the turn
/// order, and the actions a hook may take on them.
/// </summary>
[MoonSharpUserData]
public class BattleLua
{
    [MoonSharpHidden]
    public readonly BattleSerializable bs;
    [MoonSharpHidden]
    public readonly LuaHost host;

    [MoonSharpHidden]
    public BattleLua(LuaHost host, BattleSerializable bs)
    {
        this.host = host;
        this.bs = bs;
    }

    /// <summary>
    /// Hands a script nil for no battle, so a hook can test for it instead of getting a wrapper
    /// around nothing.
    /// </summary>
    [MoonSharpHidden]
    public static DynValue Box(LuaHost host, BattleSerializable bs)
        => bs == null ? DynValue.Nil : UserData.Create(new BattleLua(host, bs));

    /// <summary>
    /// The wrapper for a unit, or nothing for no unit.
    /// </summary>
    [MoonSharpHidden]
    public UnitLua Unit(BattleUnitSerializable unit)
        => unit == null ? null : new UnitLua(this, unit);

    /// <summary>
    /// A wrapper's identity: two wrappers of the same battle are equal.
    /// </summary>
    [MoonSharpHidden]
    public override bool Equals(object obj)
    {
        // Wrappers are made fresh on each call, so equality goes by the wrapped battle, not by the
        // wrapper object; two calls that return the same battle compare equal in a script.
        BattleLua battle = obj as BattleLua;
        return battle != null && ReferenceEquals(battle.bs, bs);
    }

    /// <summary>
    /// Hashes by the battle's identity to match Equals, even if the battle type overrides its own
    /// hash.
    /// </summary>
    [MoonSharpHidden]
    public override int GetHashCode()
        => RuntimeHelpers.GetHashCode(bs);

    /// <summary>
    /// A null wrapper unwraps to null and the call passes that on; the callee decides what a
    /// missing unit means.
    /// </summary>
    static BattleUnitSerializable U(UnitLua unit)
        => unit == null ? null : unit.unit;

    // ---- attributes ----

    /// <summary>
    /// The Battle's turn counter.
    /// </summary>
    public int turn => bs.turnCounter;

    /// <summary>
    /// Whether this evaluation runs on a preview copy of the battle.
    /// </summary>
    public bool preview => bs.previewUniverse;

    /// <summary>
    /// Rounds a value to the simulator's single precision.
    /// </summary>
    public double toFloat(double value)
        => (float)value;

    /// <summary>
    /// A field of the battle's rules by name.
    /// </summary>
    public DynValue rule(string name)
        => LuaApi.FieldOf(host.Script, bs.rules, name);

    /// <summary>
    /// Writes the battle's debug log. Does nothing in a preview.
    /// </summary>
    public void log(string message)
    {
        // A preview runs the same hooks on a copy of the battle, so logging there would print
        // every line twice and report actions that never happen.
        if (!bs.previewUniverse)
        {
            bs.LogDebug("[Lua] " + message);
        }
    }

    /// <summary>
    /// Puts a line of battle talk over a unit (`BattleUnitSerializable.AddNotice`).
    /// </summary>
    public void notice(UnitLua unit, string text)
    {
        if (unit == null || text == null)
        {
            // Checked here so a bad call names this function in its error, rather than failing on
            // the null unit further in.
            throw new ScriptRuntimeException("notice: expected a unit and its text");
        }

        bs.AddNotice(unit.unit.unitId, text);
    }

    /// <summary>
    /// A unit on the board by its id, or nothing once it's gone.
    /// </summary>
    public UnitLua unit(int unitId)
        => bs.battleUnits.TryGetValue(unitId, out BattleUnitSerializable u) ? Unit(u) : null;

    /// <summary>
    /// Every unit on the board, in no particular order.
    /// </summary>
    public List<UnitLua> units()
    {
        // Wrappers are made per call, so a unit added or removed later in the hook is not
        // reflected in this list.
        List<UnitLua> result = new List<UnitLua>();

        foreach (KeyValuePair<int, BattleUnitSerializable> pair in bs.battleUnits)
        {
            result.Add(Unit(pair.Value));
        }

        return result;
    }

    /// <summary>
    /// The id of the unit whose turn it now is (index 0 of `unitTurnOrder`), or nil
    /// when the turn order is empty.
    /// </summary>
    public DynValue turnUnitId()
        => bs.unitTurnOrder.Count > 0
            ? DynValue.NewNumber(bs.unitTurnOrder[0])
            : DynValue.Nil;

    /// <summary>
    /// The units in the turn order, front to back (the next units to act first).
    /// </summary>
    public List<UnitLua> turnOrder()
    {
        List<UnitLua> result = new List<UnitLua>();

        foreach (int id in bs.unitTurnOrder)
        {
            // An id left in the turn order after its unit has gone is skipped, so the list can be
            // shorter than the turn order.
            if (bs.battleUnits.TryGetValue(id, out BattleUnitSerializable u))
            {
                result.Add(Unit(u));
            }
        }

        return result;
    }

    // ---- the board ----

    /// <summary>
    /// Whether any unit is at this hex.
    /// </summary>
    public bool occupied(HexCoordinates hex)
        => bs.playerPositions.ContainsKey(hex);

    public UnitLua unitAt(HexCoordinates hex)
        => Unit(bs.GetUnitAtCoordinates(hex));

    public List<UnitLua> unitsAt(HexCoordinates hex)
        => Wrap(bs.GetUnitsAtCoordinates(hex));

    public UnitLua otherUnitAt(HexCoordinates hex, int exceptEntityId)
        => Unit(bs.GetOtherUnitAtCoordinates(hex, exceptEntityId));

    public List<UnitLua> otherUnitsAt(HexCoordinates hex, int exceptEntityId)
        => Wrap(bs.GetOtherUnitsAtCoordinates(hex, exceptEntityId));

    /// <summary>
    /// A null list from the battle turns into an empty one, so scripts can always iterate the
    /// result.
    /// </summary>
    List<UnitLua> Wrap(List<BattleUnitSerializable> units)
    {
        List<UnitLua> result = new List<UnitLua>();

        if (units != null)
        {
            foreach (BattleUnitSerializable unit in units)
            {
                result.Add(Unit(unit));
            }
        }

        return result;
    }

    /// <summary>
    /// Which team a unit fights for, by name.
    /// </summary>
    public string team(UnitLua unit)
        => bs.GetTeamFromUnit(U(unit)).ToString();

    public bool sameTeam(UnitLua a, UnitLua b)
        => a != null && b != null && bs.GetTeamFromUnit(a.unit) == bs.GetTeamFromUnit(b.unit);

    /// <summary>
    /// The unit's max health (`bs.MaxHealth`).
    /// </summary>
    public float maxHealth(UnitLua unit)
        => bs.MaxHealth(U(unit));

    public bool onBoard(HexCoordinates hex)
        => bs.map.Contains(hex);

    /// <summary>
    /// The highest tile at a hex's column (`bs.map.GetHighestTile`).
    /// </summary>
    public HexCoordinates tile(HexCoordinates hex)
        => bs.map.GetHighestTile(hex);

    /// <summary>
    /// The lowest tile at a hex's column (`bs.map.GetLowestTile`).
    /// </summary>
    public HexCoordinates lowestTile(HexCoordinates hex)
        => bs.map.GetLowestTile(hex);

    /// <summary>
    /// Whether the height difference between two tiles is within the given jump and
    /// fall (`BattleSerializable.TileHeightOkay`).
    /// </summary>
    public bool heightOkay(HexCoordinates a, HexCoordinates b, int jump, int fall)
        => bs.TileHeightOkay(a, b, jump, fall);

    /// <summary>
    /// The hexes from one to another in a direction (`bs.GetLineIgnoreEverything`).
    /// </summary>
    public List<HexCoordinates> lineIgnoringEverything(HexCoordinates a, HexCoordinates b, int direction)
        => bs.GetLineIgnoreEverything(a, b, (DirectionUtility.sideHexagonDirections)direction);

    /// <summary>
    /// The hexes on a ray in a direction (`bs.GetInfiniteLineIgnoreEverything`).
    /// </summary>
    public List<HexCoordinates> infiniteLine(HexCoordinates a, HexCoordinates b, int direction, int minRange)
        => bs.GetInfiniteLineIgnoreEverything(a, b, (DirectionUtility.sideHexagonDirections)direction, minRange);

    /// <summary>
    /// The hexes on the line from one to another that the height allowance
    /// `jump`/`fall` lets a walker reach (`bs.GetLineConsiderHeight`).
    /// </summary>
    public List<HexCoordinates> lineConsideringHeight(HexCoordinates a, HexCoordinates b, int direction, int jump, int fall)
        => bs.GetLineConsiderHeight(a, b, (DirectionUtility.sideHexagonDirections)direction, jump, fall);

    /// <summary>
    /// The hexes of an ability's area (`AbilityUtility.GetAoeCoords`).
    /// </summary>
    public List<HexCoordinates> area(HexCoordinates start, int arc, int radius, int direction, int jump, int fall, bool useHeights = true)
        => AbilityUtility.GetAoeCoords(bs, start, arc, radius, (DirectionUtility.sideHexagonDirections)direction, jump, fall, useHeights);

    /// <summary>
    /// The hexes on a straight line out of a start's hex (`AbilityUtility.GetHexLine`).
    /// </summary>
    public List<HexCoordinates> hexLine(HexCoordinates start, int direction, int jump, int fall, int n)
        => AbilityUtility.GetHexLine(bs, start, (DirectionUtility.sideHexagonDirections)direction, jump, fall, n);

    /// <summary>
    /// A free tile near a hex (`bs.GetFirstAvailableFreeTile`).
    /// </summary>
    public HexCoordinates freeTileNear(HexCoordinates start, int direction)
        => bs.GetFirstAvailableFreeTile(start, (DirectionUtility.sideHexagonDirections)direction);

    /// <summary>
    /// Runs the on-hit effects for a given hit (`BattleSerializable.ApplyOnHitEffects`).
    /// </summary>
    public bool hit(HexCoordinates origin, UnitLua attacker, UnitLua defender, AbilityLua ability)
        => bs.ApplyOnHitEffects(origin, U(attacker), U(defender), ability == null ? null : ability.ability);

    /// <summary>
    /// Deals attack damage (`BattleSerializable.AddAttackDamage`). `opts` may carry
    /// `attackMods`, `defenseMods`, `friendlyFire` and `flanking` (all on by
    /// default), an `origin` (a `DamageOriginType` name) and a numeric `type`.
    /// Returns the amount dealt.
    /// </summary>
    public float attack(double amount, HexCoordinates origin, UnitLua attacker, UnitLua defender, Table opts)
    {
        // Each flag stays on unless the opts table sets it; an explicit false turns it off, and a
        // nil or missing key keeps the default.
        bool attackMods = Flag(opts, "attackMods", true);
        bool defenseMods = Flag(opts, "defenseMods", true);
        bool friendlyFire = Flag(opts, "friendlyFire", true);
        bool flanking = Flag(opts, "flanking", true);
        // An origin given by name must match a DamageOriginType, and a bad name throws; with no
        // origin the damage counts as an attack.
        AbilityUtility.DamageOriginType originType = opts != null && !opts.Get("origin").IsNil()
            ? LuaApi.ToEnum<AbilityUtility.DamageOriginType>(opts.Get("origin"), "attack origin")
            : AbilityUtility.DamageOriginType.ATTACK;
        // A type that isn't a number, such as a string "2", is ignored and becomes 0 instead of
        // raising an error.
        int type = opts != null && opts.Get("type").Type == DataType.Number ? (int)opts.Get("type").Number : 0;
        return bs.AddAttackDamage((float)amount, origin, U(attacker), U(defender), attackMods, defenseMods, friendlyFire, flanking, originType, type);
    }

    /// <summary>
    /// Deals damage without modifiers (`BattleSerializable.AddPureDamage`). `opts`
    /// may carry an `origin` (a `DamageOriginType` name) and a numeric `type`.
    /// </summary>
    public void pureDamage(double amount, UnitLua defender, UnitLua attacker, Table opts)
    {
        // With no opts the battle's own default overload chooses origin and type.
        if (opts == null)
        {
            bs.AddPureDamage((float)amount, U(defender), U(attacker));
            return;
        }

        // Without an origin, pure damage counts as PURE, unlike attack which defaults to ATTACK
        // and heal which defaults to ABILITY.
        AbilityUtility.DamageOriginType originType = !opts.Get("origin").IsNil()
            ? LuaApi.ToEnum<AbilityUtility.DamageOriginType>(opts.Get("origin"), "pureDamage origin")
            : AbilityUtility.DamageOriginType.PURE;
        int type = opts.Get("type").Type == DataType.Number ? (int)opts.Get("type").Number : 0;
        bs.AddPureDamage((float)amount, U(defender), U(attacker), originType, type);
    }

    /// <summary>
    /// Heals a unit (`BattleSerializable.AddHealing`) and returns the amount healed.
    /// </summary>
    public float heal(double amount, UnitLua target, UnitLua healer, DynValue origin, int type)
    {
        // MoonSharp may pass a missing argument as null or as Nil; either counts as no origin.
        AbilityUtility.DamageOriginType originType = origin == null || origin.IsNil()
            ? AbilityUtility.DamageOriginType.ABILITY
            : LuaApi.ToEnum<AbilityUtility.DamageOriginType>(origin, "heal origin");
        return bs.AddHealing((float)amount, U(target), U(healer), originType, type);
    }

    /// <summary>
    /// Whether an attack from a hex flanks the defender (`BattleSerializable.isFlanking`).
    /// </summary>
    public bool isFlanking(HexCoordinates origin, UnitLua defender)
        => bs.isFlanking(origin, U(defender));

    /// <summary>
    /// An amount with the attacker's damage modifiers applied.
    /// </summary>
    public float withAttackBonuses(double amount, UnitLua attacker)
        => bs.ApplyAttackModifierToDamage((float)amount, U(attacker));

    /// <summary>
    /// A flag from an opts table, or the fallback when the table or the key is missing.
    /// </summary>
    static bool Flag(Table opts, string name, bool fallback)
    {
        DynValue flag = opts == null ? null : opts.Get(name);
        // Any non-nil value goes through Lua truthiness, so 0 or "" count as true and only false
        // turns a flag off.
        return flag != null && !flag.IsNil() ? flag.CastToBool() : fallback;
    }

    /// <summary>
    /// Adds a buff to a unit (`BattleSerializable.AddBuff`): the key names an effect,
    /// the fields are set on the fresh instance. Returns the instance.
    /// </summary>
    public EffectLua addBuff(UnitLua unit, DynValue key, Table fields)
    {
        // The effect is fully built and its fields applied before it is added, so the battle's add
        // logic sees the final timer and vars.
        Effect effect = NewEffect(key, fields, "addBuff");
        bs.AddBuff(U(unit), effect);
        return new EffectLua(this, effect);
    }

    /// <summary>
    /// Adds a debuff to a unit (`BattleSerializable.AddDebuff`).
    /// </summary>
    public EffectLua addDebuff(UnitLua unit, DynValue key, Table fields)
    {
        Effect effect = NewEffect(key, fields, "addDebuff");
        bs.AddDebuff(U(unit), effect);
        return new EffectLua(this, effect);
    }

    Effect NewEffect(DynValue key, Table fields, string what)
    {
        EffectUtility.EffectEnum sort = LuaApi.EffectKey(key, what);
        // A key that names a valid sort with no metadata in these rules is an error, not a silent
        // no-op.
        if (!bs.rules.effectsMeta.effectMap.TryGetValue(sort, out EffectMeta meta))
        {
            throw new ScriptRuntimeException(what + ": no effect " + sort.ToString());
        }

        Effect effect = meta.NewEffect(bs.rules);

        if (fields != null)
        {
            EffectLua view = new EffectLua(this, effect);

            foreach (TablePair pair in fields.Pairs)
            {
                // Each field goes through EffectLua.Set, so "timer", "isTimed" and "vars" get
                // special handling and other keys become script vars or native fields.
                view.Set(pair.Key.CastToString(), pair.Value);
            }
        }

        return effect;
    }

    /// <summary>
    /// Removes all of a unit's buffs of a sort (`BattleSerializable.RemoveAllBuffsOfType`).
    /// </summary>
    public void removeBuffs(UnitLua unit, DynValue key)
        => bs.RemoveAllBuffsOfType(U(unit), LuaApi.EffectKey(key, "removeBuffs"));

    /// <summary>
    /// Moves an entity along a line (`BattleSerializable.MoveEntityThroughLine`) and
    /// returns the tiles it passed.
    /// </summary>
    public TilesLua moveThroughLine(DynValue entity, TranslatorVector tv, bool giveRest, int howFar, MoveDirection traversed, int collision)
    {
        // The collision argument is a plain int cast to UnitCollisionBehavior; a value outside the
        // enum is not checked here.
        return TilesLua.Of(bs.MoveEntityThroughLine(Entity(entity, "moveThroughLine"), tv, giveRest, howFar, traversed, (BattleSerializable.UnitCollisionBehavior)collision));
    }

    /// <summary>
    /// Teleports a unit along a translator vector (`BattleSerializable.MoveUnitTeleport`);
    /// the collision behavior goes by int (`BattleSerializable.UnitCollisionBehavior`).
    /// </summary>
    public TilesLua teleport(UnitLua unit, TranslatorVector tv, int collision)
    {
        return TilesLua.Of(bs.MoveUnitTeleport(U(unit), tv, (BattleSerializable.UnitCollisionBehavior)collision));
    }

    /// <summary>
    /// Updates the position map for an entity that moved from `oldPos`
    /// (`BattleSerializable.RefreshPositionMap`).
    /// </summary>
    public void refreshPosition(HexCoordinates oldPos, DynValue entity)
    {
        bs.RefreshPositionMap(oldPos, Entity(entity, "refreshPosition"));
    }

    /// <summary>
    /// Runs the battle's locomotion handling for an entity's move
    /// (`BattleSerializable.OnLocomotion`).
    /// </summary>
    public void locomotion(DynValue entity, HexCoordinates oldOrigin, HexCoordinates currentOrigin)
    {
        bs.OnLocomotion(Entity(entity, "locomotion"), oldOrigin, currentOrigin);
    }

    /// <summary>
    /// Checks an entity for collisions (`BattleSerializable.CheckForCollisions`).
    /// </summary>
    public bool checkCollisions(DynValue entity)
        => bs.CheckForCollisions(Entity(entity, "checkCollisions"));

    /// <summary>
    /// Unwraps a script's `entity` value, which is a unit or an object.
    /// </summary>
    [MoonSharpHidden]
    public static EntitySerializable Entity(DynValue value, string what)
    {
        // Anything that isn't a unit or object wrapper, including nil, a number or another
        // userdata, ends in the error below.
        object obj = value != null && value.Type == DataType.UserData ? value.UserData.Object : null;
        if (obj is UnitLua unit)
        {
            return unit.unit;
        }

        if (obj is ObjectLua objectLua)
        {
            return objectLua.obj;
        }

        throw new ScriptRuntimeException(what + ": expected a unit or an object");
    }

    /// <summary>
    /// Creates a battle object of a kind and queues it on an adjustment
    /// (`BattleSerializable.QueueBattleObject`). Returns the object.
    /// </summary>
    public ObjectLua spawn(DynValue key, UnitLua owner, HexCoordinates at, int slot, AdjustmentLua on, Table fields)
    {
        // Checked before ToUpperInvariant so a number key gives a script error instead of a null
        // dereference.
        if (key.Type != DataType.String)
        {
            throw new ScriptRuntimeException("spawn: an object's key is a string");
        }

        // Object kinds are looked up in upper case, so "fire" and "FIRE" find the same script.
        string kind = key.String.ToUpperInvariant();
        ContentScript script = bs.rules.Content.Find("object", kind);
        if (script == null)
        {
            throw new ScriptRuntimeException("spawn: no object " + kind);
        }

        // Position, slot and owner are set before the fields so a script's own fields can override
        // them.
        AbilityObjectSerializable obj = LuaObjects.Create(script);
        obj.gridX = at.X;
        obj.gridZ = at.Z;
        obj.abilityPos = slot;
        obj.parent = U(owner);
        AbilityInstance info = obj.GetAbilityInfo();
        // The ability type is copied only when the object's ability info resolves; otherwise it
        // stays as Create left it.
        if (info != null)
        {
            obj.abilityType = info.id;
        }

        ObjectLua wrap = new ObjectLua(this, obj);

        if (fields != null)
        {
            foreach (TablePair pair in fields.Pairs)
            {
                wrap.Set(pair.Key.CastToString(), pair.Value);
            }
        }

        // The adjustment check comes last, so on a bad adjustment the object is already built but
        // never queued.
        TierOneAdjustment adjustment = on == null ? null : on.adjustment as TierOneAdjustment;
        if (adjustment == null)
        {
            throw new ScriptRuntimeException("spawn: an object is queued on a unit's or object's adjustment (the hook's)");
        }

        bs.QueueBattleObject(U(owner), obj, adjustment);
        return wrap;
    }

    /// <summary>
    /// A battle object by entity id, or nothing once it's gone.
    /// </summary>
    public ObjectLua @object(int entityId)
        => bs.battleObjects.TryGetValue(entityId, out AbilityObjectSerializable obj) ? new ObjectLua(this, obj) : null;

    /// <summary>
    /// Every battle object on the board, in no particular order.
    /// </summary>
    public List<ObjectLua> objects()
    {
        List<ObjectLua> result = new List<ObjectLua>();

        foreach (KeyValuePair<int, AbilityObjectSerializable> pair in bs.battleObjects)
        {
            result.Add(new ObjectLua(this, pair.Value));
        }

        return result;
    }

    /// <summary>
    /// Removes a battle object from play (<c>BattleSerializable.RemoveMapObject</c>).
    /// </summary>
    public void removeObject(int entityId)
    {
        bs.RemoveMapObject(entityId);
    }

    /// <summary>
    /// A new adjustment of the named kind (`AdjustmentLua.New`).
    /// </summary>
    public AdjustmentLua newAdjustment(string kind)
    {
        return new AdjustmentLua(this, AdjustmentLua.New(kind));
    }

    /// <summary>
    /// An ability sort's metadata by key name, or nothing for a kind the rules lack.
    /// </summary>
    public MetaLua abilityMeta(DynValue key)
    {
        // A name that isn't an ability key throws inside AbilityKey; only a valid key the rules
        // lack returns nil.
        return bs.rules.abilitiesMeta.abilityMap.TryGetValue(LuaApi.AbilityKey(key, "abilityMeta"), out AbilityMeta meta)
            ? new MetaLua(meta) : null;
    }

    /// <summary>
    /// A passive sort's metadata by key name.
    /// </summary>
    public MetaLua passiveMeta(DynValue key)
    {
        return bs.rules.passivesMeta.passiveMap.TryGetValue(LuaApi.PassiveKey(key, "passiveMeta"), out PassiveMeta meta)
            ? new MetaLua(meta) : null;
    }

    /// <summary>
    /// An effect sort's metadata by key name (`EffectUtility.EffectEnum`).
    /// </summary>
    public MetaLua effectMeta(DynValue key)
    {
        return bs.rules.effectsMeta.effectMap.TryGetValue(LuaApi.EffectKey(key, "effectMeta"), out EffectMeta meta)
            ? new MetaLua(meta) : null;
    }

    /// <summary>
    /// Strips a unit's debuffs of a sort, returning their ids to the free pool.
    /// </summary>
    public void spendDebuffs(UnitLua unit, DynValue key)
    {
        // The key is checked even for a nil unit, so a bad name raises an error either way.
        EffectUtility.EffectEnum sort = LuaApi.EffectKey(key, "spendDebuffs");

        if (unit == null || !unit.unit.debuffs.TryGetValue(sort, out List<Effect> debuffs))
        {
            return;
        }

        // Unlike removeDebuffs, this does not call Deactivate, so the debuffs' deactivation logic
        // never runs; only their ids go back to the pool.
        foreach (Effect debuff in debuffs)
        {
            bs.availableEffectIds.Add(debuff.effectId);
        }

        // The whole sort is removed after the loop, since removing it inside would change the list
        // being iterated.
        unit.unit.debuffs.Remove(sort);
    }

    /// <summary>
    /// Removes a unit's debuffs of a sort: each is deactivated and its id returns to
    /// the free pool.
    /// </summary>
    public void removeDebuffs(UnitLua unit, DynValue key)
    {
        // As in spendDebuffs, a nil unit has nothing to remove.
        BattleUnitSerializable target = U(unit);
        EffectUtility.EffectEnum sort = LuaApi.EffectKey(key, "removeDebuffs");

        if (target == null || !target.debuffs.TryGetValue(sort, out List<Effect> debuffs))
        {
            return;
        }

        foreach (Effect debuff in debuffs)
        {
            // Each debuff is deactivated before its id goes back to the pool, so the id is not
            // reused while the debuff is still active.
            debuff.Deactivate(bs);
            bs.availableEffectIds.Add(debuff.effectId);
        }

        target.debuffs.Remove(sort);
    }

    /// <summary>
    /// An ability key's number (`AbilityUtility.AbilityEnum`).
    /// </summary>
    public int abilityNumber(DynValue key)
        => (int)LuaApi.AbilityKey(key, "abilityNumber");

    /// <summary>
    /// The hexes a path from one hex to another passes through
    /// (`BattleSerializable.GhostPath`).
    /// </summary>
    public List<HexCoordinates> ghostPath(HexCoordinates from, HexCoordinates to)
        => BattleSerializable.GhostPath(bs.map, from, to);

    /// <summary>
    /// Moves an entity to a hex (`BattleSerializable.MoveEntityBackend`), noting the
    /// step in `tiles`.
    /// </summary>
    public bool moveEntityTo(DynValue entity, HexCoordinates to, int jump, int fall, TilesLua tiles, int collision)
    {
        // The step is recorded in the caller's own tiles, so several moves can add to one record.
        if (tiles == null)
        {
            throw new ScriptRuntimeException("moveEntityTo: the tiles to note the step in");
        }

        return bs.MoveEntityBackend(Entity(entity, "moveEntityTo"), to, jump, fall, tiles.tiles, (BattleSerializable.UnitCollisionBehavior)collision);
    }

    /// <summary>
    /// A gender's job passive id by its name, or nothing for a gender without
    /// metadata.
    /// </summary>
    public string genderPassive(DynValue gender)
    {
        GenderUtility.GenderEnum key = LuaApi.ToEnum<GenderUtility.GenderEnum>(gender, "genderPassive");
        // The map may be null in these rules, and an entry may be null; either gives nil.
        return bs.rules.gendersMeta.genderMap != null && bs.rules.gendersMeta.genderMap.TryGetValue(key, out GenderMeta meta) && meta is object
            ? meta.jobPassiveId.ToString()
            : null;
    }

    /// <summary>
    /// Records damage dealt by one unit to another on the scoreboard
    /// (`ScoreEntry.DamageDone`). An attacker without a scoreboard entry is an error.
    /// </summary>
    public void scoreDamage(UnitLua attacker, UnitLua defender, double amount, DynValue origin, int type)
    {
        // Checked before the origin is parsed, so a missing unit is the error reported even when
        // the origin is bad too.
        if (attacker == null || defender == null)
        {
            throw new ScriptRuntimeException("scoreDamage: an attacker and a defender");
        }

        AbilityUtility.DamageOriginType originKey = origin == null || origin.IsNil()
            ? AbilityUtility.DamageOriginType.ABILITY
            : LuaApi.ToEnum<AbilityUtility.DamageOriginType>(origin, "scoreDamage origin");
        // The scoreboard is keyed by entity id, not unit id.
        if (!bs.scoreboard.unitData.TryGetValue(attacker.unit.entityId, out ScoreEntry entry))
        {
            throw new ScriptRuntimeException("scoreDamage: the scoreboard has no unit " + attacker.unit.entityId);
        }

        // The final argument is always 0 here.
        entry.DamageDone(attacker.unit.entityId, defender.unit.entityId, (float)amount, originKey, type, 0f);
    }
}
