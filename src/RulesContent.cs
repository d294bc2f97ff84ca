/*
 * Loads a content source's Lua files into one catalog per kind and builds a two-way map between
 * each kind's string keys and integer IDs. The constructor asks the LuaHost for every file under a
 * kind folder, records non-table results and duplicate keys in Problems, then sets Lua.Content,
 * numbers the keys, locks the host's globals and logs the problems. For caches one catalog per
 * source hash and rebuilds it once its host is faulted. ContentScript wraps one module table and
 * reaches its functions through the shared host, caching each lookup.
 */
using System;
using System.Collections.Generic;
using System.IO;
using GameCommons.Lua;
using MoonSharp.Interpreter;

// The catalog of one source's scripts, split by the kind folder a script
// lives in. Every script must return a table; its key is the table's "key"
// entry or else its file name. Enum values keep their C# numbers; keys that
// name no enum value get numbers from 10000 on, in key order.
public sealed class RulesContent
{
  public const string ABILITY = "ability";
  public const string PASSIVE = "passive";
  public const string EFFECT = "effect";
  public const string OBJECT = "object";
  public const string JOB = "job";
  /// <summary>
  /// For example, new ability keys AURA and ZAP that no enum value names become 10000 and 10001.
  /// </summary>
  public const int FIRST_NEW_ID = 10000;

  /// <summary>
  /// KindOf matches these prefixes with an ordinal StartsWith, so paths are expected relative and
  /// with forward slashes. OBJECT has no entry in ENUMS, so objects are catalogued but get no IDs:
  /// Id returns -1 and Key returns null for them.
  /// </summary>
  static readonly Dictionary<string, string> KINDS_BY_FOLDER = new Dictionary<string, string>
  {
    { "abilities/", ABILITY }, { "passives/", PASSIVE }, { "effects/", EFFECT },
    { "objects/", OBJECT }, { "jobs/", JOB }
  };

  // Kind -> the enum its numeric IDs are.
  static readonly Dictionary<string, Type> ENUMS = new Dictionary<string, Type>
  {
    { ABILITY, typeof(AbilityUtility.AbilityEnum) }, { PASSIVE, typeof(AbilityUtility.PassiveEnum) },
    { EFFECT, typeof(EffectUtility.EffectEnum) }, { JOB, typeof(JobUtility.JobEnum) }
  };

  // One catalog per source hash.
  static readonly Dictionary<string, RulesContent> LOADED = new Dictionary<string, RulesContent>(StringComparer.Ordinal);

  public ContentSource Source { get; private set; }
  public LuaHost Lua { get; private set; }
  public List<string> Problems { get; private set; }

  /// <summary>
  /// Key to number per kind; only kinds listed in ENUMS get a map.
  /// </summary>
  readonly Dictionary<string, Dictionary<string, int>> ids = new Dictionary<string, Dictionary<string, int>>();
  /// <summary>
  /// The reverse of ids: number to key per kind.
  /// </summary>
  readonly Dictionary<string, Dictionary<int, string>> keys = new Dictionary<string, Dictionary<int, string>>();
  /// <summary>
  /// Script per key per kind; keys are stored uppercased.
  /// </summary>
  readonly Dictionary<string, Dictionary<string, ContentScript>> scripts = new Dictionary<string, Dictionary<string, ContentScript>>();

  RulesContent(ContentSource source, ILuaLog log)
  {
    Source = source;
    Problems = new List<string>();
    Lua = new LuaHost(source, null, log, source.Label);
    // Every kind gets an empty catalog up front, so All and Find work for a kind that has no
    // files.
    foreach (var kind in KINDS_BY_FOLDER.Values) scripts[kind] = new Dictionary<string, ContentScript>(StringComparer.Ordinal);
    // Files outside the kind folders are not catalogued.
    foreach (var path in source.Paths)
    {
      var kind = KindOf(path);
      if (kind == null) continue;
      string error;
      var module = Lua.Module(path, out error);
      if (module == null || module.Type != DataType.Table)
      {
        Problems.Add(source.Describe(path) + ": " + (error ?? "must return a table"));
        continue;
      }
      var table = module.Table;
      var declared = table.Get("key");
      // A declared key is only uppercased, while a file name also loses "_" and "-": key
      // "Fire_Ball" gives FIRE_BALL, but an undeclared abilities/fire_ball.lua gives FIREBALL.
      var key = declared.Type == DataType.String ? declared.String.ToUpperInvariant() : KeyFromPath(path);
      var catalog = scripts[kind];
      ContentScript existing;
      // The first file in source.Paths order keeps the key; later files with it are reported and
      // skipped.
      if (catalog.TryGetValue(key, out existing))
      {
        Problems.Add(source.Describe(path) + ": the " + kind + " " + key + " is already " + existing.Path);
        continue;
      }
      catalog[key] = new ContentScript(this, kind, key, path, table);
    }
    Lua.Content = this;
    NumberKeys();
    Lua.LockGlobals();
    // Problems are logged, not thrown, so the catalog stays usable without the scripts that
    // failed.
    foreach (var problem in Problems) Lua.Log.Error("[Lua] [" + source.Label + "] " + problem);
  }

  // The key<->number maps: every enum value by its C# number, then the new
  // items in key order.
  void NumberKeys()
  {
    foreach (var kind in ENUMS)
    {
      var number = new Dictionary<string, int>(StringComparer.Ordinal);
      var key = new Dictionary<int, string>();
      foreach (var name in Enum.GetNames(kind.Value))
      {
        // When two names share a value, the reverse map keeps the one Enum.GetNames lists last.
        var value = Convert.ToInt32(Enum.Parse(kind.Value, name));
        number[name] = value;
        key[value] = name;
      }
      var added = new List<string>();
      // Matching is ordinal against the uppercased script keys. Example: enum FIREBALL = 3 and
      // scripts FIREBALL, ZAP, AURA give FIREBALL 3, AURA 10000, ZAP 10001.
      foreach (var found in scripts[kind.Key].Keys) if (!number.ContainsKey(found)) added.Add(found);
      // Sorting makes the numbers depend only on the set of keys, not on file order.
      added.Sort(StringComparer.Ordinal);
      for (var i = 0; i < added.Count; i++)
      {
        number[added[i]] = FIRST_NEW_ID + i;
        key[FIRST_NEW_ID + i] = added[i];
      }
      ids[kind.Key] = number;
      keys[kind.Key] = key;
    }
  }

  public int Id(string kind, string key)
  {
    Dictionary<string, int> map;
    int id;
    // Uppercases the key before the lookup; -1 for a null key, a kind without an enum or an
    // unknown key.
    return key != null && ids.TryGetValue(kind, out map) && map.TryGetValue(key.ToUpperInvariant(), out id) ? id : -1;
  }

  public string Key(string kind, int id)
  {
    Dictionary<int, string> map;
    string key;
    // Null when the kind has no map or the number is unassigned.
    return keys.TryGetValue(kind, out map) && map.TryGetValue(id, out key) ? key : null;
  }

  public static string KindOfEnum(Type enumType)
  {
    // Null for an enum that is not a catalog kind; Convert relies on this to decide whether a
    // string names a key.
    foreach (var kind in ENUMS) if (kind.Value == enumType) return kind.Key;
    return null;
  }

  // The kind a file belongs to by the folder it lives in, null for anything
  // outside the five kind folders.
  public static string KindOf(string path)
  {
    foreach (var folder in KINDS_BY_FOLDER) if (path.StartsWith(folder.Key, StringComparison.Ordinal)) return folder.Value;
    return null;
  }

  public static string KeyFromPath(string path)
  {
    var name = path.Substring(path.LastIndexOf('/') + 1);
    // Drops the last four characters without checking them, so the name must end in ".lua":
    // "jobs/dark-knight.lua" gives DARKKNIGHT.
    name = name.Substring(0, name.Length - ".lua".Length);
    return name.Replace("_", "").Replace("-", "").ToUpperInvariant();
  }

  public ContentScript Find(string kind, string key)
  {
    Dictionary<string, ContentScript> catalog;
    ContentScript script;
    // Unlike Id, the key is not uppercased here, so it must already be in catalog form.
    return key != null && scripts.TryGetValue(kind, out catalog) && catalog.TryGetValue(key, out script) ? script : null;
  }

  // The script this source must have; throws when it is missing.
  public ContentScript Get(string kind, string key)
  {
    var script = Find(kind, key);
    if (script == null) throw new InvalidOperationException("[" + Source.Label + "] no " + kind + " script " + key);
    return script;
  }

  public IEnumerable<ContentScript> All(string kind)
  {
    // Indexes directly, so a kind outside the five throws KeyNotFoundException.
    return scripts[kind].Values;
  }

  public static RulesContent For(ContentSource source)
  {
    RulesContent catalog;
    // A faulted host gets a new catalog that replaces the cached one; callers holding the old
    // instance keep it.
    if (!LOADED.TryGetValue(source.Hash, out catalog) || catalog.Lua.Health.Faulted)
    {
      catalog = new RulesContent(source, null);
      LOADED[source.Hash] = catalog;
    }
    return catalog;
  }

  /// <summary>
  /// Goes through the cache on every read.
  /// </summary>
  public static RulesContent Base { get { return For(ContentSource.Base); } }

  // A catalog with its own log that is not cached.
  public static RulesContent LoadUncached(ContentSource source, ILuaLog log)
  {
    return new RulesContent(source, log);
  }
}

// One script against the runtime of its source.
public sealed class ContentScript
{
  public RulesContent Content { get; private set; }
  public string Kind { get; private set; }
  public string Key { get; private set; }
  public string Path { get; private set; }
  public Table Module { get; private set; }

  /// <summary>
  /// Misses are cached as null too, so once a name is looked up, later changes to that module entry
  /// are not seen.
  /// </summary>
  readonly Dictionary<string, DynValue> hooks = new Dictionary<string, DynValue>(StringComparer.Ordinal);

  internal ContentScript(RulesContent content, string kind, string key, string path, Table module)
  {
    Content = content;
    Kind = kind;
    Key = key;
    Path = path;
    Module = module;
  }

  public LuaHost Lua { get { return Content.Lua; } }

  public DynValue Hook(string name)
  {
    DynValue hook;
    if (!hooks.TryGetValue(name, out hook))
    {
      var value = Module.Get(name);
      // Only function values count as hooks; a data entry of the same name yields null.
      hook = value.Type == DataType.Function ? value : null;
      hooks[name] = hook;
    }
    return hook;
  }

  public bool Has(string name)
  {
    return Hook(name) != null;
  }

  public DynValue Call(string name, params DynValue[] args)
  {
    var hook = Hook(name);
    // A missing hook returns Nil without calling; the label passed along is, for example,
    // "FIREBALL.onHit".
    return hook == null ? DynValue.Nil : Content.Lua.Call(hook, Key + "." + name, args);
  }

  public DynValue Data(string name)
  {
    // Reads the module each time, uncached and unconverted.
    return Module.Get(name);
  }
}
