using System;
using MoonSharp.Interpreter;

/// <summary>
/// Calling a function out of a content script, from the game's code.
/// </summary>
public static class LuaCalls
{
    /// <summary>Calls `name` in a script with `self` as its first argument, so the function
    /// is called on the thing it describes the way Lua methods are. `args` are the rest.</summary>
    public static DynValue Call(ContentScript script, string name, DynValue self, DynValue[] args)
    {
        // A missing script and a missing function both raise the same script error, naming the
        // script when there is one.
        if (script == null || !script.Has(name)) throw new ScriptRuntimeException("call: " + (script == null ? "no script" : script.Key) + " has no function " + name);
        // One slot more than args for self; null args means only self is passed.
        DynValue[] all = new DynValue[(args == null ? 0 : args.Length) + 1];
        all[0] = self;
        if (args != null) Array.Copy(args, 0, all, 1, args.Length);
        return script.Call(name, all);
    }
}
