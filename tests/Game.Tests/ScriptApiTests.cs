using System.Collections.Generic;
using GameCommons.Lua;
using MoonSharp.Interpreter;
using Xunit;

// The script API (Hex, Tiles, battle, unit...) as content scripts call it: a function of a loaded
// content file run through ContentScript.Call, as the game runs its hooks.
public class ScriptApiTests
{
	static ContentScript Script(string lua)
	{
		var files = new Dictionary<string, string> { { "abilities/probe.lua", lua } };
		RulesContent content = RulesContent.LoadUncached(ContentSource.FromFiles("test", files, null), new CollectingLuaLog());
		Assert.Empty(content.Problems);
		return content.Get(RulesContent.ABILITY, "PROBE");
	}

	[Fact]
	public void HeightBetweenIsHowMuchHigherTheSecondHexIs()
	{
		ContentScript probe = Script("return { h = function(a, b) return Hex.heightBetween(a, b) end }");
		DynValue low = UserData.Create(new HexCoordinates(1, 1, 1)), high = UserData.Create(new HexCoordinates(3, 1, 3));
		using (probe.Lua.Contain()) {
			Assert.Equal(2, probe.Call("h", low, high).Number);
			Assert.Equal(-2, probe.Call("h", high, low).Number);
		}
	}
}
