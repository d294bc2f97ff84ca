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

	[Fact]
	public void AUnitPulledOntoItsCastersTileMakesTheCasterGiveWayOnTheNextMiniEvent()
	{
		// Laid over the base content: the skirmisher's Roll pulls the unit ahead onto the caster's tile.
		var files = new Dictionary<string, string> {
			{ "abilities/roll.lua", @"return { minCastRange = 1, maxCastRange = 1, onMiniExecute = function(self, battle, adj)
				local me = adj.entity
				local foe = battle:unitAt(Hex.add(me.pos, adj.force))
				return battle:teleport(foe, Hex.vector(Hex.between(foe.pos, me.pos), MoveType.INSTANT, 0, 0), Collision.ALLOW) end }" },
		};
		var fight = new SmallBattle(SmallBattle.RulesWith(files), 6, new[] { new[] { JobUtility.JobEnum.SKIRMISHER }, new[] { JobUtility.JobEnum.PRIEST } });
		fight.Deploy(0, 1, Facing.east);
		fight.Deploy(1, 2, Facing.west);

		fight.Turn(0, UnitAction.ABILITYTHREE, 1);
		// The caster, pushed the way the pulled unit faces.
		Assert.Equal(new[] { 0, 1 }, new[] { fight.Unit(0).gridX, fight.Unit(1).gridX });
	}

	[Fact]
	public void AFreeTileIsSoughtRoundAllSixSidesPastTheBoardsEdge()
	{
		var bs = new SmallBattle(new GameSettings().Load(), 6, new[] {
			new[] { JobUtility.JobEnum.SKIRMISHER }, new[] { JobUtility.JobEnum.PRIEST } }).sim.battleData;
		// West and northwest of (0,1) are off the board: the search turns on to the northeast.
		Assert.Equal(new HexCoordinates(0, 2), bs.GetFirstAvailableFreeTile(new HexCoordinates(0, 1), Facing.west));
		// Round (2,1) every side is taken but the sixth from the start.
		foreach (Facing taken in new[] { Facing.east, Facing.southeast, Facing.southwest, Facing.west, Facing.northwest })
			bs.playerPositions[HexCoordinates.GetNeighborCoords(new HexCoordinates(2, 1), taken)] = new List<int> { 9 };
		Assert.Equal(new HexCoordinates(2, 2), bs.GetFirstAvailableFreeTile(new HexCoordinates(2, 1), Facing.east));
	}

	[Fact]
	public void ALinesTilesStartAndEndHalfwayToTheirNeighbours()
	{
		var bs = new SmallBattle(new GameSettings().Load(), 6, new[] {
			new[] { JobUtility.JobEnum.SKIRMISHER }, new[] { JobUtility.JobEnum.PRIEST } }).sim.battleData;
		System.Func<int, float> halfway = x => (HexCoordinates.ToWorldPosition(new HexCoordinates(x, 1)).x + HexCoordinates.ToWorldPosition(new HexCoordinates(x + 1, 1)).x) / 2;

		List<HexCoordinates> line = bs.GetLineIgnoreEverything(new HexCoordinates(0, 1), new HexCoordinates(3, 1), Facing.east);
		Assert.Equal(halfway(1), line[0].endPoint.x, 3);
		Assert.Equal(halfway(1), line[1].startPoint.x, 3);
		// The ray runs on past its second tile, to the board's edge.
		List<HexCoordinates> ray = bs.GetInfiniteLineIgnoreEverything(new HexCoordinates(0, 1), new HexCoordinates(2, 1), Facing.east);
		Assert.Equal(halfway(1), ray[1].startPoint.x, 3);
		Assert.Equal(halfway(2), ray[1].endPoint.x, 3);
		// A ray aimed at its own start tile (an attack on the attacker's tile) runs the way it faces.
		Assert.Equal(new HexCoordinates(3, 1), bs.GetInfiniteLineIgnoreEverything(new HexCoordinates(2, 1), new HexCoordinates(2, 1), Facing.east, 1)[0]);
	}
}
