/*
 * Plays one whole offline battle between bots, once for the class through an xUnit class fixture,
 * and checks its outcome and the logs it writes. Other tests run Program.Main with names that
 * match nothing, and play a small fight to check how the scoreboard credits damage.
 * GameSettings.MakeCurrent swaps static definition instances, so everything that can change them
 * restores them with CurrentDefinitions when done.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;
using UnitAction = BattleUnitSerializable.UnitAction;
using Phase = BattleSerializable.LevelPhaseType;
using Facing = DirectionUtility.sideHexagonDirections;

public class OfflineBattleTests : IClassFixture<OfflineBattleTests.Finished>
{
	/// <summary>Puts back the current definitions that GameSettings.MakeCurrent replaces.</summary>
	public sealed class CurrentDefinitions : IDisposable
	{
		/// <summary>
		/// The instances are captured when this object is constructed, before anything replaces
		/// them.
		/// </summary>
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
		/// <summary>
		/// A field initializer runs before the constructor body, so these are captured before
		/// MakeCurrent below replaces them.
		/// </summary>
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
		// Exactly one team may be left alive, and the reported winner is that team's type name.
		BattleTeamSerializable standing = Assert.Single(battle.end.battleTeams, t => !t.teamDead());
		Assert.Equal(standing.teamType.ToString(), battle.winner);
	}

	[Theory]
	[InlineData("no such rules", null)]
	[InlineData("", "no such map")]
	public void TheProgramRefusesARulesOrMapNameThatMatchesNothing(string rules, string map)
	{
		// Whatever Main makes current before refusing is put back for the other tests.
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
		// Every turn with a kept state has a states/<turn>.xml file.
		Assert.All(sim.gameStates.Keys, turn => Assert.True(File.Exists(Path.Combine(states, turn + ".xml")), turn + ".xml"));
		int last = sim.gameStates.Keys.Max();
		Assert.Equal(last, new BattleSerializable().Load(Path.Combine(states, last + ".xml")).turnCounter);

		// Rolled back to its last saved turn, the battle saves that turn's state a second time.
		Func<string[]> saved = () => Directory.GetFiles(states, last + " rollback *.xml");
		// The fixture's battle is shared, so rollback files already there are counted first.
		string[] before = saved();
		Assert.True(sim.Rollback(last));
		sim.Tick(Program.FRAME_MILLISECONDS);
		string second = Assert.Single(saved().Except(before));
		// The new file is numbered one past the existing ones: with none before, it is "<turn>
		// rollback 1.xml".
		Assert.Equal(Path.Combine(states, last + " rollback " + (before.Length + 1) + ".xml"), second);
		Assert.Equal(last, new BattleSerializable().Load(second).turnCounter);
	}

	[Fact]
	public void DamageAndAKillAreCreditedToTheUnitThatDealtThemAndAHealIsNoDamage()
	{
		// Unit 0, a skirmisher, against unit 1, a priest, and unit 2, a mage.
		var fight = new SmallBattle(new GameSettings().Load(), 6, new[] {
			new[] { JobUtility.JobEnum.SKIRMISHER }, new[] { JobUtility.JobEnum.PRIEST, JobUtility.JobEnum.MAGE } });
		// In a row, in turn order priest, skirmisher, mage; the priest faces the skirmisher, so its hit is no flank.
		fight.Deploy(1, 2, Facing.west);
		fight.Deploy(0, 1, Facing.east);
		fight.Deploy(2, 3, Facing.west);
		Dictionary<int, BattleUnitSerializable> units = fight.sim.battleData.battleUnits;
		units[1].health = 10;
		units[2].health = 75;

		// The last argument of Turn aims along the row, with 1 pointing toward the next higher x.
		fight.Turn(1, UnitAction.ABILITYTWO, 1);   // Greater Heal (20) on the mage: 5 of it fits under 80
		fight.Turn(0, UnitAction.ABILITYONE, 1);   // Attack (15) on the priest, who has 10 left
		Assert.Equal(80f, units[2].health);
		Assert.Equal(0f, units[1].health);

		SerializableDictionary<int, ScoreEntry> board = fight.sim.battleData.scoreboard.unitData;
		var hit = Assert.Single(board[0].damageHistory);
		// The kill is credited to attacker 0 against defender 1 as an ATTACK.
		Assert.Equal((0, 1, AbilityUtility.DamageOriginType.ATTACK), (hit.Key.attackerId, hit.Key.defenderId, hit.Key.damageOrigin.originType));
		// Only the 10 points the priest had count as damage; the other 5 of the 15 are overflow.
		Assert.Equal((10f, 5f), (hit.Value.damage, hit.Value.overflowDamage));
		Assert.Equal(new[] { 1 }, board[0].kills);
		// The heal left no damage entry on the priest or on the mage.
		Assert.Empty(board[1].damageHistory);
		Assert.Empty(board[2].damageHistory);
		Assert.Empty(board[2].kills);
	}
}
