using UnityEngine;
using MoonSharp.Interpreter;

// A map object whose behaviour is a Lua content entry.
public static class LuaObjects
{
	public static AbilityObjectSerializable Create (ContentScript script)
	{
		LuaObject luaObject = new LuaObject ();
		// The key is stored alongside the binding, so the object keeps a record of which content
		// entry it came from.
		luaObject.scriptKey = script.Key;
		luaObject.Bind (script.Content);
		return luaObject;
	}
}
