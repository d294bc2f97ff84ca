using MoonSharp.Interpreter;

/// <summary>
/// A status instance (an <c>Effect</c> or a <c>PassiveInstance</c>) as a script
/// sees it.
/// </summary>
[MoonSharpUserData]
public class EffectLua
{
    [MoonSharpHidden]
    public readonly BattleLua battle;
    [MoonSharpHidden]
    public readonly Effect effect;

    [MoonSharpHidden]
    public EffectLua(BattleLua battle, Effect effect)
    {
        this.battle = battle;
        this.effect = effect;
    }

    /// <summary>
    /// An instance's identity: two wrappers of the same instance are equal.
    /// </summary>
    [MoonSharpHidden]
    public override bool Equals(object obj)
    {
        // Equality goes by the wrapped instance, so wrappers made at different times for one
        // effect compare equal.
        EffectLua other = obj as EffectLua;
        return other != null && ReferenceEquals(other.effect, effect);
    }

    /// <summary>
    /// Hashes by reference to match Equals.
    /// </summary>
    [MoonSharpHidden]
    public override int GetHashCode()
        => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(effect);

    /// <summary>
    /// The instance's kind and sort, for debugging.
    /// </summary>
    public override string ToString()
    {
        // Checked first because a passive instance is also an Effect, and its effectType can be
        // set to look like another sort.
        PassiveInstance passive = effect as PassiveInstance;
        return passive == null
            ? "effect " + effect.effectType.ToString()
            : "passive " + passive.id.ToString();
    }

    /// <summary>
    /// The sort's key name.
    /// </summary>
    public string key
    {
        get
        {
            PassiveInstance passive = effect as PassiveInstance;
            return passive == null
                ? LuaApi.Name(effect.effectType)
                : LuaApi.Name(passive.id);
        }
    }

    /// <summary>
    /// Whether the instance is a passive's.
    /// </summary>
    public bool isPassive
        => effect is PassiveInstance;

    /// <summary>
    /// The instance's own unique id.
    /// </summary>
    public int id
        => effect.effectId;

    /// <summary>
    /// The unit the instance sits on.
    /// </summary>
    public UnitLua unit
        => effect.parent == null ? null : new UnitLua(battle, effect.parent);

    /// <summary>
    /// Time left (`Effect.timer`).
    /// </summary>
    public int timer
    {
        get { return effect.timer; }
        set { effect.timer = value; }
    }

    /// <summary>
    /// Whether the timer counts (`Effect.isTimed`).
    /// </summary>
    public bool isTimed
    {
        get { return effect.isTimed; }
        set { effect.isTimed = value; }
    }

    /// <summary>
    /// The turn the instance was applied on (`Effect.turnApplied`).
    /// </summary>
    public int turnApplied
    {
        get { return effect.turnApplied; }
    }

    /// <summary>
    /// The manual removal flag (`Effect.killMe`).
    /// </summary>
    public bool killMe
    {
        get { return effect.killMe; }
        set { effect.killMe = value; }
    }

    /// <summary>
    /// The sort's metadata: the effect's own for an effect, the passive's for a
    /// passive's instance; nothing for an unknown sort or with no battle hosted.
    /// </summary>
    public MetaLua meta
    {
        get
        {
            // A wrapper can exist with no battle, and then there are no rules to look the sort up
            // in.
            if (battle == null)
            {
                return null;
            }

            PassiveInstance passive = effect as PassiveInstance;
            if (passive != null)
            {
                return battle.bs.rules.passivesMeta.passiveMap.TryGetValue(passive.id, out PassiveMeta metadata)
                    ? new MetaLua(metadata) : null;
            }

            // This also covers a passive whose looksLike was set; the passive branch above runs
            // first.
            return battle.bs.rules.effectsMeta.effectMap.TryGetValue(effect.effectType, out EffectMeta effectMeta) ? new MetaLua(effectMeta) : null;
        }
    }

    /// <summary>
    /// The instance's script `vars`. Throws for an unscripted sort.
    /// </summary>
    public Table vars
    {
        get
        {
            // A native effect has no script state; an unbound scripted one is also rejected here,
            // although call binds it first.
            ILuaScripted scripted = effect as ILuaScripted;
            if (scripted == null || scripted.Script == null)
            {
                throw new ScriptRuntimeException("vars: " + key + " isn't a scripted effect");
            }

            return scripted.Script.Lua.OpenState(scripted.State);
        }
    }

    /// <summary>
    /// Runs the host's own turn-end behavior against <c>b</c>'s battle, or this
    /// wrapper's battle when <c>b</c> is nil.
    /// </summary>
    public void defaultTurnEnd(BattleLua b)
    {
        // Another battle's state can be passed so the base turn-end runs against the battle that
        // is ending the turn.
        BattleSerializable bs = (b ?? battle).bs;
        LuaEffect luaEffect = effect as LuaEffect;
        LuaPassiveInstance luaPassive = effect as LuaPassiveInstance;
        // A Lua host's BaseTurnEnd is called directly; calling OnTurnEnd would go back into the
        // script hook and recurse.
        if (luaEffect != null)
        {
            luaEffect.BaseTurnEnd(bs);
        }
        else if (luaPassive != null)
        {
            luaPassive.BaseTurnEnd(bs);
        }
        else
        {
            effect.OnTurnEnd(bs);
        }
    }

    /// <summary>
    /// The host's tooltip (`LuaEffect.BaseTooltip`/`LuaPassiveInstance.BaseTooltip`);
    /// for a native host, `GenerateBlueTooltipText()`.
    /// </summary>
    public string defaultTooltip()
    {
        LuaEffect luaEffect = effect as LuaEffect;
        LuaPassiveInstance luaPassive = effect as LuaPassiveInstance;
        if (luaEffect != null)
        {
            return luaEffect.BaseTooltip();
        }

        return luaPassive == null ? effect.GenerateBlueTooltipText() : luaPassive.BaseTooltip();
    }

    public DynValue get(string name)
    {
        // A scripted instance keeps its fields in vars, so get and set never reach its native
        // fields there.
        if (effect is ILuaScripted)
        {
            return vars.Get(name);
        }

        // With no battle, FieldOf gets a null script.
        return LuaApi.FieldOf(battle != null ? battle.host.Script : null, effect, name);
    }

    public void set(string name, DynValue value)
    {
        if (effect is ILuaScripted)
        {
            vars.Set(name, value);
        }
        else
        {
            LuaApi.SetFieldOf(effect, name, value);
        }
    }

    [MoonSharpHidden]
    public void Set(string name, DynValue value)
    {
        switch (name)
        {
            case "timer":
                // A non-number value reads as 0 here instead of raising an error.
                effect.timer = (int)value.Number;
                return;
            case "isTimed":
                effect.isTimed = value.CastToBool();
                return;
            // Each key is merged into the existing vars, so keys it doesn't name keep their
            // values.
            case "vars":
                if (value.Type != DataType.Table)
                {
                    throw new ScriptRuntimeException("vars is a table");
                }

                foreach (TablePair pair in value.Table.Pairs)
                {
                    // Reading vars throws for an unscripted effect, so an unscripted instance
                    // cannot take a vars table.
                    vars.Set(pair.Key, pair.Value);
                }

                return;
            default:
                set(name, value);
                return;
        }
    }

    /// <summary>
    /// The sort's number: the passive's id for a passive, the effectType for an
    /// effect.
    /// </summary>
    public int number
    {
        get
        {
            PassiveInstance passive = effect as PassiveInstance;
            // A passive returns its own id even after looksLike changes its effectType.
            return passive == null ? (int)effect.effectType : (int)passive.id;
        }
    }

    /// <summary>
    /// The effect sort the instance looks like (`Effect.effectType`); only a passive
    /// may be set to look like an effect.
    /// </summary>
    public string looksLike
    {
        get { return effect.effectType.ToString(); }
        set
        {
            // A native or Lua effect's type is fixed here; only passives may take another sort's
            // look.
            if (!(effect is PassiveInstance))
            {
                throw new ScriptRuntimeException("looksLike: only a passive can look like an effect (" + key + " is an effect)");
            }

            // The name goes through EffectKey, so an unknown name throws instead of setting a bad
            // value.
            effect.effectType = LuaApi.EffectKey(DynValue.NewString(value), "looksLike");
        }
    }

    /// <summary>
    /// The effect sort the instance names (`Effect.effectType`); set as looksLike is.
    /// </summary>
    public string effectType
    {
        get { return effect.effectType.ToString(); }
        set { looksLike = value; }
    }

    /// <summary>
    /// Calls a Lua effect's own named function with this instance and the given
    /// arguments.
    /// </summary>
    public DynValue call(string name, params DynValue[] args)
    {
        ILuaScripted scripted = effect as ILuaScripted;
        if (scripted == null)
        {
            throw new ScriptRuntimeException("call: " + key + " isn't a scripted effect");
        }

        // An effect not yet bound to its script is bound against the battle's
        // content first.
        if (scripted.Script == null && battle != null && battle.bs.rules != null)
        {
            scripted.Bind(battle.bs.rules.Content);
        }

        // The function gets a fresh wrapper with the same battle; it is equal to this one by
        // Equals.
        return LuaCalls.Call(scripted.Script, name, UserData.Create(new EffectLua(battle, effect)), args);
    }

    /// <summary>
    /// An ability sort's metadata by key name: the battle's rules', or the registry's
    /// with no battle hosted.
    /// </summary>
    public MetaLua abilityMeta(DynValue key)
    {
        // With no battle, the lookup uses the global registry, which may not match any battle's
        // rules.
        AbilitiesMeta registry = battle != null ? battle.bs.rules.abilitiesMeta : AbilitiesMeta.instance;
        return registry != null && registry.abilityMap != null
            && registry.abilityMap.TryGetValue(LuaApi.AbilityKey(key, "abilityMeta"), out AbilityMeta meta)
                ? new MetaLua(meta) : null;
    }
}
