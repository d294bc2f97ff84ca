/*
 * Loads Lua scripts for abilities, effects, objects, passives and jobs over the default rules, and
 * plays them through SmallBattle one turn at a time. Rules builds the settings, Job turns a job
 * key into its numbered id, and Fight deploys two units facing each other on one row. Each test
 * then only picks jobs, start columns and actions. The tests cover id numbering and logging,
 * damage, heals and a passive, timed effects, projectiles, traps, which fields a script may set,
 * and removing dead objects.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GameCommons.Lua;
using Xunit;
using UnitAction = BattleUnitSerializable.UnitAction;

// Content written here, loaded over the default rules as the game loads a rules package, and played
// through BattleSimulation turn by turn.
public class ScriptedContentTests
{
	/// <summary>
	/// Fields every scripted job shares; the jobs differ only in their fourth ability.
	/// </summary>
	const string KIT = "maxHealth = 100, abilityOneId = 'STRIKE', abilityTwoId = 'MEND', abilityThreeId = 'CURSE', ultimateId = 'NOULTIMATE', jobPassiveId = 'GUARD', archetypePassiveId = 'MAGEPASSIVE'";

	/// <summary>
	/// Keys come from the file names, so strike.lua gives STRIKE and hex.lua gives HEX.
	/// </summary>
	static readonly Dictionary<string, string> FILES = new Dictionary<string, string>
	{
		// Steps one tile, or hits the unit there.
		{ "abilities/strike.lua", @"return { damage = 30, minCastRange = 1, maxCastRange = 1,
			onMiniExecute = function(self, battle, adj)
				local me = adj.entity
				local foe = battle:unitAt(Hex.add(me.pos, adj.force))
				if foe == nil then return battle:moveThroughLine(me, adj.vector, false, 1, nil, Collision.BLOCK_ALL) end
				battle:attack(self.damage, me.pos, me, foe, { flanking = false })
			end }" },
		{ "abilities/mend.lua", "return { maxCastRange = 0, onCast = function(self, battle, move) battle:heal(15, self.unit, self.unit, nil, 0) end }" },
		{ "abilities/curse.lua", @"return { minCastRange = 1, maxCastRange = 1, onCast = function(self, battle, move)
			battle:addDebuff(battle:unitAt(Hex.add(self.unit.pos, move.direction)), 'HEX', nil) end }" },
		{ "effects/hex.lua", "return { isTimed = true, timer = 2 }" },
		{ "abilities/bolt.lua", @"return { minCastRange = 1, maxCastRange = 1, onMiniExecute = function(self, battle, adj)
			local me = adj.entity
			battle:spawn('bolt', me, me.pos, self.slot, adj, { moveDirection = Hex.copyDirection(adj.force), tilesPerTurn = 2 }) end }" },
		{ "objects/bolt.lua", @"return { projectile = true, hitsUnits = 1, onCollision = function(self, battle, units)
			for _, u in ipairs(units) do battle:pureDamage(20, u, self.owner, nil) end
			battle:removeObject(self.id) end }" },
		{ "abilities/snare.lua", @"return { minCastRange = 1, maxCastRange = 1, onMiniExecute = function(self, battle, adj)
			local me = adj.entity
			battle:spawn('snare', me, Hex.add(me.pos, adj.force), self.slot, adj, nil) end }" },
		{ "objects/snare.lua", @"return { trap = true, onCollision = function(self, battle, units)
			for _, u in ipairs(units) do battle:pureDamage(40, u, self.owner, nil) end
			battle:removeObject(self.id) end }" },
		{ "passives/guard.lua", "return { onTakingDamage = function(self, battle, dmg) dmg.amount = dmg.amount - 10 end }" },
		{ "jobs/tester.lua", "return { " + KIT + ", abilityFourId = 'BOLT' }" },
		{ "jobs/trapper.lua", "return { " + KIT + ", abilityFourId = 'SNARE' }" },
		// HANDOFMIDAS is an ability name that neither these scripts nor the default rules define.
		{ "jobs/broken.lua", "return { " + KIT + ", abilityFourId = 'HANDOFMIDAS' }" },
	};

	static GameSettings Rules(CollectingLuaLog log, Dictionary<string, string> files = null)
	{
		GameSettings rules = new GameSettings().Load();
		// Content is replaced before RefreshMaps, so the job, ability and effect maps pick up the
		// scripted entries, as jobMap holding TESTER shows.
		rules.Content = RulesContent.LoadUncached(ContentSource.FromFiles("test", files ?? FILES, null), log);
		rules.RefreshMaps();
		return rules;
	}

	static JobUtility.JobEnum Job(GameSettings rules, string key)
	{
		// Content hands out an int id for a key, cast here to the job enum.
		return (JobUtility.JobEnum)rules.Content.Id(RulesContent.JOB, key);
	}

	/// <summary>Units 0 (red) and 1 (blue) deployed on a flat 8x3 board, facing each other.</summary>
	static SmallBattle Fight(GameSettings rules, string jobA, string jobB, int xA, int xB)
	{
		var fight = new SmallBattle(rules, 8, new[] { new[] { Job(rules, jobA) }, new[] { Job(rules, jobB) } });
		fight.Deploy(0, xA, DirectionUtility.sideHexagonDirections.east);
		fight.Deploy(1, xB, DirectionUtility.sideHexagonDirections.west);
		return fight;
	}

	[Fact]
	public void ScriptedJobsAreNumberedFrom10000AndOneNamingAnUndefinedAbilityIsLeftOutAndLogged()
	{
		var log = new CollectingLuaLog();
		GameSettings rules = Rules(log);
		// Keys in ordinal order: BROKEN, TESTER, TRAPPER.
		Assert.Equal(new[] { 10000, 10001, 10002 }, new[] { "BROKEN", "TESTER", "TRAPPER" }.Select(k => (int)Job(rules, k)));
		Assert.Contains(Job(rules, "TESTER"), rules.jobsMeta.jobMap.Keys);
		Assert.Equal("BOLT", rules.Content.Key(RulesContent.ABILITY, (int)rules.jobsMeta.jobMap[Job(rules, "TESTER")].abilityFour.id));
		// BROKEN still gets an id, 10000, but never reaches jobMap.
		Assert.DoesNotContain(Job(rules, "BROKEN"), rules.jobsMeta.jobMap.Keys);
		Assert.Contains(log.Messages, m => m.Contains("jobs/broken.lua") && m.Contains("HANDOFMIDAS") && m.Contains("left out"));
	}

	[Fact]
	public void AbilitiesDamageAndHealAndAPassiveHookChangesTheHit()
	{
		var fight = Fight(Rules(new CollectingLuaLog()), "TESTER", "TESTER", 1, 2);
		fight.Turn(0, UnitAction.ABILITYONE, 1);
		// 30 from the strike, less 10 from the defender's guard passive.
		Assert.Equal(80f, fight.Unit(1).health);
		Assert.Equal(100f, fight.Unit(0).health);
		// Mend heals the caster 15, so 80 becomes 95.
		fight.Turn(1, UnitAction.ABILITYTWO);
		Assert.Equal(95f, fight.Unit(1).health);
	}

	[Fact]
	public void AnEffectLastsUntilItsTimerRunsOut()
	{
		GameSettings rules = Rules(new CollectingLuaLog());
		var hex = (EffectUtility.EffectEnum)rules.Content.Id(RulesContent.EFFECT, "HEX");
		var fight = Fight(rules, "TESTER", "TESTER", 1, 2);
		// Counts the HEX debuffs on unit 1, or 0 when it has no list for them.
		Func<int> hexes = () => fight.Unit(1).debuffs.TryGetValue(hex, out var list) ? list.Count : 0;
		fight.Turn(0, UnitAction.ABILITYTHREE, 1);
		Assert.Equal(1, hexes());
		// A copy's next effect takes an id that no effect of the copy holds.
		var copy = (BattleSerializable)fight.sim.battleData.CreateCopy();
		copy.AddDebuff(copy.battleUnits[1], rules.effectsMeta.effectMap[hex].NewEffect(rules));
		Assert.Equal(2, copy.battleUnits[1].debuffs[hex].Select(effect => effect.effectId).Distinct().Count());
		// With a timer of 2, the hex outlasts unit 1's first turn and is gone after its second.
		fight.Turn(1, UnitAction.SKIP);
		Assert.Equal(1, hexes());
		fight.Turn(0, UnitAction.SKIP);
		fight.Turn(1, UnitAction.SKIP);
		Assert.Equal(0, hexes());
	}

	[Fact]
	public void AProjectileFliesOnItsOwnersTurnsAndHitsTheUnitInItsPath()
	{
		var fight = Fight(Rules(new CollectingLuaLog()), "TESTER", "TESTER", 1, 5);
		fight.Turn(0, UnitAction.ABILITYFOUR, 1);
		var bolt = Assert.IsType<LuaObject>(Assert.Single(fight.sim.battleData.battleObjects.Values));
		// The bolt is spawned on the caster's tile at x=1 and moves 2 tiles that same turn.
		Assert.Equal(3, bolt.gridX);
		Assert.Equal(100f, fight.Unit(1).health);
		fight.Turn(1, UnitAction.SKIP);
		fight.Turn(0, UnitAction.SKIP);
		// On unit 0's next turn it reaches x=5 and hits for 20 pure damage. The guard passive
		// takes nothing off, as 100 becomes 80.
		Assert.Equal(80f, fight.Unit(1).health);
		Assert.Empty(fight.sim.battleData.battleObjects);
	}

	[Fact]
	public void ATrapHitsTheUnitThatStepsOnIt()
	{
		var fight = Fight(Rules(new CollectingLuaLog()), "TRAPPER", "TESTER", 1, 3);
		fight.Turn(0, UnitAction.ABILITYFOUR, 1);
		var snare = Assert.Single(fight.sim.battleData.battleObjects.Values);
		// The snare lies on the tile next to the trapper at x=1.
		Assert.Equal(2, snare.gridX);
		// The strike finds no unit at x=2, so unit 1 steps onto the snare.
		fight.Turn(1, UnitAction.ABILITYONE, -1);
		Assert.Equal(2, fight.Unit(1).gridX);
		// 40 pure damage with no guard reduction: 100 becomes 60.
		Assert.Equal(60f, fight.Unit(1).health);
		Assert.Empty(fight.sim.battleData.battleObjects);
	}

	[Fact]
	public void AScriptSetsAFieldByTheNameItReadButNoEffectTakesAnotherSort()
	{
		// This curse also tries two refused writes inside pcall, so the cast goes on after each
		// error.
		var files = new Dictionary<string, string>(FILES) {
			["abilities/curse.lua"] = @"return { minCastRange = 1, maxCastRange = 1, onCast = function(self, battle, move)
				local foe = battle:unitAt(Hex.add(self.unit.pos, move.direction))
				local hex = battle:addDebuff(foe, 'HEX', nil)
				pcall(function() hex.effectType = 'BLINKING' end)
				pcall(function() self.unit:set('job', true) end)
				self.unit:set('job', foe:get('job')) end }",
		};
		GameSettings rules = Rules(new CollectingLuaLog(), files);
		var hex = (EffectUtility.EffectEnum)rules.Content.Id(RulesContent.EFFECT, "HEX");
		var fight = Fight(rules, "TESTER", "TRAPPER", 1, 2);

		fight.Turn(0, UnitAction.ABILITYTHREE, 1);
		// Setting effectType to another effect's name was refused, so the hex is still a HEX.
		Assert.Equal(hex, Assert.Single(fight.Unit(1).debuffs[hex]).effectType);
		// The job only the content defines, by the key reading it gave.
		Assert.Equal(Job(rules, "TRAPPER"), fight.Unit(0).job);
	}

	[Fact]
	public void AWipedDeadObjectLeavesItsOwnerAndTheBoard()
	{
		var fight = Fight(Rules(new CollectingLuaLog()), "TRAPPER", "TESTER", 1, 4);
		fight.Turn(0, UnitAction.ABILITYFOUR, 1);
		// Marks the snare dead without any collision.
		Assert.Single(fight.sim.battleData.battleObjects.Values).health = 0;

		fight.sim.battleData.WipeDeadMapObjects();
		// Neither the owner's list nor the position index keeps the object.
		Assert.Empty(fight.Unit(0).mapObjects);
		Assert.Empty(fight.sim.battleData.objectPositions[new HexCoordinates(2, 1)]);
		// Two more turns run with the object gone from both places.
		fight.Turn(1, UnitAction.SKIP);
		fight.Turn(0, UnitAction.SKIP);
	}
}
