using System.Collections.Generic;

// Purpose: Handles collision detection on object serializable
public class CollisionHandler {

	/// <summary>
	/// Groups are keyed by KindOf, so every group holds one kind of entity.
	/// </summary>
	public Dictionary<string, List<EntitySerializable>> objectTypes;

	public CollisionHandler() {
		objectTypes = new Dictionary<string, List<EntitySerializable>>();
	}

	public CollisionHandler(List<EntitySerializable> entities) {
		objectTypes = new Dictionary<string, List<EntitySerializable>>(
			);
		// Create a set of lists from the entities list, so that we can access it and get entities based on their probject type
		foreach (EntitySerializable elem in entities) {
			string kind = KindOf(elem);
			if (!objectTypes.ContainsKey(kind)) {
				objectTypes.Add(kind, new List<EntitySerializable>());
			}
			objectTypes[kind].Add(elem);
		}
	}

	private static string KindOf(EntitySerializable entity) {
		LuaObject lo = entity as LuaObject;
		// Script objects are grouped per script key, so different scripts form separate groups
		// even with the same C# type.
		return lo == null ? entity.GetType().ToString() : "script:" + lo.scriptKey;
	}

	/// <summary>
	/// The order is read from the first member only; null means the group does not hit units.
	/// </summary>
	private static int? HitOrder(string kind, List<EntitySerializable> group) {
		LuaObject lo = group[0] as LuaObject;
		return lo == null ? default(int?) : lo.HitsUnits();
	}

	private static bool Deflected(BattleSerializable bs, AbilityObjectSerializable obj,
	                              List<EntitySerializable> units) {

		AbilityProjectileSerializable projectile = obj as AbilityProjectileSerializable;
		LuaObject lo = obj as LuaObject;
		// Only projectiles that are moving can be deflected, and a script object must also report
		// itself as a projectile.
		if (projectile == null || (lo != null && !lo.IsProjectile()) || !projectile.InFlight())
			return false;
		foreach (EntitySerializable e in units) {
			BattleUnitSerializable unit = e as BattleUnitSerializable;
			if (unit != null)
				foreach (Effect effect in BattleSerializable.EffectsOn(unit))
					if (effect.OnIncomingProjectile(bs, projectile))
						return true;
		}
		return false;
	}

	/// <summary>
	/// Handles the collision of the listed groups of miniEvents.
	/// </summary>
	/// <returns><c>true</c>, if collision was handled, <c>false</c> otherwise.</returns>
	/// <param name="bs">Bs.</param>
	public bool HandleCollision(BattleSerializable bs) {

		List<EntitySerializable> units = null;
		if (objectTypes.ContainsKey(typeof(BattleUnitSerializable).ToString()))
			units = objectTypes[typeof(BattleUnitSerializable).ToString()];
		// With no units nothing is handled, not even armed traps.
		if (units == null || units.Count == 0)
			return false;

		bool handled = false;
		foreach (KeyValuePair<string, List<EntitySerializable>> pair in objectTypes)
			foreach (EntitySerializable entity in pair.Value) {
				LuaObject lo = entity as LuaObject;
				// Every armed trap fires, whatever happens to the projectiles below.
				if (lo != null && lo.IsTrap() && lo.TrapArmed(bs)) {
					lo.OnCollision(bs, units);
					handled = true;
				}
			}

		// Except don't allow multiple projectiles to hit the same unit, return just the first
		List<EntitySerializable> chosenGroup = null;
		// Only the group with the smallest order collides; on a tie the group enumerated first
		// wins.
		int chosenOrder = int.MaxValue;
		foreach (KeyValuePair<string, List<EntitySerializable>> pair in objectTypes)
			if (pair.Value.Count != 0) {
				int? order = HitOrder(pair.Key, pair.Value);
				if (order != null && order.Value < chosenOrder) {
					chosenOrder = order.Value;
					chosenGroup = pair.Value;
				}
			}
		if (chosenGroup != null) {
			// The loop casts each member, so every entry of the chosen group must be an
			// AbilityObjectSerializable.
			foreach (AbilityObjectSerializable obj in chosenGroup)
				if (!Deflected(bs, obj, units))
					obj.OnCollision(bs, units);
			// Reports handled even when every projectile in the group was deflected.
			return true;
		}

		return handled;
	}
}
