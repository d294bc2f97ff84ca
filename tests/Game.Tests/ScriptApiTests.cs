using System.Collections.Generic;
using System.Linq;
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

	[Fact]
	public void AUnitsChanneledMoveIsTheMoveItsChannelBeganWith()
	{
		// Laid over the base content: the skirmisher's Roll channels, and its cast notes what the unit reports.
		var files = new Dictionary<string, string> {
			{ "abilities/roll.lua", "return { channel = 2, minCastRange = 1, maxCastRange = 1, onCast = function(self, battle, move) self.vars.seen = self.unit.channeledMove.action end }" },
		};
		GameSettings rules = SmallBattle.RulesWith(files);
		var fight = new SmallBattle(rules, 6, new[] { new[] { JobUtility.JobEnum.SKIRMISHER }, new[] { JobUtility.JobEnum.PRIEST } });
		fight.Deploy(0, 1, DirectionUtility.sideHexagonDirections.east);
		fight.Deploy(1, 4, DirectionUtility.sideHexagonDirections.west);

		fight.Turn(0, BattleUnitSerializable.UnitAction.ABILITYTHREE, 1);
		LuaState state = ((ILuaScripted)fight.Unit(0).abilityThree).State;
		Assert.Equal((double)BattleUnitSerializable.UnitAction.ABILITYTHREE, state.vars.Single(v => v.name == "seen").number);
	}
}
