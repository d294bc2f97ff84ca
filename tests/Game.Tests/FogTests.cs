using System;
using System.Collections.Generic;
using System.IO;
using Xunit;
using TeamType = TeamUtility.TeamType;

// Fog of war on a flat 14x3 board with one high tile, and a secret object placed by a script laid over
// the base content as a rules package is (GameTypeLibrary.Content). The units keep a default job: a
// scripted job's number (10000 on) is no JobEnum value, and XmlSerializer can't save a battle holding it.
public class FogTests : TempFolder
{
	static readonly Dictionary<string, string> FILES = new Dictionary<string, string>
	{
		// Every default job's first ability now leaves a secret cache on the tile ahead.
		{ "abilities/attack.lua", @"return { minCastRange = 1, maxCastRange = 1, onMiniExecute = function(self, battle, adj)
			local me = adj.entity
			battle:spawn('cache', me, Hex.add(me.pos, adj.force), self.slot, adj, nil) end }" },
		{ "objects/cache.lua", "return { secret = true }" },
	};

	readonly SmallBattle battle;
	readonly BattleSimulation sim;

	/// <summary>Red unit 0 at (1,1) facing east, blue unit 1 at (12,1) facing west; (5,1) is 3 high.</summary>
	public FogTests()
	{
		GameSettings rules = SmallBattle.RulesWith(FILES);
		battle = new SmallBattle(rules, 14, new[] { new[] { JobUtility.JobEnum.SKIRMISHER }, new[] { JobUtility.JobEnum.SKIRMISHER } },
			(x, z) => x == 5 && z == 1 ? 3 : 0);
		battle.Deploy(0, 1, DirectionUtility.sideHexagonDirections.east);
		battle.Deploy(1, 12, DirectionUtility.sideHexagonDirections.west);
		sim = battle.sim;
	}

	/// <summary>Unit 0 uses its first ability eastwards: the cache lands on (2,1).</summary>
	AbilityObjectSerializable HideCache()
	{
		battle.Turn(0, BattleUnitSerializable.UnitAction.ABILITYONE, 1);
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
