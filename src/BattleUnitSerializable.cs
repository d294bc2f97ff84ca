/*
 * Holds one battle unit's state: identity, job, gender, five ability slots, passives, buff and
 * debuff lists keyed by effect type, health and body position. It also holds per-turn flags and
 * damage modifiers, which are marked to stay out of serialization. A battle drives it through
 * OnTurnBegin and OnTurnEnd, which reset the flags and modifiers and then pass the call on to
 * passives, effects and abilities; OnTurnEnd also prunes finished effects and ticks cooldowns.
 * PostLoadInit rebuilds the unserialized state after a load, including the premove that the
 * ability lookups read. Most methods dereference all five ability slots directly, so every slot
 * must be set before they run.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

[System.Serializable]
[SerializeAll]
public class BattleUnitSerializable : EntitySerializable
{
    public JobUtility.JobEnum job;

    public GenderUtility.GenderEnum gender;

    /// <summary>
    /// Backing field for the premove property. It is kept out of every serializer, so after a load
    /// PostLoadInit refills it from confirmedPremove.
    /// </summary>
    [NonSerialized]
    [XmlIgnore]
    [DoNotSerialize]
    public Move clientPremove;

    public NextTurnAdjustment nextTurnAdjustment;

    public List<PassiveInstance> passives;

    /// <summary>
    /// Effects are grouped by effect type, each key holding a list of instances. OnTurnEnd removes
    /// expired entries from these lists and returns their ids to the battle's pool.
    /// </summary>
    public SerializableDictionary<EffectUtility.EffectEnum, List<Effect>> buffs;
    public SerializableDictionary<EffectUtility.EffectEnum, List<Effect>> debuffs;

    public List<int> mapObjects;

    public Move confirmedPremove;

    /// <summary>
    /// Only XmlIgnore and DoNotSerialize apply here. OnTurnBegin, OnTurnEnd and PostLoadInit all
    /// clear this flag.
    /// </summary>
    [XmlIgnore]
    [DoNotSerialize]
    public bool hasHitThisTurn;

    [NonSerialized]
    [XmlIgnore]
    [DoNotSerialize]
    public int explodedOnTurn;

    public Move channeledMove;

    //Used for individualized Player Perception to track visible SpellObjects
    //This List is an id list for entity objects
    public List<int> spellObjectIds;

    /// <summary>
    /// Abilities, AbilityToAnimate, currentlyChanneledAbility and InterruptOtherChannels all read
    /// the slots in the order one, two, three, four, ultimate, so that order decides which slot
    /// wins when several qualify.
    /// </summary>
    public AbilityInstance abilityOne;
    public AbilityInstance abilityTwo;
    public AbilityInstance abilityThree;
    public AbilityInstance abilityFour;
    public AbilityInstance ultimate;

    /// <summary>
    /// ResetDamageModifiers sets the increased, more and less modifiers to 1 and added to 0 at turn
    /// begin, at turn end and after a load. The thisTurn variants below are not touched by that
    /// reset.
    /// </summary>
    [NonSerialized]
    [XmlIgnore]
    [DoNotSerialize]
    public float increasedPercentDamage;

    [NonSerialized]
    [XmlIgnore]
    [DoNotSerialize]
    public float moreDamage;

    [NonSerialized]
    [XmlIgnore]
    [DoNotSerialize]
    public float addedDamage;

    [NonSerialized]
    [XmlIgnore]
    [DoNotSerialize]
    public float lessDamage;

    [NonSerialized]
    [XmlIgnore]
    [DoNotSerialize]
    public float thisTurnIncreasedPercentDamage;

    [NonSerialized]
    [XmlIgnore]
    [DoNotSerialize]
    public float thisTurnMoreDamage;

    [NonSerialized]
    [XmlIgnore]
    [DoNotSerialize]
    public float thisTurnAddedDamage;

    [NonSerialized]
    [XmlIgnore]
    [DoNotSerialize]
    public float thisTurnLessDamage;

    [NonSerialized]
    [XmlIgnore]
    [DoNotSerialize]
    public bool canAct;

    [NonSerialized]
    [XmlIgnore]
    [DoNotSerialize]
    public bool canBasicAttack;

    [NonSerialized]
    [XmlIgnore]
    [DoNotSerialize]
    public bool canMove;

    [NonSerialized]
    [XmlIgnore]
    [DoNotSerialize]
    public bool isPurgatory;

    [NonSerialized]
    [XmlIgnore]
    [DoNotSerialize]
    public bool isStunned;

    /// <summary>
    /// ResetVision copies these from the game rules at every OnTurnBegin, so a change made during a
    /// turn lasts only until the next turn begins.
    /// </summary>
    [NonSerialized]
    [XmlIgnore]
    [DoNotSerialize]
    public int visionCircleOffset;

    [NonSerialized]
    [XmlIgnore]
    [DoNotSerialize]
    public int visionCircleRadius;


    [NonSerialized]
    [XmlIgnore]
    [DoNotSerialize]
    public int serverDeathTurn;

    //The server puts in the action of every premove
    //Since Premoves aren't sent back during battle, the client executes the
    //current turn's action to animate it.
    [NonSerialized]
    [XmlIgnore]
    [DoNotSerialize]
    public Move lastAction;

    //battle state
    public float health;
    public float damageTaken;

    public bool ghostWalked;
    //Only used if SPECTRE is activated
    public int bodyX;
    public int bodyZ;

    /// <summary>
    /// Alias over the base entity id, so a unit's id and its entity id are always the same value.
    /// </summary>
    public int unitId
    {
        get { return entityId; }
        set { entityId = value; }
    }

    /// <summary>
    /// Reads and writes clientPremove. GetCurrentMove resolves this move's action to find the
    /// ability the unit is about to use.
    /// </summary>
    [XmlIgnore]
    [DoNotSerialize]
    public Move premove
    {
        get { return clientPremove; }
        set { clientPremove = value; }
    }


    /// <summary>
    /// Every collection starts empty so the turn hooks can iterate without null checks. Ability
    /// slots are left unset and must be filled before the methods that read them are called.
    /// </summary>
    public BattleUnitSerializable()
    {
        passives = new List<PassiveInstance>();
        buffs = new SerializableDictionary<EffectUtility.EffectEnum, List<Effect>>();
        debuffs = new SerializableDictionary<EffectUtility.EffectEnum, List<Effect>>();
        spellObjectIds = new List<int>();
        mapObjects = new List<int>();

        hexDirection = DirectionUtility.sideHexagonDirections.east;
    }

    /// <summary>
    /// Builds a new array on each call, in slot order. Entries may be null, which OnTurnBegin
    /// checks for.
    /// </summary>
    public AbilityInstance[] Abilities()
    {
        return new AbilityInstance[]{abilityOne, abilityTwo, abilityThree, abilityFour, ultimate };
    }

    /// <summary>
    /// Return the tile this body occupies. If not currently ghost-walked, this is
    /// just the unit's current location. Otherwise, it is a separate location.
    /// </summary>
    /// <returns></returns>
    public HexCoordinates BodyTile()
    {
        // For example, with ghostWalked set and bodyX 3, bodyZ 4, the result is (3, 4) whatever
        // gridX and gridZ hold.
        return ghostWalked ?
            new HexCoordinates(bodyX, bodyZ)
            : new HexCoordinates(gridX, gridZ);
    }

    /// <summary>
    /// Gives each of the five abilities a back-reference to this unit. Every slot must be set, or
    /// this throws.
    /// </summary>
    public void setAbilitiesParent()
    {
        abilityOne.parent = this;
        abilityTwo.parent = this;
        abilityThree.parent = this;
        abilityFour.parent = this;
        ultimate.parent = this;
    }

    public void ResetVision(GameSettings rules)
    {
        visionCircleOffset = rules.visionOffset;
        visionCircleRadius = rules.visionRadius;
    }

    /// <summary>
    /// Returns the first slot in order whose animateMe flag is set. If abilityTwo and ultimate are
    /// both flagged, abilityTwo is returned; the result is null when none is flagged.
    /// </summary>
    public AbilityInstance AbilityToAnimate()
    {
        if (abilityOne.animateMe) return abilityOne;
        else if (abilityTwo.animateMe) return abilityTwo;
        else if (abilityThree.animateMe) return abilityThree;
        else if (abilityFour.animateMe) return abilityFour;
        else if (ultimate.animateMe) return ultimate;
        else return null;
    }

    /// <summary>
    /// Maps the numbers 1 to 5 onto the five ability actions: 1 gives ABILITYONE and 5 gives
    /// ULTIMATE. Any other number returns null.
    /// </summary>
    public AbilityInstance GetAbilityForAction(int action)
    {
        var cc = currentlyChanneledAbility();
        switch (action)
        {
            case 1:
                return GetAbilityForAction(UnitAction.ABILITYONE);
            case 2:
                return GetAbilityForAction(UnitAction.ABILITYTWO);
            case 3:
                return GetAbilityForAction(UnitAction.ABILITYTHREE);
            case 4:
                return GetAbilityForAction(UnitAction.ABILITYFOUR);
            case 5:
                return GetAbilityForAction(UnitAction.ULTIMATE);
        }
        return null;
    }

    /// <summary>
    /// Slot actions return their own slot. RELEASECHANNEL and every other action, such as FACE or
    /// SKIP, fall through to the channeled ability: FACE while abilityTwo is channeling returns
    /// abilityTwo. The result is null only when nothing is channeling.
    /// </summary>
    public AbilityInstance GetAbilityForAction(UnitAction action)
    {
        var cc = currentlyChanneledAbility();
        switch (action)
        {
            case UnitAction.ABILITYONE:
                return abilityOne;
            case UnitAction.ABILITYTWO:
                return abilityTwo;
            case UnitAction.ABILITYTHREE:
                return abilityThree;
            case UnitAction.ABILITYFOUR:
                return abilityFour;
            case UnitAction.ULTIMATE:
                return ultimate;
            case UnitAction.RELEASECHANNEL:
                if (cc != null)
                {
                    return cc.Item2;
                }
                break;
        }
        if (cc != null)
        {
            return cc.Item2;
        }
        return null;
    }

    //Get ability for confirmed or premoves
    public AbilityInstance GetCurrentMove()
    {
        // If the premove's action maps to no ability, the channel fallback below still applies.
        if (premove != null)
        {
            var ci = GetAbilityForAction(premove.action);
            if (ci != null) { return ci; }
        }
        var cc = currentlyChanneledAbility();
        if (cc != null)
        {
            return cc.Item2;
        }
        return null;
    }

    /// <summary>
    /// Returns the first slot in order whose channel is non-null, paired with that slot's action,
    /// so earlier slots shadow later ones. Returns null when no slot is channeling.
    /// </summary>
    public Tuple<UnitAction, AbilityInstance> currentlyChanneledAbility()
    {
        if (abilityOne.channel != null)
        {
            return new Tuple<UnitAction, AbilityInstance>(UnitAction.ABILITYONE, abilityOne);
        }
        if (abilityTwo.channel != null)
        {
            return new Tuple<UnitAction, AbilityInstance>(UnitAction.ABILITYTWO, abilityTwo);
        }
        if (abilityThree.channel != null)
        {
            return new Tuple<UnitAction, AbilityInstance>(UnitAction.ABILITYTHREE, abilityThree);
        }
        if (abilityFour.channel != null)
        {
            return new Tuple<UnitAction, AbilityInstance>(UnitAction.ABILITYFOUR, abilityFour);
        }
        if (ultimate.channel != null)
        {
            return new Tuple<UnitAction, AbilityInstance>(UnitAction.ULTIMATE, ultimate);
        }

        return null;
    }

    /// <summary>
    /// Clears the action locks, purgatory and stun, and restores vision and damage modifiers. It
    /// then notifies passives, buffs, debuffs and abilities in that order; because the hooks run
    /// after the reset, a flag they set for this turn is not overwritten by it.
    /// </summary>
    public void OnTurnBegin(BattleSerializable bs)
    {
        canAct = true;
        hasHitThisTurn = false;
        canMove = true;
        canBasicAttack = true;
        isPurgatory = false;
        isStunned = false;
        ResetVision(bs.rules);
        ResetDamageModifiers();
        foreach (var p in passives)
        {
            p.OnTurnBegin(bs);
        }
        foreach (var fx in buffs)
        {
            foreach (var ef in fx.Value)
            {
                ef.OnTurnBegin(bs);
            }
        }
        foreach (var fx in debuffs)
        {
            foreach (var ef in fx.Value)
            {
                ef.OnTurnBegin(bs);
            }
        }
        foreach (var ac in Abilities())
        {
            if (ac != null)
            {
                ac.OnTurnBegin(bs);
            }
        }
    }

    /// <summary>
    /// Resets the same action flags as OnTurnBegin but leaves isPurgatory and vision alone. It then
    /// ends passives and effects and ticks cooldowns.
    /// </summary>
    public void OnTurnEnd(BattleSerializable bs)
    {
        canAct = true;
        canMove = true;
        canBasicAttack = true;
        isStunned = false;
        ResetDamageModifiers();
        foreach (var p in passives)
        {
            p.OnTurnEnd(bs);
        }
        foreach (var fx in buffs)
        {
            var effectsList = fx.Value;
            // Walks each list backwards so RemoveAt does not shift an unvisited element into an
            // index already passed. The expiry check reads the timer after the effect's own
            // OnTurnEnd has run.
            for (int i = effectsList.Count - 1; i >= 0; i--)
            {
                var ef = effectsList[i];
                ef.OnTurnEnd(bs);
                if ((ef.isTimed && ef.timer <= 0) || ef.killMe)
                {
                    effectsList.RemoveAt(i);
                    // The freed id goes back into the battle's availableEffectIds pool.
                    bs.availableEffectIds.Add(ef.effectId);
                }
            }
        }
        foreach (var fx in debuffs)
        {
            var effectsList = fx.Value;
            for (int i = effectsList.Count - 1; i >= 0; i--)
            {
                var ef = effectsList[i];
                ef.OnTurnEnd(bs);
                if ((ef.isTimed && ef.timer <= 0) || ef.killMe)
                {
                    effectsList.RemoveAt(i);
                    bs.availableEffectIds.Add(ef.effectId);
                }
            }
        }
        // Cooldowns drop by one and stop at zero, so 2 becomes 1 and 0 stays 0. The ultimate's
        // cooldown is not changed here.
        if (abilityOne.remainingCooldown > 0) { abilityOne.remainingCooldown--; }
        if (abilityTwo.remainingCooldown > 0) { abilityTwo.remainingCooldown--; }
        if (abilityThree.remainingCooldown > 0) { abilityThree.remainingCooldown--; }
        if (abilityFour.remainingCooldown > 0) { abilityFour.remainingCooldown--; }
        hasHitThisTurn = false;
    }

    /// <summary>
    /// Underlying values follow declaration order, EMPTY 0 through ULTIMATE 9, so ABILITYONE is 3.
    /// These values do not match the 1 to 5 numbering that the int overload of GetAbilityForAction
    /// accepts.
    /// </summary>
    public enum UnitAction
    {
        EMPTY, SKIP, FACE, ABILITYONE, ABILITYTWO, ABILITYTHREE, ABILITYFOUR, RELEASECHANNEL, GHOSTMOVE, ULTIMATE
    };

    /// <summary>
    /// Clears the channel on every slot that is channeling and whose id differs from the given
    /// ability's, logging each replacement. Slots sharing that id keep their channel, and a null
    /// argument changes nothing.
    /// </summary>
    public void InterruptOtherChannels(AbilityInstance exceptionAbility)
    {
        if (exceptionAbility != null)
        {
            if (abilityOne.channel != null && abilityOne.id != exceptionAbility.id)
            {
                UnityEngine.Debug.Log("replacing " + abilityOne.id + " with " + exceptionAbility.id);
                abilityOne.channel = null;
            }
            if (abilityTwo.channel != null && abilityTwo.id != exceptionAbility.id)
            {
                UnityEngine.Debug.Log("replacing " + abilityTwo.id + " with " + exceptionAbility.id);
                abilityTwo.channel = null;
            }
            if (abilityThree.channel != null && abilityThree.id != exceptionAbility.id)
            {
                UnityEngine.Debug.Log("replacing " + abilityThree.id + " with " + exceptionAbility.id);
                abilityThree.channel = null;
            }
            if (abilityFour.channel != null && abilityFour.id != exceptionAbility.id)
            {
                UnityEngine.Debug.Log("replacing " + abilityFour.id + " with " + exceptionAbility.id);
                abilityFour.channel = null;
            }
            if (ultimate.channel != null && ultimate.id != exceptionAbility.id)
            {
                UnityEngine.Debug.Log("replacing " + ultimate.id + " with " + exceptionAbility.id);
                ultimate.channel = null;
            }
        }
    }

    /// <summary>
    /// Resets the multiplicative modifiers to 1 and the additive one to 0, the values at which they
    /// leave damage unchanged.
    /// </summary>
    private void ResetDamageModifiers()
    {
        moreDamage = 1.0f;
        lessDamage = 1.0f;
        increasedPercentDamage = 1.0f;
        addedDamage = 0.0f;
    }

    /// <summary>
    /// Runs the base initialization first, then rebuilds the unserialized state. It resets the
    /// damage modifiers to neutral, takes the premove from confirmedPremove and enables every
    /// action flag.
    /// </summary>
    public override void PostLoadInit()
    {
        base.PostLoadInit();

        ResetDamageModifiers();

        this.clientPremove = confirmedPremove;
        // A held next-turn adjustment comes through a load without its unsaved list of new objects.
        if (this.nextTurnAdjustment != null)
        {
            this.nextTurnAdjustment.newObjects ??= new List<Tuple<HexCoordinates, AbilityObjectSerializable>>();
        }
        this.canMove = true;
        this.canAct = true;
        this.canBasicAttack = true;
        this.hasHitThisTurn = false;
    }
}
