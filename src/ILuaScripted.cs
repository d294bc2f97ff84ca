/// <summary>
/// Script-backed content exposing its script key, Lua state and content script, and binding to
/// rules content through Bind.
/// </summary>
public interface ILuaScripted
{
	string ScriptKey { get; }

	LuaState State { get; }

	ContentScript Script { get; }

	void Bind(RulesContent content);
}
