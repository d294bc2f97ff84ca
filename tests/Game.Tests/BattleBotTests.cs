using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;
using Phase = BattleSerializable.LevelPhaseType;

/// <summary>The bots in the deployment phase of the offline battle's set-up (OfflineGame.Create), logs in a fresh folder.</summary>
public class BattleBotTests : TempFolder
{
	static HexCellDataList Arena() { return MapLibrary.All().Single(m => m.Name == "arena").Load(); }

	OfflineGame Game(HexCellDataList map) { return OfflineGame.Create(new GameSettings().Load(), map, BotDifficulty.NORMAL, root); }

	/// <summary>Plays frames until the deployment phase has come and gone.</summary>
	static void PlayDeployment(OfflineGame game)
	{
		game.PlayUntil(() => game.sim.battleData.levelPhase == Phase.DEPLOYMENT);
		game.PlayUntil(() => game.sim.battleData.levelPhase != Phase.DEPLOYMENT);
	}

	[Fact]
	public void BotsDeployEveryUnitAndOnlyOnTilesTheRulesAllow()
	{
		// Every third column raised to 5, one too high to deploy on, the next to 4, the highest
		// allowed; the ranged units look for height.
		HexCellDataList map = Arena();
		foreach (HexCellData cell in map.hexCellDataList) {
			int column = ((cell.coordinates.X % 3) + 3) % 3;
			cell.coordinates = new HexCoordinates(cell.coordinates.X, cell.coordinates.Z, column == 0 ? 5 : column == 1 ? 4 : 0);
		}
		OfflineGame game = Game(map);
		var deployed = new List<int>();
		var heights = new List<int>();
		game.sim.UnitDeployed += (unitId, at, facing) => {
			deployed.Add(unitId);
			heights.Add(game.sim.map.GetHighestTile(at).Height);
		};
		PlayDeployment(game);

		Assert.Equal(game.sim.battleData.battleUnits.Keys.OrderBy(id => id), deployed.OrderBy(id => id));
		Assert.All(heights, h => Assert.InRange(h, 0, 4));
		// The simulation refused no tile a bot asked for.
		Assert.DoesNotContain("deployment failed", File.ReadAllText(Path.Combine(root, "offline", "debug.log")));
	}

	[Fact]
	public void ABotWhosePlayThrowsDoesNotStopTheOthers()
	{
		OfflineGame game = Game(Arena());
		// A player the battle lists but no team holds: its bot throws when it picks its unit's tile,
		// from the start of the deployment phase.
		var stray = new BattlePlayerSerializable(9, "Stray");
		stray.units.Add(new BattleUnitSerializable { unitId = 99, health = 50 });
		game.sim.battleData.battlePlayers.Add(9, stray);
		game.bots.bots.Insert(0, new BattleBot(9, 10) { minimumDeployDelay = 0f, maximumDeployDelay = 0f });
		TextWriter console = Console.Error;
		var errors = new StringWriter();
		Console.SetError(errors);
		try {
			PlayDeployment(game);
		} finally {
			Console.SetError(console);
		}

		Assert.Contains("unit 99 is not a part of any team", errors.ToString());
		Assert.Equal(game.sim.battleData.battleUnits.Count, game.sim.battleData.unitTurnOrder.Count);
	}
}
