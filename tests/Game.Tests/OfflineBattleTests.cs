using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;
using UnitAction = BattleUnitSerializable.UnitAction;
using Phase = BattleSerializable.LevelPhaseType;

public class OfflineBattleTests : IClassFixture<OfflineBattleTests.Finished>
{
	/// <summary>Puts back the current definitions that GameSettings.MakeCurrent replaces.</summary>
	public sealed class CurrentDefinitions : IDisposable
	{
		readonly AbilitiesMeta abilities = AbilitiesMeta.instance;
		readonly PassivesMeta passives = PassivesMeta.instance;
		readonly JobsMeta jobs = JobsMeta.instance;
		readonly GendersMeta genders = GendersMeta.instance;
		readonly EffectsMeta effects = EffectsMeta.instance;

		public void Dispose()
		{
			AbilitiesMeta.instance = abilities;
			PassivesMeta.instance = passives;
			JobsMeta.instance = jobs;
			GendersMeta.instance = genders;
			EffectsMeta.instance = effects;
		}
	}

	/// <summary>One offline battle against bots, set up as Program.Main sets it up and played to its end once.</summary>
	public sealed class Finished : IDisposable
	{
		public readonly string logsRoot = Path.Combine(Path.GetTempPath(), "offline-" + Guid.NewGuid().ToString("N"));
		public readonly OfflineGame game;
		public readonly bool won;
		public readonly BattleSerializable end;
		public readonly string winner;
		readonly CurrentDefinitions definitions = new CurrentDefinitions();

		public Finished()
		{
			GameSettings rules = new GameSettings().Load();
			rules.MakeCurrent();
			HexCellDataList map = MapLibrary.All().First(m => m.Usable).Load();
			game = OfflineGame.Create(rules, map, BotDifficulty.NORMAL, logsRoot);
			won = game.Run(20000);
			end = game.sim.battleData;
			winner = game.Winner();
		}

		public void Dispose()
		{
			definitions.Dispose();
			if (Directory.Exists(logsRoot)) Directory.Delete(logsRoot, true);
		}
	}

	readonly Finished battle;
	public OfflineBattleTests(Finished battle) { this.battle = battle; }

	[Fact]
	public void AnOfflineBattleAgainstBotsEndsWithOneTeamStanding()
	{
		Assert.True(battle.won);
		Assert.Equal(Phase.POSTEND, battle.end.levelPhase);
		BattleTeamSerializable standing = Assert.Single(battle.end.battleTeams, t => !t.teamDead());
		Assert.Equal(standing.teamType.ToString(), battle.winner);
	}

	[Theory]
	[InlineData("no such rules", null)]
	[InlineData("", "no such map")]
	public void TheProgramRefusesARulesOrMapNameThatMatchesNothing(string rules, string map)
	{
		using (new CurrentDefinitions())
			Assert.NotEqual(0, Program.Main(map == null ? new[] { rules } : new[] { rules, map }));
	}

	[Fact]
	public void TheLogsHoldEventsDebugLinesAndAStateFilePerTurnAndARepeatedTurnGetsItsOwnFile()
	{
		string folder = Path.Combine(battle.logsRoot, "offline");
		string states = Path.Combine(folder, "states");
		Assert.Contains("win detected", File.ReadAllText(Path.Combine(folder, "event.log")));
		Assert.Contains("initting battle!", File.ReadAllText(Path.Combine(folder, "debug.log")));
		BattleSimulation sim = battle.game.sim;
		Assert.All(sim.gameStates.Keys, turn => Assert.True(File.Exists(Path.Combine(states, turn + ".xml")), turn + ".xml"));
		int last = sim.gameStates.Keys.Max();
		Assert.Equal(last, new BattleSerializable().Load(Path.Combine(states, last + ".xml")).turnCounter);

		// Rolled back to its last saved turn, the battle saves that turn's state a second time.
		Func<string[]> saved = () => Directory.GetFiles(states, last + " rollback *.xml");
		string[] before = saved();
		Assert.True(sim.Rollback(last));
		sim.Tick(Program.FRAME_MILLISECONDS);
		string second = Assert.Single(saved().Except(before));
		Assert.Equal(Path.Combine(states, last + " rollback " + (before.Length + 1) + ".xml"), second);
		Assert.Equal(last, new BattleSerializable().Load(second).turnCounter);
	}

	[Fact]
	public void DamageAndAKillAreCreditedToTheUnitThatDealtThemAndAHealIsNoDamage()
	{
		GameSettings rules = new GameSettings().Load();
		// Unit 0, a skirmisher, against unit 1, a priest, and unit 2, a mage.
		var battleData = new BattleSerializable { battleTeams = new List<BattleTeamSerializable>() };
		JobUtility.JobEnum[][] jobs = { new[] { JobUtility.JobEnum.SKIRMISHER }, new[] { JobUtility.JobEnum.PRIEST, JobUtility.JobEnum.MAGE } };
		int unitId = 0;
		for (int t = 0; t < 2; t++) {
			var player = new BattlePlayerSerializable(t, "P" + t);
			foreach (JobUtility.JobEnum job in jobs[t])
				player.units.Add(new BattleUnitSerializable { unitId = unitId++, job = job, gender = GenderUtility.GenderEnum.MALE });
			var team = new BattleTeamSerializable { teamType = (TeamUtility.TeamType)t };
			team.battlePlayers.Add(player);
			battleData.battleTeams.Add(team);
		}
		var map = new BattleMap();
		for (int x = 0; x < 6; x++)
			for (int z = 0; z < 3; z++) map.SetTile(new HexCoordinates(x, z, 0));
		var sim = new BattleSimulation(battleData, rules, map, new SimulationSettings(), null);
		sim.StartBattle();
		for (int i = 0; i < 20 && sim.battleData.levelPhase != Phase.DEPLOYMENT; i++) sim.Tick(50);
		// In a row, in turn order priest, skirmisher, mage; the priest faces the skirmisher, so its hit is no flank.
		Assert.True(sim.DeployUnit(1, new HexCoordinates(2, 1), DirectionUtility.sideHexagonDirections.west));
		Assert.True(sim.DeployUnit(0, new HexCoordinates(1, 1), DirectionUtility.sideHexagonDirections.east));
		Assert.True(sim.DeployUnit(2, new HexCoordinates(3, 1), DirectionUtility.sideHexagonDirections.west));
		Dictionary<int, BattleUnitSerializable> units = sim.battleData.battleUnits;
		units[1].health = 10;
		units[2].health = 75;

		Turn(sim, 1, UnitAction.ABILITYTWO);   // Greater Heal (20) on the mage: 5 of it fits under 80
		Turn(sim, 0, UnitAction.ABILITYONE);   // Attack (15) on the priest, who has 10 left
		Assert.Equal(80f, units[2].health);
		Assert.Equal(0f, units[1].health);

		SerializableDictionary<int, ScoreEntry> board = sim.battleData.scoreboard.unitData;
		var hit = Assert.Single(board[0].damageHistory);
		Assert.Equal((0, 1, AbilityUtility.DamageOriginType.ATTACK), (hit.Key.attackerId, hit.Key.defenderId, hit.Key.damageOrigin.originType));
		Assert.Equal((10f, 5f), (hit.Value.damage, hit.Value.overflowDamage));
		Assert.Equal(new[] { 1 }, board[0].kills);
		Assert.Empty(board[1].damageHistory);
		Assert.Empty(board[2].damageHistory);
		Assert.Empty(board[2].kills);
	}

	/// <summary>Queues the unit's move one tile east and ticks until its turn has ended.</summary>
	static void Turn(BattleSimulation sim, int unitId, UnitAction action)
	{
		Assert.True(sim.AddToMoveQueue(unitId, new Move(action, 1, 0, DirectionUtility.sideHexagonDirections.east), true));
		int ended = -1;
		Action<int> done = id => ended = id;
		sim.TurnEnded += done;
		for (int i = 0; i < 200 && ended != unitId; i++) sim.Tick(50);
		sim.TurnEnded -= done;
		Assert.Equal(unitId, ended);
	}
}
