using System;
using System.Collections.Generic;
using System.Reflection;
using System.Xml.Serialization;

/// <summary>
/// What every definition shows in a tooltip. Entries of a script table that are no field of the
/// definition are kept in extra; Get and scripts (self.meta.X) read a declared field first, then
/// extra.
/// </summary>
[Serializable]
[SerializeAll]
public abstract class TooltipMeta
{
	public string displayName;
	public string tooltipDescription;

	/// <summary>
	/// Tooltip lines by name; PostLoadInit computes some, a script's tooltipProperties win.
	/// </summary>
	[NonSerialized][XmlIgnore][DoNotSerialize] public Dictionary<string, string> tooltipProperties;
	/// <summary>
	/// Script data that is no field: numbers (double), booleans, strings, lists and string maps.
	/// </summary>
	[NonSerialized][XmlIgnore][DoNotSerialize] public Dictionary<string, object> extra;

	/// <summary>
	/// The defaults of a definition built from a script, before the script's fields are set.
	/// </summary>
	public virtual void Init() {
		tooltipProperties = new Dictionary<string, string>();
		extra = new Dictionary<string, object>();
	}

	/// <summary>
	/// Derived data, after the fields are set (from a script or from the settings XML). Safe to
	/// run again.
	/// </summary>
	public virtual void PostLoadInit() {
		if (tooltipProperties == null)
			tooltipProperties = new Dictionary<string, string>();
		if (extra == null)
			extra = new Dictionary<string, object>();
	}

	/// <summary>
	/// A public field's value, else the extra entry of that name, else null.
	/// </summary>
	public object Get(string name) {
		FieldInfo field = GetType().GetField(name, BindingFlags.Public | BindingFlags.Instance);
		if (field != null)
			return field.GetValue(this);
		object value;
		return extra != null && extra.TryGetValue(name, out value) ? value : null;
	}
}

/// <summary>
/// An ability's numbers. Its instances are made from instanceType: LuaUltimateInstance when the
/// entry is an ultimate, else LuaAbilityInstance, unless a script override keeps another type.
/// </summary>
[Serializable]
[SerializeAll]
public class AbilityMeta : TooltipMeta
{
	public AbilityUtility.AbilityEnum id;
	/// <summary>
	/// The content key of the script this definition came from; null for a settings entry.
	/// </summary>
	public string scriptKey;
	/// <summary>
	/// Whether a settings entry is an ultimate. After PostLoadInit it agrees with instanceType (a
	/// script says so with `ultimate = true`, which picks the instance type instead).
	/// </summary>
	public bool ultimate;

	public float damage;
	public int cooldown;
	public int minCastRange;
	public int maxCastRange;
	public int arc;
	public int radius;
	public int tilesPerTurn;
	/// <summary>
	/// The most casts a channel lasts; 0 means the ability doesn't channel.
	/// </summary>
	public int channel;
	public bool releaseOnFizzle;
	public bool hardLineDirection;
	/// <summary>
	/// Height limits for walking (jump, fall) and for casting (castJump, castFall). An entry that
	/// leaves them out climbs one level, drops any height, and casts over any height.
	/// </summary>
	public int jump = 1;
	public int fall = 99;
	public int castJump = 99;
	public int castFall = 99;

	[NonSerialized][XmlIgnore][DoNotSerialize] public Type instanceType;
	/// <summary>
	/// The set this definition belongs to. Not public, so a script reading meta fields never meets
	/// it.
	/// </summary>
	[NonSerialized][XmlIgnore][DoNotSerialize] internal AbilitiesMeta abilities;

	/// <summary>
	/// A settings entry gets its Lua instance type here; the Cooldown line is left out for an
	/// ultimate.
	/// </summary>
	public override void PostLoadInit() {
		base.PostLoadInit();
		if (instanceType == null)
			instanceType = ultimate ? typeof(LuaUltimateInstance) : typeof(LuaAbilityInstance);
		else
			ultimate = typeof(UltimateInstance).IsAssignableFrom(instanceType);
		if (!ultimate)
			tooltipProperties["Cooldown"] = cooldown + (cooldown == 1 ? " turn" : " turns");
	}

	/// <summary>
	/// A new instance with this id. It has no rules yet: GrabProperties reads its numbers and
	/// binds its script.
	/// </summary>
	public AbilityInstance NewInstance() {
		AbilityInstance ability = (AbilityInstance)Activator.CreateInstance(instanceType);
		ability.id = id;
		return ability;
	}
}

[Serializable]
[SerializeAll]
public class PassiveMeta : TooltipMeta
{
	public AbilityUtility.PassiveEnum id;
	public string scriptKey;

	[NonSerialized][XmlIgnore][DoNotSerialize] public Type instanceType;

	public override void PostLoadInit() {
		base.PostLoadInit();
		if (instanceType == null)
			instanceType = typeof(LuaPassiveInstance);
	}

	/// <summary>
	/// A new instance with this id, bound to the rules' content when it is scripted.
	/// </summary>
	public PassiveInstance NewInstance(GameSettings rules) {
		PassiveInstance passive = (PassiveInstance)Activator.CreateInstance(instanceType);
		passive.id = id;
		ILuaScripted scripted = passive as ILuaScripted;
		if (scripted != null)
			scripted.Bind(rules.Content);
		return passive;
	}
}

/// <summary>
/// Effects are defined by scripts only. An effect script may say `isTimed = true` and give the
/// timer a new effect starts with.
/// </summary>
[Serializable]
[SerializeAll]
public class EffectMeta : TooltipMeta
{
	public EffectUtility.EffectEnum id;
	public string scriptKey;
	/// <summary>
	/// The timer a new effect starts with; the fields given to addBuff/addDebuff may change it.
	/// </summary>
	public int timer;

	[NonSerialized][XmlIgnore][DoNotSerialize] public Type instanceType;

	public override void PostLoadInit() {
		base.PostLoadInit();
		if (instanceType == null)
			instanceType = typeof(LuaEffect);
	}

	/// <summary>
	/// A new effect of this sort with the starting timer, bound to the rules' content; isTimed is
	/// the script's `isTimed`.
	/// </summary>
	public Effect NewEffect(GameSettings rules) {
		Effect effect = (Effect)Activator.CreateInstance(instanceType);
		effect.effectType = id;
		effect.timer = timer;
		ILuaScripted scripted = effect as ILuaScripted;
		if (scripted != null) {
			scripted.Bind(rules.Content);
			if (scripted.Script != null)
				effect.isTimed = scripted.Script.Data("isTimed").CastToBool();
		}
		return effect;
	}
}

/// <summary>
/// The settings' abilities. The list is what is saved; RefreshMap rebuilds the map from it, and
/// scripts then replace or add map entries.
/// </summary>
[Serializable]
[SerializeAll]
public class AbilitiesMeta
{
	public static AbilitiesMeta instance;

	public List<AbilityMeta> abilities = new List<AbilityMeta>();

	[NonSerialized][XmlIgnore][DoNotSerialize] public Dictionary<AbilityUtility.AbilityEnum, AbilityMeta> abilityMap;

	public void RefreshMap() {
		abilityMap = new Dictionary<AbilityUtility.AbilityEnum, AbilityMeta>();
		foreach (AbilityMeta ability in abilities) {
			ability.abilities = this;
			ability.PostLoadInit();
			abilityMap[ability.id] = ability;
		}
	}
}

[Serializable]
[SerializeAll]
public class PassivesMeta
{
	public static PassivesMeta instance;

	public List<PassiveMeta> passives = new List<PassiveMeta>();

	[NonSerialized][XmlIgnore][DoNotSerialize] public Dictionary<AbilityUtility.PassiveEnum, PassiveMeta> passiveMap;

	public void RefreshMap() {
		passiveMap = new Dictionary<AbilityUtility.PassiveEnum, PassiveMeta>();
		foreach (PassiveMeta passive in passives) {
			passive.PostLoadInit();
			passiveMap[passive.id] = passive;
		}
	}
}

/// <summary>
/// Never saved: every BuildMaps makes a new one, and the effect scripts fill it.
/// </summary>
public class EffectsMeta
{
	public static EffectsMeta instance;

	public Dictionary<EffectUtility.EffectEnum, EffectMeta> effectMap;

	/// <summary>
	/// Starts the map empty. No effect is defined outside scripts, so the passives are not read.
	/// </summary>
	public void RefreshMap(PassivesMeta passives) {
		effectMap = new Dictionary<EffectUtility.EffectEnum, EffectMeta>();
	}
}
