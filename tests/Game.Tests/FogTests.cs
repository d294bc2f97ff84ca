using System;
using System.Collections.Generic;
using System.IO;
using GameCommons.Lua;
using Xunit;
using TeamType = TeamUtility.TeamType;

// Fog of war on a flat 14x3 board with one high tile, and a secret object placed by a script laid over
// the base content as a rules package is (GameTypeLibrary.Content). The units keep a default job: a
// scripted job's number (10000 on) is no JobEnum value, and XmlSerializer can't save a battle holding it.
public class FogTests : IDisposable
{
	static readonly Dictionary<string, string> FILES = new Dictionary<string, string>
	{
		// Every default job's first ability now leaves a secret cache on the tile ahead.
		{ "abilities/attack.lua", @"return { minCastRange = 1, maxCastRange = 1, onMiniExecute = function(self, battle, adj)
			local me = adj.entity
			battle:spawn('cache', me, Hex.add(me.pos, adj.force), self.slot, adj, nil) end }" },
		{ "objects/cache.lua", "return { secret = true }" },
	};

	readonly string root = Path.Combine(Path.GetTempPath(), "fog-" + Guid.NewGuid().ToString("N"));
	readonly BattleSimulation sim;

	/// <summary>Red unit 0 at (1,1) facing east, blue unit 1 at (12,1) facing west; (5,1) is 3 high.</summary>
	public FogTests()
	{
		GameSettings rules = new GameSettings().Load();
		rules.Content = RulesContent.LoadUncached(ContentSource.Base.Overlay("test", ContentSource.FromFiles("test", FILES, null)), new CollectingLuaLog());
		rules.Refreshmaps();
		var battle = new BattleSerializable { battleTeams = new List<BattleTeamSerializable>() };
		for (int t = 0; t < 2; t++) {
			var player = new BattlePlayerSerializable(t, "P" + t);
			player.units.Add(new BattleUnitSerializable { unitId = t, job = JobUtility.JobEnum.SKIRMISHER, gender = GenderUtility.GenderEnum.MALE });
			var team = new BattleTeamSerializable { teamType = (TeamType)t };
			team.battlePlayers.Add(player);
			battle.battleTeams.Add(team);
		}
		var map = new BattleMap();
		for (int x = 0; x < 14; x++)
			for (int z = 0; z < 3; z++) map.SetTile(new HexCoordinates(x, z, x == 5 && z == 1 ? 3 : 0));
		sim = new BattleSimulation(battle, rules, map, new SimulationSettings(), null);
		sim.StartBattle();
		for (int i = 0; i < 20 && sim.battleData.levelPhase != BattleSerializable.LevelPhaseType.DEPLOYMENT; i++) sim.Tick(50);
		Assert.True(sim.DeployUnit(0, new HexCoordinates(1, 1), DirectionUtility.sideHexagonDirections.east));
		Assert.True(sim.DeployUnit(1, new HexCoordinates(12, 1), DirectionUtility.sideHexagonDirections.west));
	}

	public void Dispose()
	{
		if (Directory.Exists(root)) Directory.Delete(root, true);
	}

	/// <summary>Unit 0 uses its first ability eastwards: the cache lands on (2,1).</summary>
	AbilityObjectSerializable HideCache()
	{
		Assert.True(sim.AddToMoveQueue(0, new Move(BattleUnitSerializable.UnitAction.ABILITYONE, 1, 0, DirectionUtility.sideHexagonDirections.east), true));
		int ended = -1;
		sim.TurnEnded += id => ended = id;
		for (int i = 0; i < 200 && ended != 0; i++) sim.Tick(50);
		return Assert.Single(sim.battleData.battleObjects.Values);
	}

	static HexCoordinates At(int x, int z) { return new HexCoordinates(x, z); }

	[Fact]
	public void ATeamSeesTheTilesAroundItsUnitsButNotAFarOneNorOneBehindAHighTile()
	{
		HashSet<HexCoordinates> red = BattleVision.VisibleTiles(sim.battleData, TeamType.RED);
		Assert.Contains(At(0, 1), red);
		Assert.Contains(At(4, 1), red);
		Assert.Contains(At(6, 0), red);
		Assert.DoesNotContain(At(6, 1), red);
		Assert.DoesNotContain(At(12, 1), red);
		Assert.Contains(At(12, 1), BattleVision.VisibleTiles(sim.battleData, TeamType.BLUE));
	}

	[Fact]
	public void ASecretObjectIsLeftOutOfTheOtherTeamsPreviewOnly()
	{
		AbilityObjectSerializable cache = HideCache();
		Assert.True(cache.SecretFromOtherTeams());
		var skip = new Move(BattleUnitSerializable.UnitAction.SKIP, 0, 0, DirectionUtility.sideHexagonDirections.east);
		BattleSerializable red = sim.battleData.battleUnits[0].abilityOne.WhatWillHappen(skip, sim.battleData).Item1;
		BattleSerializable blue = sim.battleData.battleUnits[1].abilityOne.WhatWillHappen(skip, sim.battleData).Item1;
		Assert.Equal(At(2, 1), At(red.battleObjects[cache.entityId].gridX, red.battleObjects[cache.entityId].gridZ));
		Assert.Empty(blue.battleObjects);
		Assert.Same(cache, Assert.Single(sim.battleData.battleObjects.Values));
	}

	[Fact]
	public void ABattleHoldingAScriptedObjectIsSavedAndLoadedWithIt()
	{
		AbilityObjectSerializable cache = HideCache();
		Directory.CreateDirectory(root);
		string path = Path.Combine(root, "state.xml");
		sim.battleData.Save(path);
		sim.LoadState(new BattleSerializable().Load(path));
		var loaded = Assert.IsType<LuaObject>(Assert.Single(sim.battleData.battleObjects.Values));
		Assert.Equal(new[] { cache.entityId, 2, 1, (int)cache.hexDirection }, new[] { loaded.entityId, loaded.gridX, loaded.gridZ, (int)loaded.hexDirection });
		Assert.True(BattleVision.HiddenFrom(sim.battleData, TeamType.BLUE, loaded));
		Assert.False(BattleVision.HiddenFrom(sim.battleData, TeamType.RED, loaded));
	}
}
