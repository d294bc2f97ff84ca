using System;
using System.IO;
using System.Linq;
using Xunit;
using Phase = BattleSerializable.LevelPhaseType;

// Saved battle states, copies and rollback, on the start program's offline battle between bots.
public class BattleStateTests : TempFolder
{
	/// <summary>An offline battle on the arena, ticked as OfflineGame.Run ticks it until turn `turn` is played and its animation runs (POSTMOVE).</summary>
	OfflineGame Play(int turn)
	{
		OfflineGame game = OfflineGame.Create(new GameSettings().Load(), MapLibrary.BuiltIn.Single(m => m.Name == "arena").Load(), BotDifficulty.NORMAL, root);
		game.PlayUntil(() => game.sim.battleData.turnCounter > turn && game.sim.battleData.levelPhase == Phase.POSTMOVE);
		return game;
	}

	static string Units(BattleSerializable bs)
	{
		return bs.turnCounter + " " + bs.levelPhase + " " + string.Join(",", bs.unitTurnOrder) + " " + bs.BuildSyncSummary() + " "
			+ string.Join(";", bs.battleUnits.Values.Select(u => u.job + ":" + string.Join(",", u.Abilities().Select(a => a.id))
				+ ":" + u.passives.Count + ":" + string.Join(",", u.buffs.Keys.Concat(u.debuffs.Keys))));
	}

	[Fact]
	public void RollbackRestoresASavedTurnAndPlaysForwardButNotIntoAnEarlierRound()
	{
		OfflineGame game = Play(10);
		BattleSimulation sim = game.sim;
		// On to a turn whose move changed a unit.
		game.PlayUntil(() => sim.battleData.levelPhase == Phase.POSTMOVE
			&& sim.battleData.BuildSyncSummary() != sim.gameStates[sim.battleData.turnCounter - 1].BuildSyncSummary());
		int now = sim.battleData.turnCounter;
		string played = sim.battleData.BuildSyncSummary();
		string saved = sim.gameStates[now - 1].BuildSyncSummary();
		string restored = null;
		sim.RolledBack += skew => restored = sim.battleData.BuildSyncSummary();
		Func<string> at = () => sim.battleData.turnCounter + " " + sim.battleData.levelPhase;

		Assert.True(sim.Rollback(now - 1));
		Assert.Equal(saved, restored);
		Assert.Equal(now + " POSTMOVE", at());
		Assert.Equal(played, sim.battleData.BuildSyncSummary());
		// Further back, the turns between replay the moves their states hold (not the bots' later
		// changes of mind), up to the same point.
		saved = sim.gameStates[now - 3].BuildSyncSummary();
		Assert.True(sim.Rollback(now - 3));
		Assert.Equal(saved, restored);
		Assert.Equal(now + " POSTMOVE", at());
		// No state saved at or after it up to now.
		Assert.False(sim.Rollback(now + 1));

		Assert.True(game.Run(5000));
		game.PlayUntil(() => sim.roundStartTurn > now);
		string before = at() + " " + sim.rollbackCount;
		Assert.True(sim.gameStates.ContainsKey(now - 3));
		Assert.False(sim.Rollback(now - 3));
		Assert.Equal(before, at() + " " + sim.rollbackCount);
	}

	[Fact]
	public void ACopyIsEqualAndIndependentAndASavedBattleLoadsWithTheSameUnits()
	{
		BattleSimulation sim = Play(8).sim;
		BattleSerializable battle = sim.battleData;
		string units = Units(battle);

		var copy = (BattleSerializable)battle.CreateCopy();
		Assert.Equal(units, Units(copy));
		Assert.Same(battle.rules, copy.rules);
		Assert.NotNull(((ILuaScripted)copy.battleUnits[0].abilityOne).Script);
		copy.battleUnits[0].health = 1;
		copy.battleUnits[1].gridX += 1;
		copy.unitTurnOrder.Reverse();
		copy.turnCounter++;
		Assert.Equal(units, Units(battle));

		// An ultimate's next-turn adjustment held over a copy still goes off on it.
		int living = battle.battleUnits.Values.First(u => u.health > 0).unitId;
		battle.battleUnits[living].nextTurnAdjustment = new NextTurnAdjustment { abilitySpot = 5, tileAdjustment = new TranslatorVector { force = new MoveDirection(0, 0) } };
		copy = (BattleSerializable)battle.CreateCopy();
		copy.InitAbilitiesAndPassives(); // as BattleSimulation.LoadState readies a state
		Assert.NotEmpty(UltimateInstance.GoOffNow(copy, copy.battleUnits[living]));

		string path = Path.Combine(root, "state.xml");
		battle.Save(path);
		BattleSerializable loaded = new BattleSerializable().Load(path);
		loaded.BindContext(sim.rules, sim.map, false, null);
		Assert.Equal(units, Units(loaded));
		Assert.NotNull(((ILuaScripted)loaded.battleUnits[0].abilityOne).Script);

		File.WriteAllText(path, "<BattleSerializable><turnCounter>x</turnCounter></BattleSerializable>");
		Assert.Throws<SettingLoadException>(() => new BattleSerializable().Load(path));
	}
}
