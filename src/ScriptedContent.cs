/*
 * Rebuilds a rules object's ability, passive, effect and job definitions from its content catalog.
 * Apply overwrites each map entry with a fresh definition from ScriptedMetas, taking only the
 * instance type, and for abilities the abilities collection, from the entry it replaces. Jobs come
 * last because MissingDefinition checks them against the ability and passive maps just filled.
 * ScriptedMetas copies module entries onto public fields found by reflection and cached per type,
 * converts each value with Convert, and stores unmatched entries through Plain. Filter is static,
 * so it affects Apply, Pick and Runs for every rules object.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using GameCommons.Lua;
using MoonSharp.Interpreter;

// Everything a content file can contribute to a rules object.
//
//    Apply          : every ability, passive and effect script replaces the
//                     entry with its key; jobs are validated, ordered and put
//                     into the job catalog.
//    ScriptedMetas  : a definition from its file. Every field its Lua has is
//                     set, the rest stay at Init()'s defaults; enums by key or
//                     name, SpriteRef rows {"file", index}, and entries that
//                     are no field are kept as extras.
public static class ScriptedContent
{
  // A caller may filter which scripts are applied.
  public static Func<string, string, bool> Filter;

  public static void Apply(GameSettings rules)
  {
    var content = rules.Content;

    foreach (var script in content.All(RulesContent.ABILITY))
    {
      if (!Allowed(RulesContent.ABILITY, script.Key)) continue;
      // NumberKeys gave every catalogued key of a kind with an enum a number, so this cast never
      // receives -1.
      var id = (AbilityUtility.AbilityEnum)content.Id(RulesContent.ABILITY, script.Key);
      AbilityMeta original;
      // Keys numbered from 10000 have no entry, so original stays null and the builder falls back
      // to the Lua instance types.
      rules.abilitiesMeta.abilityMap.TryGetValue(id, out original);
      var meta = ScriptedMetas.Ability(script, original, id, rules);
      meta.scriptKey = script.Key;
      rules.abilitiesMeta.abilityMap[id] = meta;
    }
    foreach (var script in content.All(RulesContent.PASSIVE))
    {
      if (!Allowed(RulesContent.PASSIVE, script.Key)) continue;
      var id = (AbilityUtility.PassiveEnum)content.Id(RulesContent.PASSIVE, script.Key);
      PassiveMeta original;
      rules.passivesMeta.passiveMap.TryGetValue(id, out original);
      var meta = ScriptedMetas.Passive(script, original, id);
      meta.scriptKey = script.Key;
      rules.passivesMeta.passiveMap[id] = meta;
    }
    foreach (var script in content.All(RulesContent.EFFECT))
    {
      if (!Allowed(RulesContent.EFFECT, script.Key)) continue;
      var id = (EffectUtility.EffectEnum)content.Id(RulesContent.EFFECT, script.Key);
      EffectMeta original;
      rules.effectsMeta.effectMap.TryGetValue(id, out original);
      var meta = ScriptedMetas.Effect(script, original, id);
      meta.scriptKey = script.Key;
      rules.effectsMeta.effectMap[id] = meta;
    }

    var jobs = new List<ScriptedJob>();
    foreach (var script in content.All(RulesContent.JOB))
    {
      if (!Allowed(RulesContent.JOB, script.Key)) continue;
      var meta = ScriptedMetas.Job(script, (JobUtility.JobEnum)content.Id(RulesContent.JOB, script.Key));
      // A job that MissingDefinition reports is logged and left out; nothing else about the rules
      // changes.
      var missing = meta.MissingDefinition(rules.abilitiesMeta, rules.passivesMeta);
      if (missing != null)
      {
        content.Lua.Log.Error("[Lua] [" + content.Source.Label + "] " + script.Path + ": " + missing + " (the job is left out)");
        continue;
      }
      jobs.Add(meta);
    }
    // Sorts by order, then by job number: order 1 with ID 10001 comes before order 2 with ID 0,
    // and equal orders fall back to the ID.
    jobs.Sort((a, b) => a.order != b.order ? a.order.CompareTo(b.order) : ((int)a.job).CompareTo((int)b.job));
    foreach (var job in jobs) rules.jobsMeta.Put(job);
    // Linking runs once, after every job has been put.
    rules.jobsMeta.LinkDefinitions(rules.abilitiesMeta, rules.passivesMeta);
  }

  static bool Allowed(string kind, string key)
  {
    return Filter == null || Filter(kind, key);
  }

  static string Pick(RulesContent content, string kind, string key)
  {
    // Find does not uppercase, so the key must already be in catalog form.
    if (content.Find(kind, key) == null) return null;
    if (Filter != null && !Filter(kind, key)) return null;
    return key;
  }

  /// <summary>
  /// True only when the catalog has the script and Filter, if set, allows it.
  /// </summary>
  public static bool Runs(GameSettings rules, string kind, string key)
  {
    return Pick(rules.Content, kind, key) != null;
  }
}

public static class ScriptedMetas
{
  // Module entries that are never copied onto a definition.
  static readonly HashSet<string> NOT_DATA = new HashSet<string>(StringComparer.Ordinal)
  {
    "key", "moveType", "view", "projectile", "hitsUnits", "trap", "secret", "kind", "isTimed",
    "ultimate"
  };

  /// <summary>
  /// Per-type cache of the fields Fill may write, built on first use by Fields.
  /// </summary>
  static readonly Dictionary<Type, Dictionary<string, FieldInfo>> FIELDS = new Dictionary<Type, Dictionary<string, FieldInfo>>();

  public static AbilityMeta Ability(ContentScript script, AbilityMeta original, AbilityUtility.AbilityEnum id, GameSettings rules)
  {
    var meta = new AbilityMeta();
    meta.Init();
    meta.id = id;
    // The "ultimate" entry is only read when no definition existed; an existing one keeps its
    // instance type whatever the file says.
    meta.instanceType = original != null ? original.instanceType :
      (script.Data("ultimate").CastToBool() ? typeof(LuaUltimateInstance) : typeof(LuaAbilityInstance));
    meta.abilities = original != null ? original.abilities : rules.abilitiesMeta;
    // Fill runs after the identity fields are set, and Fields excludes those, so a file cannot
    // overwrite them.
    Fill(meta, script);
    meta.PostLoadInit();
    // Ultimates never show a cooldown, so a file must not have to say so.
    if (typeof(UltimateInstance).IsAssignableFrom(meta.instanceType)) meta.tooltipProperties.Remove("Cooldown");
    Finish(meta, script);
    return meta;
  }

  public static PassiveMeta Passive(ContentScript script, PassiveMeta original, AbilityUtility.PassiveEnum id)
  {
    var meta = new PassiveMeta();
    meta.Init();
    meta.id = id;
    meta.instanceType = original != null ? original.instanceType : typeof(LuaPassiveInstance);
    Fill(meta, script);
    meta.PostLoadInit();
    Finish(meta, script);
    return meta;
  }

  public static EffectMeta Effect(ContentScript script, EffectMeta original, EffectUtility.EffectEnum id)
  {
    var meta = new EffectMeta();
    meta.Init();
    meta.id = id;
    meta.instanceType = original != null ? original.instanceType : typeof(LuaEffect);
    Fill(meta, script);
    meta.PostLoadInit();
    Finish(meta, script);
    return meta;
  }

  public static ScriptedJob Job(ContentScript script, JobUtility.JobEnum id)
  {
    // Gets no Init, PostLoadInit or Finish; its unset fields keep their initializer values.
    var meta = new ScriptedJob { job = id };
    Fill(meta, script);
    return meta;
  }

  // Field by field, converting each Lua value to the field's type: enum by
  // key, name or number, number into int/float/double/byte/string, string
  // into string.
  public static void Fill(object meta, ContentScript script)
  {
    var fields = Fields(meta.GetType());
    var tooltip = meta as TooltipMeta;
    foreach (var pair in script.Module.Pairs)
    {
      // Array entries (non-string keys), functions, which are reached as hooks, and NOT_DATA names
      // are never copied.
      if (pair.Key.Type != DataType.String || pair.Value.Type == DataType.Function || NOT_DATA.Contains(pair.Key.String)) continue;
      var name = pair.Key.String;
      var value = pair.Value;
      if (name == "tooltipDescription" || name == "tooltipProperties") continue; // resolved in Finish
      FieldInfo field;
      if (fields.TryGetValue(name, out field))
      {
        var converted = Convert(value, field.FieldType, script.Content);
        // For a value-type field a mismatch keeps the Init default; a reference-type field is set
        // to null, so a table given for a string field clears it.
        if (converted == null && field.FieldType.IsValueType) continue; // not a value of this field's type
        field.SetValue(meta, converted);
        continue;
      }
      // Not a field: keep it as an extra.
      if (tooltip != null) tooltip.extra[name] = Plain(value);
    }
  }

  static void Finish(TooltipMeta meta, ContentScript script)
  {
    var description = script.Data("tooltipDescription");
    if (description.Type == DataType.String) meta.tooltipDescription = description.String;
    var properties = script.Data("tooltipProperties");
    if (properties.Type == DataType.Table)
    {
      foreach (var pair in properties.Table.Pairs)
      {
        // Example: {Range = 3, Cooldown = false} sets Range to "3" and removes Cooldown; a
        // description is taken only when it is a string.
        if (pair.Value.Type == DataType.Boolean && !pair.Value.Boolean) meta.tooltipProperties.Remove(pair.Key.ToPrintString());
        else meta.tooltipProperties[pair.Key.ToPrintString()] = pair.Value.ToPrintString();
      }
    }
  }

  static Dictionary<string, FieldInfo> Fields(Type type)
  {
    Dictionary<string, FieldInfo> fields;
    if (!FIELDS.TryGetValue(type, out fields))
    {
      fields = new Dictionary<string, FieldInfo>(StringComparer.Ordinal);
      foreach (var field in type.GetFields(BindingFlags.Public | BindingFlags.Instance))
      {
        // Also excludes any field whose type is a TooltipMeta, so nested definitions are never
        // filled from plain values.
        if (field.Name != "id" && field.Name != "job" && field.Name != "instanceType" && field.Name != "abilities" &&
          field.Name != "scriptKey" && field.Name != "extra" && field.Name != "tooltipProperties" &&
          !typeof(TooltipMeta).IsAssignableFrom(field.FieldType))
        {
          fields[field.Name] = field;
        }
      }
      FIELDS[type] = fields;
    }
    return fields;
  }

  // Null when a string names no value of the option's enum or the value has
  // no meaning for the field.
  public static object Convert(DynValue value, Type type, RulesContent content)
  {
    var enumKind = type.IsEnum ? RulesContent.KindOfEnum(type) : null;
    if (enumKind != null && content != null && value.Type == DataType.String)
    {
      // Resolved through Id, so the lookup is uppercased and reaches numbers from 10000: "zap"
      // gives the value 10001. An unknown key returns null without trying Enum.Parse.
      var id = content.Id(enumKind, value.String);
      return id < 0 ? null : Enum.ToObject(type, id);
    }
    if (type == typeof(SpriteRef))
    {
      // A non-table gives default(SpriteRef), not null, so Fill still assigns it. {"file", 3}
      // gives index 3; a missing or non-number index gives -1.
      if (value.Type != DataType.Table) return default(SpriteRef);
      var second = value.Table.Get(2);
      return new SpriteRef(value.Table.Get(1).CastToString(), second.Type == DataType.Number ? (int)second.Number : -1);
    }
    if (type.IsEnum)
    {
      // Any number is accepted, even one no enum name has; a fraction is truncated first.
      if (value.Type == DataType.Number) return Enum.ToObject(type, (int)value.Number);
      if (value.Type == DataType.String)
      {
        // Name parsing here ignores case.
        try { return Enum.Parse(type, value.String, true); }
        catch (ArgumentException) { return null; }
      }
      return null;
    }
    switch (value.Type)
    {
      case DataType.Number:
        // Casts truncate toward zero: 2.7 becomes 2 for an int field.
        if (type == typeof(int)) return (int)value.Number;
        if (type == typeof(float)) return (float)value.Number;
        if (type == typeof(double)) return value.Number;
        if (type == typeof(byte)) return (byte)value.Number;
        // Invariant culture keeps "1.5" independent of the machine's locale.
        if (type == typeof(string)) return value.Number.ToString(CultureInfo.InvariantCulture);
        return null;
      case DataType.Boolean:
        // Only a Lua boolean fills a bool field; the number 1 returns null and the field keeps its
        // default.
        return type == typeof(bool) ? (object)value.Boolean : null;
      case DataType.String:
        return type == typeof(string) ? (object)value.String : null;
      default:
        return null;
    }
  }

  // A plain copy of a Lua value: numbers, booleans, strings, lists and
  // string-keyed maps.
  public static object Plain(DynValue value)
  {
    switch (value.Type)
    {
      case DataType.Number: return value.Number;
      case DataType.Boolean: return value.Boolean;
      case DataType.String: return value.String;
      case DataType.Table:
        // A table with a sequence part is treated as a list and its other keys are dropped: {1, 2,
        // x = 3} gives [1, 2]. An empty table becomes an empty map.
        if (value.Table.Length > 0)
        {
          var list = new List<object>();
          for (var i = 1; i <= value.Table.Length; i++) list.Add(Plain(value.Table.Get(i)));
          return list;
        }
        var map = new Dictionary<string, object>();
        foreach (var pair in value.Table.Pairs) map[pair.Key.ToPrintString()] = Plain(pair.Value);
        return map;
      default:
        // Functions, nil and other types give null.
        return null;
    }
  }
}
