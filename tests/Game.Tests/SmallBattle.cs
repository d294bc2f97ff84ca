using System;
using System.Collections.Generic;
using Xunit;
using Facing = DirectionUtility.sideHexagonDirections;

/// <summary>A battle started as the game starts it, on a flat board `width` tiles long and 3 deep
/// (tile heights from `height`, 0 without it), ticked into the deployment phase. teams[t] holds the
/// jobs of team t's units (one player a team), numbered from 0 in that order.</summary>
sealed class SmallBattle
{
	public readonly BattleSimulation sim;

	public SmallBattle(GameSettings rules, int width, JobUtility.JobEnum[][] teams, Func<int, int, int> height = null)
	{
		var battle = new BattleSerializable { battleTeams = new List<BattleTeamSerializable>() };
		int unitId = 0;
		for (int t = 0; t < teams.Length; t++) {
			var player = new BattlePlayerSerializable(t, "P" + t);
			foreach (JobUtility.JobEnum job in teams[t])
				player.units.Add(new BattleUnitSerializable { unitId = unitId++, job = job, gender = GenderUtility.GenderEnum.MALE });
			var team = new BattleTeamSerializable { teamType = (TeamUtility.TeamType)t };
			team.battlePlayers.Add(player);
			battle.battleTeams.Add(team);
		}
		var map = new BattleMap();
		for (int x = 0; x < width; x++)
			for (int z = 0; z < 3; z++) map.SetTile(new HexCoordinates(x, z, height == null ? 0 : height(x, z)));
		sim = new BattleSimulation(battle, rules, map, new SimulationSettings(), null);
		sim.StartBattle();
		for (int i = 0; i < 20 && sim.battleData.levelPhase != BattleSerializable.LevelPhaseType.DEPLOYMENT; i++) sim.Tick(50);
	}

	/// <summary>The default rules with these files laid over the base content, as a rules package is laid (GameTypeLibrary.Content).</summary>
	public static GameSettings RulesWith(Dictionary<string, string> files)
	{
		GameSettings rules = new GameSettings().Load();
		rules.Content = RulesContent.LoadUncached(ContentSource.Base.Overlay("test", ContentSource.FromFiles("test", files, null)), new GameCommons.Lua.CollectingLuaLog());
		rules.RefreshMaps();
		return rules;
	}

	public BattleUnitSerializable Unit(int id) { return sim.battleData.battleUnits[id]; }

	/// <summary>Deploys the unit on the board's middle row.</summary>
	public void Deploy(int unitId, int x, Facing facing)
	{
		Assert.True(sim.DeployUnit(unitId, new HexCoordinates(x, 1), facing));
	}

	/// <summary>Queues the unit's move (aimed x tiles along the row, ending facing east) and ticks until its turn has ended.</summary>
	public void Turn(int unitId, BattleUnitSerializable.UnitAction action, int x = 0)
	{
		Assert.True(sim.AddToMoveQueue(unitId, new Move(action, (sbyte)x, 0, Facing.east), true));
		int ended = -1;
		Action<int> done = id => ended = id;
		sim.TurnEnded += done;
		for (int i = 0; i < 200 && ended != unitId; i++) sim.Tick(50);
		sim.TurnEnded -= done;
		Assert.Equal(unitId, ended);
	}
}

static class OfflineGameFrames
{
	/// <summary>Plays frames, bots then simulation as OfflineGame.Run does, until `until` holds (5000 at most).</summary>
	public static void PlayUntil(this OfflineGame game, Func<bool> until)
	{
		for (int frame = 0; frame < 5000 && !until(); frame++) {
			game.bots.Play(game.sim, Program.FRAME_MILLISECONDS);
			game.sim.Tick(Program.FRAME_MILLISECONDS);
		}
		Assert.True(until());
	}
}
