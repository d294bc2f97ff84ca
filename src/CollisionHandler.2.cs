using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Groups the entities on a tile by kind and resolves their collisions
/// with the units among them.
/// </summary>
public class CollisionHandler {
	public Dictionary<string, List<EntitySerializable>> objectTypes;

	public CollisionHandler() {
		objectTypes = new Dictionary<string, List<EntitySerializable>>();
	}

	public CollisionHandler(List<EntitySerializable> entities) {
		objectTypes = new Dictionary<string, List<EntitySerializable>>();
		foreach (EntitySerializable entity in entities) {
			// Entities of the same kind share one list, in the order they were given.
			string kind = KindOf(entity);
			if (!objectTypes.ContainsKey(kind)) {
				objectTypes.Add(kind, new List<EntitySerializable>());
			}
			objectTypes[kind].Add(entity);
		}
	}

	// Scripted objects are grouped by their script, everything else by its type.
	private static string KindOf(EntitySerializable entity) {
		LuaObject luaObject = entity as LuaObject;
		if (luaObject == null) {
			return entity.GetType().ToString();
		}
		// Prefixed so a script key cannot coincide with a type name.
		return "script:" + luaObject.scriptKey;
	}

	// Order in which a group hits the units, or null if it does not hit them.
	private static int? HitOrder(string kind, List<EntitySerializable> group) {
		// The first entity decides for the whole group; callers only pass non-empty groups.
		LuaObject luaObject = group[0] as LuaObject;
		if (luaObject == null) {
			return null;
		}
		return luaObject.HitsUnits();
	}

	public bool HandleCollision(BattleSerializable bs) {
		List<EntitySerializable> units = null;
		// Units are found by exact type name, so units of a subclass fall into a separate group.
		if (objectTypes.ContainsKey(typeof(BattleUnitSerializable).ToString())) {
			units = objectTypes[typeof(BattleUnitSerializable).ToString()];
		}
		if (units == null || units.Count == 0) {
			return false;
		}
		bool collided = false;
		// Armed traps always go off.
		foreach (KeyValuePair<string, List<EntitySerializable>> pair in objectTypes) {
			foreach (EntitySerializable entity in pair.Value) {
				LuaObject luaObject = entity as LuaObject;
				if (luaObject != null && luaObject.IsTrap() && luaObject.TrapArmed(bs)) {
					// Every armed trap gets the whole list of units on the tile, and more than one
					// trap can go off.
					luaObject.OnCollision(bs, units);
					collided = true;
				}
			}
		}
		// Then only the group with the lowest hit order collides with the units.
		List<EntitySerializable> firstGroup = null;
		int firstOrder = int.MaxValue;
		foreach (KeyValuePair<string, List<EntitySerializable>> pair in objectTypes) {
			if (pair.Value.Count != 0) {
				int? order = HitOrder(pair.Key, pair.Value);
				// Strictly lower, so on a tie the group met first in dictionary order wins.
				if (order.HasValue && order.Value < firstOrder) {
					firstOrder = order.Value;
					firstGroup = pair.Value;
				}
			}
		}
		// Every entity in the winning group is cast to AbilityObjectSerializable, so that group
		// must hold only those.
		if (firstGroup != null) {
			foreach (EntitySerializable entity in firstGroup) {
				((AbilityObjectSerializable)entity).OnCollision(bs, units);
			}
			return true;
		}
		return collided;
	}
}

/// <summary>
/// Lets bots play a battle on a local simulation. The bot that goes first
/// rotates with every call of Play().
/// </summary>
public class LocalBots {
	/// <summary>
	/// Thinking time, in milliseconds, shared by the bots on each call of Play().
	/// </summary>
	public float thinkingMillisecondsPerStep = 6f;
	public readonly List<BattleBot> bots = new List<BattleBot>();
	private int firstBot = 0;

	public void Play(BattleSimulation sim, float milliseconds) {
		if (bots.Count == 0) { return; }
		SimulationBotHands hands = new SimulationBotHands(sim);
		// Advanced before use, so the first call starts at the bot at index 1, not 0.
		firstBot = (firstBot + 1) % bots.Count;
		// Hurried bots play before the others.
		List<BattleBot> urgent = new List<BattleBot>();
		List<BattleBot> patient = new List<BattleBot>();
		for (int i = 0; i < bots.Count; i++) {
			// Bots are visited in rotated order, so the order within the urgent and patient groups
			// rotates too.
			BattleBot bot = bots[(firstBot + i) % bots.Count];
			(bot.Hurried(sim) ? urgent : patient).Add(bot);
		}
		urgent.AddRange(patient);
		// Thinking time a bot leaves unused is passed on to the next.
		float remaining = thinkingMillisecondsPerStep;
		foreach (BattleBot bot in urgent) {
			try {
				// Each bot gets what is left; at 6 ms, a bot using 4 leaves 2 for the next. The
				// budget can go negative and is passed on as is.
				remaining -= bot.Play(sim, hands, milliseconds, remaining);
			} catch (System.Exception exception) {
				// A failing bot is logged and skipped so the others still play; the time it used
				// is not deducted.
				Debug.LogException(exception);
			}
		}
	}
}
