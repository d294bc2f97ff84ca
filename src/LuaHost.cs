using System;
using System.Collections.Generic;
using MoonSharp.Interpreter;
using MoonSharp.Interpreter.Loaders;
using UnityEngine;

/// <summary>
/// Registers the types scripts may see with MoonSharp, by hand and once per process. MoonSharp's
/// automatic CLR type registration must stay off: it would expose every CLR object to scripts.
/// </summary>
public static class LuaTypes
{
    // Registration is global, shared state, and two hosts can exist at once: whichever asks first
    // registers, the rest find it done.
    private static readonly object GATE = new object();
    /// <summary>
    /// Set only after every registration has succeeded, so a call that threw is tried again by the
    /// next one.
    /// </summary>
    private static bool registered;

    /// <summary>
    /// MoonSharp keeps static registries, so the types must be registered exactly once per process -
    /// across every host. Idempotent (serialized, and a no-op once done).
    /// </summary>
    public static void RegisterOnce()
    {
        lock (GATE)
        {
            if (registered) return;

            // Every type the scripts use is registered by hand below.
            if (UserData.RegistrationPolicy.AllowTypeAutoRegistration(typeof(object)))
                throw new InvalidOperationException("MoonSharp automatic type registration must stay off: it exposes every CLR object to scripts");

            const InteropAccessMode M = InteropAccessMode.Default;
            UserData.RegisterType<LuaHex>(M);
            UserData.RegisterType<HexCoordinates>(M);
            UserData.RegisterType<MoveDirection>(M);
            UserData.RegisterType<TranslatorVector>(M);
            UserData.RegisterType<TilesLua>(M);
            UserData.RegisterType<BattleLua>(M);
            UserData.RegisterType<UnitLua>(M);
            UserData.RegisterType<AbilityLua>(M);
            UserData.RegisterType<EffectLua>(M);
            UserData.RegisterType<ObjectLua>(M);
            UserData.RegisterType<AdjustmentLua>(M);
            // The wrappers - each exposes its own fields, never the C# object:
            //   MoveLua    Move with action/direction gettable and settable
            //   MetaLua    a definition's data, read-only
            //   DamageLua  DamageEvent (hit.amount..., hit.cancel())
            //   HealLua    HealEvent (heal.amount..., heal.cancel())
            UserData.RegisterType<MoveLua>(M);
            UserData.RegisterType<MetaLua>(M);
            UserData.RegisterType<DamageLua>(M);
            UserData.RegisterType<HealLua>(M);

            registered = true;
        }
    }
}

/// <summary>
/// A move as a script sees it: its action and direction can be read and changed.
/// </summary>
[MoonSharpUserData]
public class MoveLua
{
    /// <summary>
    /// The battle's own Move, so every setter writes through to it.
    /// </summary>
    [MoonSharpHidden] public readonly Move move;

    [MoonSharpHidden]
    public MoveLua(Move move) { this.move = move; }

    /// <summary>
    /// A null move reaches the script as nil, not as an empty wrapper.
    /// </summary>
    [MoonSharpHidden]
    public static MoveLua Of(Move move) { return move == null ? null : new MoveLua(move); }

    public int action
    {
        get { return (int)move.action; }
        // Not checked against UnitAction's members, so any integer is stored. The number matches
        // the Action table's.
        set { move.action = (BattleUnitSerializable.UnitAction)value; }
    }

    public MoveDirection direction
    {
        get { return move.moveDirection; }
        set { move.moveDirection = value; }
    }

    public MoveLua copy() { return new MoveLua(move.Copy()); }

    public override string ToString() { return Move.Describe(move); }
}
/// <summary>
/// A read-only view of a definition's data (def.cost, def.areaTarget, ...):
/// reads, no writes, no methods - the C# object itself is never exposed.
/// </summary>
[MoonSharpUserData]
public class MetaLua : MoonSharp.Interpreter.Interop.IUserDataType
{
    [MoonSharpHidden] public readonly object meta;

    [MoonSharpHidden]
    public MetaLua(object meta) { this.meta = meta; }

    // Each type's public instance fields, by name.
    private static readonly Dictionary<System.Type, Dictionary<string, System.Reflection.FieldInfo>> FIELDS =
        new Dictionary<System.Type, Dictionary<string, System.Reflection.FieldInfo>>();

    /// <summary>
    /// Built once per type on first read and kept for the process. Names match case-sensitively
    /// (Ordinal).
    /// </summary>
    private static Dictionary<string, System.Reflection.FieldInfo> Fields(System.Type type)
    {
        Dictionary<string, System.Reflection.FieldInfo> map;
        if (!FIELDS.TryGetValue(type, out map))
        {
            map = new Dictionary<string, System.Reflection.FieldInfo>(StringComparer.Ordinal);
            foreach (var field in type.GetFields(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance))
                map[field.Name] = field;
            FIELDS[type] = map;
        }
        return map;
    }

    /// <summary>
    /// As an IUserDataType, every script read comes here instead of going through reflection over
    /// this class. Only string keys resolve.
    /// </summary>
    [MoonSharpHidden]
    public DynValue Index(Script script, DynValue index, bool isDirectIndexing)
    {
        if (index.Type != DataType.String) return DynValue.Nil;
        System.Reflection.FieldInfo field;
        object value;
        // A declared field wins over an extra entry of the same name, and extra is consulted only
        // for a TooltipMeta.
        if (Fields(meta.GetType()).TryGetValue(index.String, out field))
            value = field.GetValue(meta);
        else
        {
            var tip = meta as TooltipMeta;
            if (tip == null || tip.extra == null || !tip.extra.TryGetValue(index.String, out value))
                return DynValue.Nil;
        }
        if (value is Type || value is SpriteRef) return DynValue.Nil;   // no C# Type, no asset reference
        return LuaApi.ToLua(script, value);
    }

    [MoonSharpHidden]
    public bool SetIndex(Script script, DynValue index, DynValue value, bool isDirectIndexing)
    {
        // Every write throws, whatever the key.
        throw new ScriptRuntimeException("a definition's data can't be changed in a battle (change the ability's own numbers: self.damage...)");
    }

    [MoonSharpHidden]
    public DynValue MetaIndex(Script script, string metaname)
    {
        return null;   // no iteration, no metatable tricks: plain definitions only (IUserDataType)
    }
}
/// <summary>
/// A hit in flight: a hook may read its attacker, defender, origin and type, change its amount,
/// or cancel it.
/// </summary>
[MoonSharpUserData]
public class DamageLua
{
    [MoonSharpHidden] public readonly BattleLua battle;
    [MoonSharpHidden] public readonly DamageEvent hit;

    [MoonSharpHidden]
    public DamageLua(BattleLua battle, DamageEvent hit) { this.battle = battle; this.hit = hit; }

    /// <summary>
    /// Resolved through battle.Unit on each read, not cached.
    /// </summary>
    public UnitLua attacker { get { return battle.Unit(hit.attacker); } }
    public UnitLua defender { get { return battle.Unit(hit.defender); } }
    /// <summary>
    /// Written straight into the event, with no clamp here.
    /// </summary>
    public float amount { get { return hit.amount; } set { hit.amount = value; } }
    public HexCoordinates origin { get { return hit.origin; } }
    public bool flanking { get { return hit.flanking; } }
    public int originType { get { return (int)hit.originType; } }     // Origin
    public int type { get { return hit.damageType; } }
    public bool cancelled { get { return hit.cancelled; } }           // read-only: cancel() below is the only path

    /// <summary>
    /// Once set, nothing here clears it.
    /// </summary>
    public void cancel() { hit.cancelled = true; }
}

/// <summary>
/// A heal in flight: heal.amount, heal.cancel().
/// </summary>
[MoonSharpUserData]
public class HealLua
{
    [MoonSharpHidden] public readonly BattleLua battle;
    [MoonSharpHidden] public readonly HealEvent heal;

    [MoonSharpHidden]
    public HealLua(BattleLua battle, HealEvent heal) { this.battle = battle; this.heal = heal; }

    public UnitLua healer { get { return battle.Unit(heal.healer); } }
    public UnitLua target { get { return battle.Unit(heal.target); } }
    public float amount { get { return heal.amount; } set { heal.amount = value; } }
    public int originType { get { return (int)heal.originType; } }     // Origin
    public int type { get { return heal.healType; } }
    public bool cancelled { get { return heal.cancelled; } }           // read-only: cancel() below is the only path

    public void cancel() { heal.cancelled = true; }
}

/// <summary>
/// The Lua runtime of one content source: a sandboxed MoonSharp script (no io, os, load or
/// dofile; automatic CLR registration stays off) holding the game's globals, a `require` for the
/// source's lib/ files, and every call into the scripts, each under a bound on instructions.
/// A script that runs away, or an error outside a containment scope, stops the host: it reports
/// once, marks Health faulted and does nothing afterwards (RulesContent.For then builds a fresh
/// catalog). Inside Contain/ContainFor an error throws to the caller and the host stays healthy.
/// </summary>
public sealed class LuaHost
{
    /// <summary>
    /// The Lua instructions one call may run (nested calls each get their own) when the
    /// constructor is given no other bound: about 10 ms of script.
    /// </summary>
    public const long DEFAULT_INSTRUCTION_LIMIT = 1000000;

    /// <summary>
    /// Calls into the scripts nested deeper than this (a hook calling a script function through
    /// call(), which calls another...) are an error, so endless recursion through C# stops before
    /// the C# stack runs out.
    /// </summary>
    public const int MAX_NESTING = 12;

    // The libraries a content script gets: plain Lua, tables, strings, math, metatables and pcall.
    // No io, os, load/loadstring/dofile, coroutines or the library's own require.
    private const CoreModules SANDBOX = CoreModules.Preset_HardSandbox | CoreModules.Metatables | CoreModules.ErrorHandling;

    /// <summary>
    /// Whether the host still runs scripts, and why not when it has stopped.
    /// </summary>
    public sealed class LuaHealth
    {
        public bool Faulted { get; internal set; }
        /// <summary>What stopped the scripts ("KEY.hook: message"), null while healthy.</summary>
        public string Fault { get; internal set; }
    }

    /// <summary>
    /// A scope in which a script error throws to the caller instead of stopping the host: a
    /// preview, a bot's playout or a tooltip, whose failure must not stop the real battle's
    /// scripts. Scopes nest; disposing twice counts once.
    /// </summary>
    public sealed class Containment : IDisposable
    {
        private LuaHost host;

        internal Containment(LuaHost host)
        {
            this.host = host;
            if (host != null) host.contained++;
        }

        public void Dispose()
        {
            if (host == null) return;
            host.contained--;
            host = null;
        }
    }

    /// <summary>The default log: script problems as Unity warnings.</summary>
    private sealed class WarningLog : GameCommons.Lua.ILuaLog
    {
        public void Error(string message) { UnityEngine.Debug.LogWarning(message); }
    }

    /// <summary>
    /// The host whose scripts are running on this thread now (innermost), or null; LuaApi turns
    /// content keys into numbers through its Content.
    /// </summary>
    public static LuaHost Active { get { return active; } }
    [ThreadStatic] private static LuaHost active;

    public Script Script { get; private set; }
    /// <summary>Never null: the log given to the constructor, else Unity warnings.</summary>
    public GameCommons.Lua.ILuaLog Log { get; private set; }
    public LuaHealth Health { get; private set; }
    /// <summary>The catalog this host runs, set once its scripts are loaded.</summary>
    public RulesContent Content { get; set; }

    private readonly ContentSource source;
    private readonly string label;
    private readonly long instructionLimit;
    // Open containment scopes, and calls running right now (nested ones included).
    private int contained;
    private int running;
    // Coroutines whose call ran to its end, ready to be recycled: creating one allocates its
    // stacks (megabytes), recycling reuses them.
    private readonly Stack<MoonSharp.Interpreter.Coroutine> idle = new Stack<MoonSharp.Interpreter.Coroutine>();
    // The states whose tables were handed out since their last write-back.
    private readonly HashSet<LuaState> opened = new HashSet<LuaState>();
    // require's results by lib path; null while that file is still loading.
    private readonly Dictionary<string, DynValue> libs = new Dictionary<string, DynValue>(StringComparer.Ordinal);

    /// <param name="source">The files Module and require read.</param>
    /// <param name="instructionLimit">The instructions one call may run; null for DEFAULT_INSTRUCTION_LIMIT.</param>
    /// <param name="log">Where problems go; null for Unity warnings.</param>
    /// <param name="label">The content's name in messages.</param>
    public LuaHost(ContentSource source, long? instructionLimit, GameCommons.Lua.ILuaLog log, string label)
    {
        this.source = source;
        this.label = label;
        this.instructionLimit = instructionLimit ?? DEFAULT_INSTRUCTION_LIMIT;
        Log = log ?? new WarningLog();
        Health = new LuaHealth();
        Script = new Script(SANDBOX);
        LuaTypes.RegisterOnce();
        LuaApi.InstallGlobals(this);
        Script.Globals["require"] = DynValue.NewCallback(Require, "require");
    }

    /// <summary>
    /// Runs one file of the source and returns its value (a tuple's first value), or null with
    /// error set: a missing file, a syntax or run-time error, a runaway (which also stops the
    /// host), or a host that has already stopped.
    /// </summary>
    public DynValue Module(string path, out string error)
    {
        error = null;
        if (Health.Faulted)
        {
            error = "not run, the scripts were stopped: " + Health.Fault;
            return null;
        }
        string text = source.ReadText(path);
        if (text == null)
        {
            error = "no such file";
            return null;
        }
        try
        {
            return Run(Script.LoadString(text, null, source.Describe(path)), path, null);
        }
        catch (Exception e)
        {
            error = Message(e);
            return null;
        }
    }

    /// <summary>
    /// From now on a script that sets a global, new or existing, gets an error: an instance keeps
    /// its state in self.vars, which clones and saves carry. The globals move to a table the
    /// now empty global table reads through.
    /// </summary>
    public void LockGlobals()
    {
        Table globals = Script.Globals;
        if (globals.MetaTable != null) return;
        Table values = new Table(Script);
        foreach (TablePair pair in new List<TablePair>(globals.Pairs)) values.Set(pair.Key, pair.Value);
        globals.Clear();
        Table meta = new Table(Script);
        meta["__index"] = values;
        meta["__newindex"] = DynValue.NewCallback((context, args) =>
        {
            throw new ScriptRuntimeException("globals are locked, '" + args[1].ToPrintString() + "' can't be set (keep state in self.vars)");
        }, "__newindex");
        // getmetatable(_G) gives false, and setmetatable(_G, ...) fails.
        meta["__metatable"] = DynValue.False;
        globals.MetaTable = meta;
    }

    /// <summary>
    /// Calls a script function ("KEY.hook" names it in messages) under the instruction bound, with
    /// Active set to this host. A stopped host returns nil without running anything. Inside a
    /// containment scope an error or runaway throws to the caller. Outside one it is reported,
    /// the host stops, and nil comes back; a call nested in another leaves that to the outermost.
    /// </summary>
    public DynValue Call(DynValue function, string name, params DynValue[] args)
    {
        if (Health.Faulted) return DynValue.Nil;
        // Nested in a running call: an error unwinds the calling script like any Lua error, and the
        // outermost call reports it.
        if (running > 0) return Run(function, name, args);
        try
        {
            DynValue result = Run(function, name, args);
            // A runaway that a script caught with pcall still stopped the host.
            return Health.Faulted ? DynValue.Nil : result;
        }
        catch (Exception e)
        {
            if (contained > 0) throw;
            Fail(name + ": " + Message(e));
            return DynValue.Nil;
        }
    }

    /// <summary>A containment scope on this host; dispose it on leaving.</summary>
    public Containment Contain()
    {
        return new Containment(this);
    }

    /// <summary>A containment scope on the host of these rules' content; null rules give a scope that does nothing.</summary>
    public static Containment ContainFor(GameSettings rules)
    {
        return rules == null ? new Containment(null) : rules.Content.Lua.Contain();
    }

    /// <summary>
    /// The vars table of a scripted instance: an ordinary table, made from the LuaState once per
    /// state and host and handed out again after. What scripts (or C#, through Table.Get/Set)
    /// write into it goes back into the LuaState when this host's outermost running call ends;
    /// a table opened while no call runs is written back at the end of the next one.
    /// </summary>
    public Table OpenState(LuaState state)
    {
        if (state.open == null || state.open.OwnerScript != Script) state.open = state.Open(Script);
        opened.Add(state);
        return state.open;
    }

    // Every run of script code, in a coroutine of its own that yields by force after
    // instructionLimit instructions. A plain Script.Call nested in a callback would run outside
    // any bound, so nested calls get their own limited coroutine too.
    private DynValue Run(DynValue function, string name, DynValue[] args)
    {
        if (running >= MAX_NESTING) throw new ScriptRuntimeException(name + ": calls nested more than " + MAX_NESTING + " deep");
        MoonSharp.Interpreter.Coroutine coroutine = (idle.Count > 0 ? Script.RecycleCoroutine(idle.Pop(), function) : Script.CreateCoroutine(function)).Coroutine;
        coroutine.AutoYieldCounter = instructionLimit;
        LuaHost previous = active;
        active = this;
        running++;
        DynValue result;
        bool ended = false;
        try
        {
            result = coroutine.Resume(args ?? new DynValue[0]);
            ended = coroutine.State == CoroutineState.Dead;
        }
        finally
        {
            running--;
            active = previous;
            // Once no call of this host runs, the vars tables go back into their states: strictly
            // after a call that ended (a var that is no plain data fails it), leaving such vars
            // out after one that failed or ran away.
            if (running == 0 && opened.Count > 0) WriteBack(ended);
        }
        if (coroutine.State == CoroutineState.ForceSuspended)
        {
            string message = name + ": stopped after " + instructionLimit + " instructions (a loop that never ends?)";
            if (contained == 0) Fail(message);
            throw new ScriptRuntimeException(message);
        }
        // Only a call that ran to its end leaves clean stacks; a failed one is dropped.
        if (coroutine.State == CoroutineState.Dead) idle.Push(coroutine);
        return result.ToScalar();
    }

    // require "lib/units" (or "lib.units"): the value of lib/units.lua of this host's source, run
    // once and kept (true when the file returns nothing).
    private DynValue Require(ScriptExecutionContext context, CallbackArguments args)
    {
        string name = args.AsType(0, "require", DataType.String, false).String;
        string path = name.EndsWith(".lua", StringComparison.OrdinalIgnoreCase) ? name.Substring(0, name.Length - ".lua".Length) : name;
        path = ContentSource.NormalizePath(path.Replace('.', '/') + ".lua");
        if (path == null || !path.StartsWith("lib/", StringComparison.Ordinal)) throw new ScriptRuntimeException("require: '" + name + "' is not a lib/ file");
        if (!source.Exists(path)) throw new ScriptRuntimeException("require: there is no " + path);
        DynValue value;
        if (libs.TryGetValue(path, out value))
        {
            if (value == null) throw new ScriptRuntimeException("require: " + path + " requires itself");
            return value;
        }
        libs[path] = null;
        try
        {
            value = Run(Script.LoadString(source.ReadText(path), null, source.Describe(path)), path, new[] { DynValue.NewString(path) });
        }
        catch
        {
            libs.Remove(path);
            throw;
        }
        if (value.IsNil()) value = DynValue.True;
        libs[path] = value;
        return value;
    }

    private void WriteBack(bool strict)
    {
        List<LuaState> states = new List<LuaState>(opened);
        opened.Clear();
        ScriptRuntimeException first = null;
        foreach (LuaState state in states)
        {
            try
            {
                state.Flush(strict);
            }
            catch (ScriptRuntimeException e)
            {
                // The other states are still written back; the first bad var fails the call.
                if (first == null) first = e;
                state.Flush(false);
            }
        }
        if (first != null) throw first;
    }

    // Stops the host, reporting the first fault only.
    private void Fail(string fault)
    {
        if (Health.Faulted) return;
        Health.Faulted = true;
        Health.Fault = fault;
        Log.Error("[Lua] [" + label + "] " + fault + " (the scripts are stopped)");
    }

    private static string Message(Exception e)
    {
        InterpreterException scriptError = e as InterpreterException;
        if (scriptError != null) return scriptError.DecoratedMessage ?? scriptError.Message;
        return e.GetType().Name + ": " + e.Message;
    }
}
