using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using MoonSharp.Interpreter;

/// <summary>
/// A scripted instance's vars as plain data: named numbers, strings, booleans and hexes, in the
/// order the vars table walks them. BattleCloner, the byte serializer and XmlSerializer all copy it.
/// Scripts reach it through LuaHost.OpenState: an ordinary table (so C# Table.Get/Set work on it
/// too) that the host writes back here when the script call that opened it ends.
/// </summary>
[Serializable]
[SerializeAll]
public class LuaState
{
	[XmlType("LuaStateKind")]
	public enum Kind { Number, String, Boolean, Hex }

	/// <summary>
	/// One var: a number or boolean (1 or 0) in number, a string in text, a hex in x, z and height.
	/// </summary>
	[Serializable]
	[SerializeAll]
	[XmlType("LuaStateEntry")]
	public class Entry
	{
		public string name;
		public Kind kind;
		public double number;
		public string text;
		public int x;
		public int z;
		public int height;
	}

	public List<Entry> vars = new List<Entry>();

	/// <summary>
	/// The live table LuaHost.OpenState handed out, for the host that made it; never copied, so a
	/// copy opens a fresh one from vars.
	/// </summary>
	[NonSerialized][XmlIgnore][DoNotSerialize] internal Table open;

	public LuaState() {
	}

	/// <summary>
	/// A fresh table holding the vars. A hex is a new HexCoordinates, the battle's own never.
	/// </summary>
	internal Table Open(Script script) {
		Table table = new Table(script);
		foreach (Entry entry in vars)
			table.Set(entry.name, Value(entry));
		return table;
	}

	/// <summary>
	/// Writes the open table back into vars. Strict: a var that is no plain data (a table, a
	/// function, another object) or whose name is no string is a script error, and vars stay as
	/// they were. Lenient (after a failed call): such vars are left out.
	/// </summary>
	internal void Flush(bool strict) {
		if (open == null)
			return;
		List<Entry> fresh = new List<Entry>();
		foreach (TablePair pair in open.Pairs) {
			if (pair.Value.IsNil())
				continue;
			Entry entry = ToEntry(pair.Key, pair.Value);
			if (entry != null)
				fresh.Add(entry);
			else if (strict)
				throw new ScriptRuntimeException("vars." + pair.Key.ToPrintString() + ": a " + pair.Value.Type.ToLuaTypeString() + " can't be kept in vars, only numbers, strings, booleans and hexes under string names");
		}
		vars.Clear();
		vars.AddRange(fresh);
		if (!strict)
			open = null;
	}

	static DynValue Value(Entry entry) {
		switch (entry.kind) {
		case Kind.Number: return DynValue.NewNumber(entry.number);
		case Kind.String: return DynValue.NewString(entry.text);
		case Kind.Boolean: return DynValue.NewBoolean(entry.number != 0);
		default: return UserData.Create(new HexCoordinates(entry.x, entry.z, entry.height));
		}
	}

	static Entry ToEntry(DynValue key, DynValue value) {
		if (key.Type != DataType.String)
			return null;
		Entry entry = new Entry { name = key.String };
		HexCoordinates hex = value.Type == DataType.UserData ? value.UserData.Object as HexCoordinates : null;
		if (value.Type == DataType.Number) {
			entry.kind = Kind.Number;
			entry.number = value.Number;
		} else if (value.Type == DataType.String) {
			entry.kind = Kind.String;
			entry.text = value.String;
		} else if (value.Type == DataType.Boolean) {
			entry.kind = Kind.Boolean;
			entry.number = value.Boolean ? 1 : 0;
		} else if (hex != null) {
			entry.kind = Kind.Hex;
			entry.x = hex.x;
			entry.z = hex.z;
			entry.height = hex.height;
		} else {
			return null;
		}
		return entry;
	}
}
