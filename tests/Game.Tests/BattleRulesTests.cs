using System.Collections.Generic;
using Xunit;
using UnitAction = BattleUnitSerializable.UnitAction;
using Facing = DirectionUtility.sideHexagonDirections;

// Rules of the battle state (BattleSerializable) on a small started battle.
public class BattleRulesTests
{
	[Fact]
	public void TheLineConsideringHeightFollowsAWalkerStepByStepAndStopsAtAStepTooHigh()
	{
		// Row 1 climbs one level a tile up to x = 3, then jumps to 9.
		var bs = new SmallBattle(new GameSettings().Load(), 6, new[] {
			new[] { JobUtility.JobEnum.SKIRMISHER }, new[] { JobUtility.JobEnum.PRIEST } }, (x, z) => x <= 3 ? x : 9).sim.battleData;
		var row = new List<HexCoordinates> { new HexCoordinates(1, 1), new HexCoordinates(2, 1), new HexCoordinates(3, 1), new HexCoordinates(4, 1) };

		// A walker that climbs one level reaches every tile of the staircase (the end tile is never checked).
		Assert.Equal(row, bs.GetLineConsiderHeight(new HexCoordinates(0, 1), new HexCoordinates(4, 1), Facing.east, 1, 99));
		// Past it, the climb from 3 to 9 cuts the line.
		Assert.Equal(row.GetRange(0, 3), bs.GetLineConsiderHeight(new HexCoordinates(0, 1), new HexCoordinates(5, 1), Facing.east, 1, 99));
	}

	[Fact]
	public void AUnitWhoseBlinkHasRunOutTakesItsTileAgain()
	{
		// Laid over the base content: the skirmisher's Roll now makes it blink for two turn ends.
		var files = new Dictionary<string, string> {
			{ "abilities/roll.lua", "return { maxCastRange = 0, onCast = function(self, battle, move) battle:addBuff(self.unit, 'BLINKING', nil) end }" },
			{ "effects/blinking.lua", "return { isTimed = true, timer = 2 }" },
		};
		GameSettings rules = SmallBattle.RulesWith(files);
		var fight = new SmallBattle(rules, 6, new[] { new[] { JobUtility.JobEnum.SKIRMISHER }, new[] { JobUtility.JobEnum.PRIEST } });
		fight.Deploy(0, 1, Facing.east);
		fight.Deploy(1, 4, Facing.west);
		var positions = fight.sim.battleData.playerPositions;

		fight.Turn(0, UnitAction.ABILITYTHREE);
		fight.Turn(1, UnitAction.SKIP);
		fight.Turn(0, UnitAction.ABILITYONE, 1);
		// Still blinking after its first turn end: the tile it stepped onto stays free.
		Assert.False(positions.ContainsKey(new HexCoordinates(2, 1)));
		fight.Turn(1, UnitAction.SKIP);
		fight.Turn(0, UnitAction.ABILITYONE, 1);
		// The blink ran out at its second turn end, so the next step takes its tile.
		Assert.Equal(new List<int> { 0 }, positions[new HexCoordinates(3, 1)]);
	}
}
