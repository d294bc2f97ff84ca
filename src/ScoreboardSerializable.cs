/*
 * Records per-unit battle statistics. InitScoreboard gives every unit id in the battle a
 * ScoreEntry, which holds damage totals keyed by attacker, defender and damage origin, plus the
 * ids of the units it killed. DamageBreakdownKey and DamageOriginTypeKey compare by value, so
 * repeated damage from the same source adds up in one dictionary entry instead of making new ones.
 * BattleEvent is a separate plain record of one unit action, its move and the turn, with a
 * readable ToString.
 */
using System.Collections.Generic;
using System.Linq;
using MoonSharp.Interpreter;
using UnityEngine;

public class BattleEvent
{
    public int unitId;
    public BattleConstants.BATTLE_EVENTS action;
    public Move move;
    public float moveTimer;
    public int turnCounter;


    public override string ToString()
    {
        return "unitId: " + unitId.ToString() + " action: " + action.ToString() + " move: [" + moveStringWrapper(move) + "]" +
        " turnCounter: " + turnCounter.ToString();
    }

    /// <summary>
    /// Gives an empty string for a null move, so ToString works for events without one.
    /// </summary>
    public string moveStringWrapper(Move move)
    {
        if (move == null)
            return "";
        else
        {
            return move.ToString();
        }
    
    }
}



[System.Serializable]
[SerializeAll]
public class DamageBreakdownKey : TyrantSerializable, System.IComparable, System.IEquatable<DamageBreakdownKey>
{
    public DamageOriginTypeKey damageOrigin;
    public int attackerId;
    public int defenderId;



    /// <summary>
    /// Combines the origin key's hash with both ids; the origin key hashes only originType and
    /// damageType, which matches its Equals.
    /// </summary>
    public override int GetHashCode()
    {
        int hash = unchecked(17 * 23 + damageOrigin.GetHashCode());
        hash = hash * 23 + attackerId.GetHashCode();
        hash = hash * 23 + defenderId.GetHashCode();
        return hash;

    }

    public override bool Equals(object obj)
    {
        if (obj is DamageBreakdownKey)
        {
            DamageBreakdownKey that = (DamageBreakdownKey)obj;
            return SameAs(that);
        }
        return false;
    }

    /// <summary>
    /// Returns 0 for an equal key and 1 for anything else, never a negative value, so it separates
    /// equal from unequal but gives no order.
    /// </summary>
    public int CompareTo(object obj)
    {
        if (obj == this)
        {
            return 0;
        }
        if (obj == null || !(obj is DamageBreakdownKey))
        {
            return 1;
        }

        DamageBreakdownKey that = (DamageBreakdownKey) obj;

        if (SameAs(that))
        {
            return 0;
        }
        return 1;
    }

    /// <summary>
    /// A null argument gives false.
    /// </summary>
    public bool Equals(DamageBreakdownKey that)
    {
        // Return true if the fields match.
        return that != null && SameAs(that);
    }


    private bool SameAs(DamageBreakdownKey that)
    {
        // object.Equals allows for a null origin on either side.
        return attackerId == that.attackerId && defenderId == that.defenderId && 
            object.Equals(damageOrigin, that.damageOrigin);
    }
}


[System.Serializable]
[SerializeAll]
public class DamageBreakdownValue : TyrantSerializable
{
    public float damage;
    public float overflowDamage;
}



[System.Serializable]
[SerializeAll]
public class DamageOriginTypeKey : TyrantSerializable, System.IComparable, System.IEquatable<DamageOriginTypeKey>
{
    /// <summary>
    /// The shared integer id; the three typed fields below mirror it for the matching origin.
    /// </summary>
    public int damageType;

    public AbilityUtility.AbilityEnum abilityType;
    public AbilityUtility.PassiveEnum passiveType;
    public EffectUtility.EffectEnum effectType;


    public AbilityUtility.DamageOriginType originType;


    /// <summary>
    /// Reads the typed field, not damageType; after SetDamageType the two agree.
    /// </summary>
    public int getTypeToInt()
    {
        switch (originType)
        {
            case AbilityUtility.DamageOriginType.ABILITY: return (int) abilityType;
            case AbilityUtility.DamageOriginType.EFFECT: return (int) effectType;
            case AbilityUtility.DamageOriginType.PASSIVE: return (int) passiveType;
            default: return 0; //This is miscellaneous
        }
    }
    /// <summary>
    /// Looks the id up in the meta map for the origin; MISCELLANEOUS or any other origin gives
    /// "MISC".
    /// </summary>
    public static string GetTypeString(AbilityUtility.DamageOriginType originType, int damageType)
    {
        switch (originType)
        {
            case AbilityUtility.DamageOriginType.ABILITY: return AbilitiesMeta.instance.abilityMap[ (AbilityUtility.AbilityEnum)damageType].displayName;
            case AbilityUtility.DamageOriginType.EFFECT: return EffectsMeta.instance.effectMap[(EffectUtility.EffectEnum)damageType].displayName;
            case AbilityUtility.DamageOriginType.PASSIVE: return PassivesMeta.instance.passiveMap[(AbilityUtility.PassiveEnum)damageType].displayName;
            default: return "MISC"; //This is miscellaneous
        }
    }

    public string GetTypeString()
    {
        switch (originType)
        {
            case AbilityUtility.DamageOriginType.ABILITY: return AbilitiesMeta.instance.abilityMap[(AbilityUtility.AbilityEnum)damageType].displayName;
            case AbilityUtility.DamageOriginType.EFFECT: return EffectsMeta.instance.effectMap[(EffectUtility.EffectEnum)damageType].displayName;
            case AbilityUtility.DamageOriginType.PASSIVE: return PassivesMeta.instance.passiveMap[(AbilityUtility.PassiveEnum)damageType].displayName;
            default: return "MISC"; //This is miscellaneous
        }
    }
    
    /// <summary>
    /// Writes originType, damageType and the one matching typed field; the other typed fields keep
    /// their earlier values, which are defaults on a fresh key.
    /// </summary>
    public void SetDamageType(int input, AbilityUtility.DamageOriginType inputType)
    {
        originType = inputType;
        damageType = input;

        switch (inputType)
        {
            case AbilityUtility.DamageOriginType.ABILITY: abilityType = (AbilityUtility.AbilityEnum)input; break;
            case AbilityUtility.DamageOriginType.EFFECT: effectType = (EffectUtility.EffectEnum)input; break;
            case AbilityUtility.DamageOriginType.PASSIVE: passiveType = (AbilityUtility.PassiveEnum)input; break;
            default: break; //This is miscellaneous
        }
    }

    public override bool Equals(object obj)
    {
        if (obj is DamageOriginTypeKey)
        {
            DamageOriginTypeKey that = (DamageOriginTypeKey)obj;
            // Only damageType and originType are compared; the typed enum fields play no part.
            return damageType == that.damageType && originType == that.originType;
        }
        return false;
    }

    public int CompareTo(object obj)
    {
        if (obj == this)
        {
            return 0;
        }
        if (obj == null || !(obj is DamageOriginTypeKey))
        {
            return 1;
        }

        DamageOriginTypeKey that = (DamageOriginTypeKey)obj;

        if (damageType == that.damageType && originType == that.originType)
        {
            return 0;
        }
        return 1;
    }

    public bool Equals(DamageOriginTypeKey that)
    {
        // Return true if the fields match.
        return damageType == that.damageType && originType == that.originType;
    }

    public override int GetHashCode()
    {
        int hash = unchecked(17 * 23 + originType.GetHashCode());
        hash = hash * 23 + damageType.GetHashCode();
       
        return hash;

    }
}



[System.Serializable]
[SerializeAll]
public class ScoreEntry : TyrantSerializable
{
    /// <summary>
    /// Marked as not serialized, so only damageHistory, timeDamageTaken and kills are saved.
    /// </summary>
    [System.Xml.Serialization.XmlIgnore][DoNotSerialize][System.NonSerialized] public SerializableDictionary<DamageBreakdownKey, DamageBreakdownValue> damageTakenHistory;
    public SerializableDictionary<DamageBreakdownKey, DamageBreakdownValue> damageHistory;
    public float timeDamageTaken;
    public List<int> kills;

    public ScoreEntry()
    {
        damageHistory = new SerializableDictionary<DamageBreakdownKey, DamageBreakdownValue>();
        damageTakenHistory = new SerializableDictionary<DamageBreakdownKey, DamageBreakdownValue>();
        kills = new List<int>();
    }



    /// <summary>
    /// Builds a value key each call; e.g. hits of 10 and then 5 from attacker 1 on unit 2 by the
    /// same ability end up in one entry with damage 15.
    /// </summary>
    public void DamageDone(int attackerId, int defenderId, float damage, AbilityUtility.DamageOriginType originType, int damageType, float overflowDamage = 0f)
    {
        DamageBreakdownKey key = new DamageBreakdownKey();
        key.attackerId = attackerId;
        key.defenderId = defenderId;

        DamageOriginTypeKey originKey = new DamageOriginTypeKey();
        originKey.SetDamageType(damageType, originType);
        key.damageOrigin = originKey;

        // The first hit for a key adds a zeroed value, so the += lines below always have an entry
        // to add to.
        if (!damageHistory.ContainsKey(key))
        {
            damageHistory.Add(key, new DamageBreakdownValue());
        }

        damageHistory[key].damage += damage;
        damageHistory[key].overflowDamage += overflowDamage;

    }


    /// <summary>
    /// A unit id is stored only once, in the order of its first kill.
    /// </summary>
    public void Killed(int unitId)
    {
        if (!kills.Contains(unitId))
            kills.Add(unitId);
    }

}


[System.Serializable]
[SerializeAll]
public class Scoreboard : TyrantSerializable
{
    /// <summary>
    /// Keyed by unit id.
    /// </summary>
    public SerializableDictionary<int, ScoreEntry> unitData;


    public Scoreboard()
    {
        unitData = new SerializableDictionary<int, ScoreEntry>();


    }


    public void InitScoreboard(BattleSerializable bs)
    {
        // Replaces the dictionary, discarding earlier entries, then adds one fresh ScoreEntry for
        // each key in bs.battleUnits.
        unitData = new SerializableDictionary<int, ScoreEntry>();

        foreach(KeyValuePair<int, BattleUnitSerializable> kp in bs.battleUnits)
        {
            unitData.Add(kp.Key, new ScoreEntry());
        }

    }

    public void DamageDone(int attackerId, int defenderId, float damage, AbilityUtility.DamageOriginType originType, int damageType)
    {
    }

}
